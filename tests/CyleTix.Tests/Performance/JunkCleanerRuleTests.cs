/*
 * Checks JunkCleaner's deletion rules against real files in throwaway directories. Each test
 * builds a home folder and, where needed, a temp folder, picks a category from Categories() by its
 * key, and compares Estimate with what Clean then removes. Files are made by the Write helper
 * imported from PerformanceJobTests, which can also backdate a file's write time.
 */
using CyleTix.Engine.Abstractions.Care;
using CyleTix.Tests.Library;
using static CyleTix.Tests.Performance.PerformanceJobTests;

namespace CyleTix.Tests.Performance;

/// <summary>What JunkCleaner may remove: old enough, not excluded, never through a link.</summary>
public sealed class JunkCleanerRuleTests
{
    [Fact]
    public void Age_keeps_files_newer_than_the_limit()
    {
        using var home = new TempDir();
        using var tmp = new TempDir();
        var cleaner = new JunkCleaner(home.Path, tmp.Path);
        var temp = cleaner.Categories().Single(c => c.Key == "temp");
        // The five-day-old file is past the age limit and the freshly written one is not, so the
        // estimate counts only its 100 bytes and exactly one file is deleted.
        Write(Path.Combine(tmp.Path, "old.tmp"), 100, DateTime.UtcNow.AddDays(-5));
        Write(Path.Combine(tmp.Path, "new.tmp"), 10);

        Assert.Equal(100, cleaner.Estimate(temp).Bytes);
        Assert.Equal(1, cleaner.Clean(new[] { temp }).FilesDeleted);
        Assert.False(File.Exists(Path.Combine(tmp.Path, "old.tmp")));
        Assert.True(File.Exists(Path.Combine(tmp.Path, "new.tmp")));
    }

    [Fact]
    public void Exclusions_keep_thumbnail_browser_and_ai_caches_out_of_the_caches_row()
    {
        using var home = new TempDir();
        var cleaner = new JunkCleaner(home.Path);
        var caches = cleaner.Categories().Single(c => c.Key == "caches");
        Write(home.File(".cache/someapp/x.bin"), 100);
        Write(home.File(".cache/thumbnails/large/t.png"), 10);
        Write(home.File(".cache/mozilla/firefox/c.bin"), 10);
        Write(home.File(".cache/huggingface/hub/model.bin"), 10);

        // Only someapp's 100 bytes count: the thumbnails, mozilla and huggingface folders under
        // .cache are excluded from this row, so their 10 bytes each never enter the estimate.
        Assert.Equal(100, cleaner.Estimate(caches).Bytes);
        cleaner.Clean(new[] { caches });
        // Cleaning removes the someapp folder itself, not only the file inside it.
        Assert.False(Directory.Exists(home.File(".cache/someapp")));
        Assert.True(File.Exists(home.File(".cache/thumbnails/large/t.png")));
        Assert.True(File.Exists(home.File(".cache/mozilla/firefox/c.bin")));
        Assert.True(File.Exists(home.File(".cache/huggingface/hub/model.bin")));
    }

    [Fact]
    public void Links_are_neither_followed_nor_deleted()
    {
        using var home = new TempDir();
        using var outside = new TempDir();
        using var tmp = new TempDir();
        Write(outside.File("keep.txt"), 100);
        Directory.CreateDirectory(home.File(".cache"));
        // A file link and a directory link inside .cache, and a Trash that is itself a link, all
        // point into outside, which holds the only real data.
        File.CreateSymbolicLink(home.File(".cache/file-link"), outside.File("keep.txt"));
        Directory.CreateSymbolicLink(home.File(".cache/dir-link"), outside.Path);
        Directory.CreateDirectory(home.File(".local/share"));
        Directory.CreateSymbolicLink(home.File(".local/share/Trash"), outside.Path);
        var cleaner = new JunkCleaner(home.Path, tmp.Path);
        var cats = cleaner.Categories();

        Assert.Equal(0, cleaner.Estimate(cats.Single(c => c.Key == "trash")).Bytes);
        // Cleaning every category at once deletes nothing; both links are still links afterwards
        // and the target file is untouched.
        Assert.Equal(0, cleaner.Clean(cats).FilesDeleted);
        Assert.True(File.Exists(outside.File("keep.txt")));
        Assert.NotNull(new FileInfo(home.File(".cache/file-link")).LinkTarget);
        Assert.NotNull(new DirectoryInfo(home.File(".cache/dir-link")).LinkTarget);
    }
}
