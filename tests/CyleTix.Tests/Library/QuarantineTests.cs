/*
 * Walks one file through quarantine, listing, restore, a refused quarantine and deletion, checking
 * the original path and the vault folder at each step.
 */
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Quarantine;

namespace CyleTix.Tests.Library;

/// <summary>Writes test-marker files under /tmp, which the real-time tests watch: runs with them, one at a time.</summary>
[Collection("env")]
public class QuarantineTests
{
    [Fact]
    public void Vault_QuarantinesListsRestoresAndDeletes()
    {
        using var dir = new TempDir();
        var vault = new QuarantineVault(dir.File("vault"));
        var file = dir.File("bad.bin");
        File.WriteAllBytes(file, TestMarker.Bytes);

        var q = vault.Quarantine(file, "CyleTix-Test-Marker");
        Assert.Equal(QuarantineOutcome.Quarantined, q.Outcome);
        Assert.False(File.Exists(file));
        // The vault copy is masked: the marker bytes are not stored as they were.
        foreach (var f in Directory.GetFiles(vault.VaultDirectory))
            Assert.Equal(-1, File.ReadAllBytes(f).AsSpan().IndexOf(TestMarker.Bytes));

        var item = Assert.Single(vault.List());
        Assert.Equal(q.Item!.Id, item.Id);
        Assert.Equal(file, item.OriginalPath);
        Assert.Equal("CyleTix-Test-Marker", item.Detection);

        // Restore must put the original bytes back at the original path and drop the entry from
        // the list.
        var r = vault.Restore(item.Id);
        Assert.Equal(QuarantineOutcome.Restored, r.Outcome);
        Assert.Equal(file, r.RestoredTo);
        Assert.Equal(TestMarker.Bytes, File.ReadAllBytes(file));
        Assert.Empty(vault.List());

        // An expected hash that differs from the file's own must make quarantine fail and leave
        // the file where it was.
        var changed = vault.Quarantine(file, "x", expectedSha256: new string('0', 64));
        Assert.Equal(QuarantineOutcome.Failed, changed.Outcome);
        Assert.True(File.Exists(file));

        var again = vault.Quarantine(file, "x");
        // Deleting removes both the list entry and the vault file, and the original is not brought
        // back.
        Assert.Equal(QuarantineOutcome.Deleted, vault.Delete(again.Item!.Id).Outcome);
        Assert.Empty(vault.List());
        Assert.Empty(Directory.GetFiles(vault.VaultDirectory));
        Assert.False(File.Exists(file));
        // Restoring an item that was deleted fails rather than throwing.
        Assert.Equal(QuarantineOutcome.Failed, vault.Restore(again.Item.Id).Outcome);
    }
}
