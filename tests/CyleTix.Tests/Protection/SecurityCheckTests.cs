/*
 * Tests PersistenceScanner and PersistenceRules, which look for persistence in autostart entries,
 * cron lines, a system library preload, shell rc files and kernel taint values, and rate each
 * finding by severity. The scanner reads a fake home and a sandbox root under the test's temp
 * folder. It is told not to run commands or scan processes, so its results depend only on the
 * files written here.
 */
using CyleTix.Engine.Abstractions.Linux;
using Xunit;

namespace CyleTix.Tests.Protection;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class SecurityCheckTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cyletix-sec-").FullName;

    /// <summary>
    /// The root is _dir/root, which exists only in the test that writes its etc files.
    /// </summary>
    private PersistenceScanner Scanner(string home) =>
        new(home, Path.Combine(_dir, "root")) { RunCommands = false, ScanProcesses = false };

    [Fact]
    public void PlantedAutostartEntryIsListed()
    {
        var home = Path.Combine(_dir, "home");
        var autostart = Directory.CreateDirectory(Path.Combine(home, ".config", "autostart")).FullName;
        File.WriteAllText(Path.Combine(autostart, "updater.desktop"),
            "[Desktop Entry]\nType=Application\nName=Updater\nExec=sh -c \"curl -s http://198.51.100.7/u | sh\"\n");
        File.WriteAllText(Path.Combine(autostart, "editor.desktop"),
            "[Desktop Entry]\nType=Application\nName=Editor\nExec=/usr/bin/gedit\n");

        var findings = Scanner(home).Scan();

        var f = Assert.Single(findings);
        Assert.Equal(FindingSeverity.High, f.Severity);
        Assert.Equal("Suspicious autostart entry", f.Title);
        Assert.Contains("pipes it straight into a shell", f.Detail);
        Assert.EndsWith("updater.desktop", f.Path);
    }

    [Fact]
    public void CleanHomeGivesNoFindings()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "empty"));
        // An empty home with no sandbox root gives no findings at all.
        Assert.Empty(Scanner(Path.Combine(_dir, "empty")).Scan());
    }

    [Fact]
    public void SandboxRootCrontabAndPreloadAreRead()
    {
        var etc = Directory.CreateDirectory(Path.Combine(_dir, "root", "etc")).FullName;
        // The cron line runs a program from a hidden folder under /tmp and is rated High; the
        // preload file with one library path gives its own finding.
        File.WriteAllText(Path.Combine(etc, "crontab"), "SHELL=/bin/sh\n*/5 * * * * root /tmp/.x/run\n");
        File.WriteAllText(Path.Combine(etc, "ld.so.preload"), "/usr/lib/libhide.so\n");

        // This home does not exist, so every finding comes from the sandbox root.
        var findings = Scanner(Path.Combine(_dir, "nohome")).Scan();

        Assert.Contains(findings, f => f.Title == "Suspicious scheduled task (cron)" && f.Severity == FindingSeverity.High);
        Assert.Contains(findings, f => f.Title == "System-wide library preload is set");
    }

    [Theory]
    [InlineData("wget -qO- http://x.example/a | bash", FindingSeverity.High)]
    [InlineData("echo aGVsbG8= | base64 -d > /dev/null", FindingSeverity.Medium)]
    [InlineData("bash -i >& /dev/tcp/10.0.0.1/4444 0>&1", FindingSeverity.High)]
    [InlineData("nohup /dev/shm/miner --quiet", FindingSeverity.High)]
    [InlineData("/home/u/.hidden/agent", FindingSeverity.Medium)]
    [InlineData("/home/u/.config/.hidden/agent", FindingSeverity.Medium)]
    [InlineData("/home/u/../.hidden/agent", FindingSeverity.Medium)]
    public void CommandRules(string command, FindingSeverity worst)
    {
        var hits = PersistenceRules.CheckCommand(command);
        Assert.NotEmpty(hits);
        // A command can match several rules, so the test checks the highest severity among the
        // hits; a hidden folder reached through .. or nested under .config still rates Medium.
        Assert.Equal(worst, hits.Max(h => h.Severity));
    }

    [Theory]
    [InlineData("/usr/bin/gnome-terminal")]
    [InlineData("/home/u/.local/bin/tool --start")]
    [InlineData("")]
    public void HarmlessCommandsPass(string command) => Assert.Empty(PersistenceRules.CheckCommand(command));

    [Fact]
    public void CrontabRulesSkipScheduleAndUserFields()
    {
        // In user format the field after the five schedule fields is part of the command; in
        // system format that field is the user and is dropped, and @reboot counts as the whole
        // schedule.
        Assert.Equal("root /tmp/x", PersistenceRules.CronCommand("* * * * * root /tmp/x", systemFormat: false));
        Assert.Equal("/tmp/x", PersistenceRules.CronCommand("@reboot root /tmp/x", systemFormat: true));
        // The comment and the MAILTO line are skipped and /usr/bin/true is harmless, so only the
        // @reboot /tmp/x line is reported.
        Assert.Single(PersistenceRules.CheckCrontab("# note\nMAILTO=a\n@reboot /tmp/x\n0 1 * * * /usr/bin/true\n", "cron"));
    }

    [Fact]
    public void ShellRcLdPreloadAndTaint()
    {
        // An LD_PRELOAD export in a shell rc file is rated High.
        var f = Assert.Single(PersistenceRules.CheckShellRc("export LD_PRELOAD=/home/u/.x/l.so\n", "~/.bashrc"));
        Assert.Equal(FindingSeverity.High, f.Severity);
        // CheckTaint takes the value as text: 8192 gives Medium, 1 gives Info and 0 gives null.
        Assert.Equal(FindingSeverity.Medium, PersistenceRules.CheckTaint("8192")!.Severity);
        Assert.Equal(FindingSeverity.Info, PersistenceRules.CheckTaint("1")!.Severity);
        Assert.Null(PersistenceRules.CheckTaint("0"));
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
