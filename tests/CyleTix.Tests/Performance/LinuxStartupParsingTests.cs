/*
 * Tests LinuxStartupManager on two fronts. One test parses systemctl unit-file listings and unit
 * text. The other merges packaged and user autostart .desktop files and toggles them, with
 * systemctl turned off so only the temporary folders are read.
 */
using CyleTix.Engine.Abstractions.Care;
using CyleTix.Engine.Abstractions.Linux;
using CyleTix.Tests.Library;

namespace CyleTix.Tests.Performance;

public sealed class LinuxStartupParsingTests
{
    [Fact]
    public void Unit_files_and_exec_start()
    {
        var units = LinuxStartupManager.ParseUnitFiles(
            "UNIT FILE STATE PRESET\nssh.service enabled enabled\nfoo@.service disabled\n\n2 unit files listed.\n");
        // Header, blank and summary lines are dropped, and a row with no preset column gives a
        // null preset.
        Assert.Equal(new[] { new UnitFileEntry("ssh.service", "enabled", "enabled"), new UnitFileEntry("foo@.service", "disabled", null!) }, units);
        // An empty ExecStart= is followed by a real one; the expected value is the later line with
        // its leading dash removed.
        Assert.Equal("/usr/bin/foo --x", LinuxStartupManager.ExecStartOf("[Service]\nExecStart=\nExecStart=-/usr/bin/foo --x\n"));
    }

    [Fact]
    public void Packaged_entries_shadowed_by_the_user_and_switched_off_for_this_user_only()
    {
        using var user = new TempDir();
        using var system = new TempDir();
        // Only the Desktop Entry section sets the label, so the action's Name=Other is ignored;
        // off.desktop is Hidden and is not listed at all.
        File.WriteAllText(system.File("app.desktop"), "[Desktop Entry]\nName=App\nExec=app\n[Desktop Action x]\nName=Other\n");
        File.WriteAllText(system.File("off.desktop"), "[Desktop Entry]\nName=Off\nHidden=true\n");
        File.WriteAllText(system.File("mine.desktop"), "[Desktop Entry]\nName=Packaged\n");
        // The user's mine.desktop replaces the packaged file of the same name and is switched off
        // by X-GNOME-Autostart-enabled=false; with no Exec line its program is empty.
        File.WriteAllText(user.File("mine.desktop"), "[Desktop Entry]\nName=Mine\nX-GNOME-Autostart-enabled=false\n");
        var manager = new LinuxStartupManager(user.Path, user.Path, new[] { system.Path }) { UseSystemctl = false };

        var items = manager.List();
        Assert.Equal(new[] { ("App", "app", true), ("Mine", "", false) }, items.Select(i => (i.Label, i.Program, i.Enabled)));
        Assert.All(items, i => Assert.Equal(StartupScope.AllUsers, i.Scope));

        // Turning a packaged entry off writes a user copy carrying the override marker; turning it
        // back on deletes that copy and leaves the packaged file as it was.
        Assert.True(manager.SetEnabled(items[0], false).Success);
        Assert.Contains(LinuxStartupManager.OverrideMarker + "=true", File.ReadAllText(user.File("app.desktop")));
        Assert.False(manager.List()[0].Enabled);
        Assert.True(manager.SetEnabled(manager.List()[0], true).Success);
        Assert.False(File.Exists(user.File("app.desktop")));
        Assert.Contains("Name=App", File.ReadAllText(system.File("app.desktop")));
    }
}
