/*
 * Exercises the engine fallback and the pavscan output parser. With the pavscan variable pointing
 * at a missing file and PATH limited to the temp folder, the locator must hand back the built-in
 * test engine. That engine must flag the test marker in a subfolder and the EICAR buffer while
 * hashing clean files. The parser test feeds single output lines and expects non-result lines to
 * be skipped.
 */
using System.Security.Cryptography;
using CyleTix.Engine.Abstractions.Engine;

namespace CyleTix.Tests.Library;

[Collection("env")]
public class EngineTests
{
    [Fact]
    public async Task WithNoPavscan_TheTestEngineScansAFolderAndABuffer()
    {
        using var dir = new TempDir();
        // Both the variable and PATH are redirected so no installed scanner can be found; EnvVar
        // restores them on dispose, which is why the class sits in the env collection, which does
        // not run in parallel.
        using var pavscan = new EnvVar(EngineLocator.EnvVar, dir.File("missing-pavscan"));
        using var path = new EnvVar("PATH", dir.Path);

        var engine = EngineLocator.Create(out var isTestEngine);
        Assert.True(isTestEngine);
        Assert.IsType<TestStubEngine>(engine);
        Assert.True((await engine.GetInfoAsync()).IsTestEngine);

        Directory.CreateDirectory(dir.File("sub"));
        File.WriteAllBytes(dir.File("sub/marker.bin"), TestMarker.Bytes);
        File.WriteAllText(dir.File("clean.txt"), "hello");

        // Two files are counted: the marker under sub is one of them, so the scan has to descend
        // into subfolders.
        var summary = await engine.ScanAsync([dir.Path]);
        Assert.Equal(2, summary.FilesScanned);
        Assert.Equal(1, summary.Threats);
        var hit = Assert.Single(summary.Infected);
        Assert.Equal(dir.File("sub/marker.bin"), hit.Path);
        Assert.Equal("CyleTix-Test-Marker", hit.Detection);
        var clean = summary.Results.Single(r => r.Path == dir.File("clean.txt"));
        Assert.Equal(ScanVerdict.Clean, clean.Verdict);
        // Clean results still carry a lower-case SHA-256 of the file content.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("hello"u8)), clean.Sha256);

        var eicar = await engine.ScanBufferAsync("eicar.com", Eicar.Bytes);
        Assert.Equal(ScanVerdict.Infected, eicar.Verdict);
        Assert.Equal("EICAR-Test-File", eicar.Detection);
        Assert.Equal(ScanVerdict.Clean, (await engine.ScanBufferAsync("x", "plain"u8.ToArray())).Verdict);
        Assert.True((await engine.SelfTestAsync()).Passed);
    }

    [Fact]
    public void PavScanJson_ParsesAScanLine()
    {
        // definitions_sequence arrives as a JSON string and must come out as the number 42.
        var r = Assert.Single(PavScanJson.ParseLine(
            """{"path":"/a/b","sha256":"ab12","verdict":"INFECTED","detection":"Eicar","engineVersion":"2.1","definitions_sequence":"42"}"""));
        Assert.Equal("/a/b", r.Path);
        Assert.Equal("ab12", r.Sha256);
        Assert.Equal(ScanVerdict.Infected, r.Verdict);
        Assert.Equal("Eicar", r.Detection);
        Assert.Equal("2.1", r.EngineVersion);
        Assert.Equal(42, r.DefinitionsSequence);
        // The verdict word is matched regardless of case: both INFECTED and error are read.
        Assert.Equal(ScanVerdict.Error, Assert.Single(PavScanJson.ParseLine("""{"path":"/x","verdict":"error","error":"denied"}""")).Verdict);
        // Blank lines, plain progress text and JSON that is not an object give an empty result
        // rather than an error.
        Assert.Empty(PavScanJson.ParseLine("   "));
        Assert.Empty(PavScanJson.ParseLine("scanning /a/b ..."));
        Assert.Empty(PavScanJson.ParseLine("[1,2]"));
    }
}
