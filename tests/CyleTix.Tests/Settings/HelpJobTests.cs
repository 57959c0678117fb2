/*
 * Headless tests of the help screen against an AppRun. About must show the product, the version
 * and an OS line built from /etc/os-release and the kernel release, and its self-test must pass
 * using the built-in test engine. Licence activation is then walked through its three refusals:
 * the key format and the email are checked locally, and the key is then rejected by AppRun's local
 * activate.php. No licence is stored at the end.
 */
using Avalonia.Headless.XUnit;
using CyleTix.Desktop.Services;
using CyleTix.Tests.Updates;

namespace CyleTix.Tests.Settings;

[Collection("env")]
public class HelpJobTests
{
    [AvaloniaFact]
    public async Task About_ShowsThisMachine_AndTheSelfTest()
    {
        using var run = new AppRun();
        await run.Main.Navigate("help");
        var about = run.Main.About;
        Assert.Equal(AppInfo.ProductName, about.Product);
        Assert.Contains(AppInfo.Version, about.Version);
        // The OS line must end with " · kernel " plus the kernel release read from /proc, and must
        // contain PRETTY_NAME from os-release with its quotes stripped.
        Assert.EndsWith(" · kernel " + File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), about.OsLine);
        Assert.Contains(File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Split('=')[1].Trim('"'), about.OsLine);
        Assert.Equal("Edition: Home", about.EditionLine);
        Assert.StartsWith("Real-time shield service: ", about.ShieldLine);

        await about.SelfTestCommand.ExecuteAsync(null);
        Assert.StartsWith("Passed: ", about.SelfTestResult);
        Assert.StartsWith("Test engine (EICAR only) ", about.EngineLine);
    }

    [AvaloniaFact]
    public async Task Activation_RefusedLocally_ThenByTheServer_AndNothingUnlocks()
    {
        using var run = new AppRun();
        var licence = run.Main.Licence;

        // The two keys differ only in their last character; the first fails the local format check
        // before the email matters, and the second passes it and fails on the email.
        licence.KeyInput = "ABCDE-FGHJK-MNPQR-STUVW-XY23O";
        licence.Email = "me@example.com";
        await licence.ActivateCommand.ExecuteAsync(null);
        Assert.StartsWith("That licence key is not in the right format.", licence.Message);

        licence.KeyInput = "ABCDE-FGHJK-MNPQR-STUVW-XY234";
        licence.Email = "not an email";
        await licence.ActivateCommand.ExecuteAsync(null);
        Assert.Equal("Please enter a valid email address.", licence.Message);

        licence.Email = "me@example.com";
        await licence.ActivateCommand.ExecuteAsync(null);
        // AppRun serves activate.php with status "invalid", so this server refusal leaves the
        // licence store unlicensed and the activation form still shown.
        Assert.Equal("This licence key was not recognised.", licence.Message);
        Assert.False(run.Main.Services.Licence.Load().Item2.IsLicensed);
        Assert.True(licence.ShowForm);
        Assert.Equal("Not activated", licence.StatusText);
    }
}
