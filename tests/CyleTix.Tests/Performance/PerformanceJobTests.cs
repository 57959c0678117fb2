/*
 * Covers disk volumes parsed from /proc/mounts text, analysing junk and then cleaning it, counting
 * dnf updates, and home folder sizes. A separate class toggles a user autostart entry. Write is
 * the shared file maker that JunkCleanerRuleTests imports with using static.
 */
using CyleTix.Engine.Abstractions.Care;
using CyleTix.Engine.Abstractions.Linux;
using CyleTix.Tests.Library;

namespace CyleTix.Tests.Performance;

/// <summary>Each Performance job through the library classes PerformanceViewModel uses.</summary>
public sealed class PerformanceJobTests
{
    /// <summary>
    /// Creates the parent folders, writes the given number of zero bytes, and sets the UTC write
    /// time only when one is passed, so age rules can be tested without waiting.
    /// </summary>
    internal static void Write(string path, int bytes, DateTime? written = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        if (written is { } w) File.SetLastWriteTimeUtc(path, w);
    }

    [Fact]
    public void Disk_volumes_from_proc_mounts_have_real_sizes()
    {
        // The proc line is dropped and /dev/root mounted on / becomes the single System volume;
        // its sizes come from the running machine's root, so only their ranges are checked.
        var v = Assert.Single(LinuxMounts.Volumes("/dev/root / ext4 rw 0 0\nproc /proc proc rw 0 0\n"));
        Assert.Equal("System (/)", v.Name);
        Assert.True(v.Total > 0 && v.Free > 0 && v.Free <= v.Total);
    }

    [Fact]
    public void Junk_analyse_then_clean_only_the_chosen_category()
    {
        using var home = new TempDir();
        using var tmp = new TempDir();
        var cleaner = new JunkCleaner(home.Path, tmp.Path);
        var cats = cleaner.Categories();
        var thumbs = cats.Single(c => c.Key == "thumbnails");
        Write(home.File(".cache/thumbnails/normal/a.png"), 300);
        Write(home.File(".local/share/Trash/files/old.txt"), 50);

        // The estimate is compared as a whole record: the category, 300 bytes and one file.
        Assert.Equal(new JunkEstimate(thumbs, 300, 1), cleaner.Estimate(thumbs));
        Assert.Equal(50, cleaner.Estimate(cats.Single(c => c.Key == "trash")).Bytes);

        // Cleaning only the thumbnails category deletes its one 300-byte file, and the trash file
        // counted above stays.
        Assert.Equal(new CleanResult(300, 1, 0), cleaner.Clean(new[] { thumbs }));
        Assert.Equal(0, cleaner.Estimate(thumbs).Bytes);
        Assert.True(File.Exists(home.File(".local/share/Trash/files/old.txt")));
    }

    [Fact]
    public void Package_updates_dnf_row_wrapped_under_a_long_name_counts_once() =>
        Assert.Equal(2, PackageUpdates.ParseDnfCheckUpdate(
            "bash.x86_64  5.2.26-3.fc40  updates\nvery-long-package-name-devel.x86_64\n    1.2-3.fc40  updates\n", 100));

    [Fact]
    public void Folder_sizes_of_the_home_largest_first()
    {
        using var home = new TempDir();
        Write(home.File("Downloads/a.iso"), 3000);
        Write(home.File("Downloads/sub/b.bin"), 1000);
        Write(home.File("Documents/c.txt"), 500);

        var folders = DiskUsage.HomeFolders(home.Path);

        // Folder sizes include subfolders, so Downloads is 3000 + 1000 = 4000 bytes and sorts
        // ahead of Documents at 500.
        Assert.Equal(new[] { ("Downloads", 4000L), ("Documents", 500L) }, folders.Select(f => (f.Name, f.Bytes)));
    }
}

/// <summary>XDG_CONFIG_HOME is read in the constructor, so this runs with the other env tests.</summary>
[Collection("env")]
public sealed class StartupToggleTests
{
    [Fact]
    public void Startup_user_autostart_entry_toggled_off_and_on()
    {
        using var config = new TempDir();
        using var system = new TempDir();
        const string text = "[Desktop Entry]\nType=Application\nName=Mine\nExec=/usr/bin/true\n";
        var file = Path.Combine(config.Path, "autostart", "mine.desktop");
        // Writing zero bytes only creates the autostart folder; the real text is written on the
        // next line.
        PerformanceJobTests.Write(file, 0);
        File.WriteAllText(file, text);
        LinuxStartupManager manager;
        using (new EnvVar("XDG_CONFIG_HOME", config.Path))
            manager = new LinuxStartupManager(systemAutostartDirs: new[] { system.Path }) { UseSystemctl = false };

        var item = Assert.Single(manager.List());
        Assert.Equal(("Mine", StartupScope.User, true, true), (item.Label, item.Scope, item.Enabled, item.CanToggle));

        Assert.True(manager.SetEnabled(item, false).Success);
        var off = Assert.Single(manager.List());
        Assert.False(off.Enabled);

        Assert.True(manager.SetEnabled(off, true).Success);
        Assert.True(Assert.Single(manager.List()).Enabled);
        // After being switched off and on again, the file's text is exactly what was written at
        // the start.
        Assert.Equal(text, File.ReadAllText(file));
    }
}
