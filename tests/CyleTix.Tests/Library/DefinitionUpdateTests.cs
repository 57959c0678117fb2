/*
 * Checks that the definition updater installs a feed only when its manifest is signed by the
 * trusted key, the listed .pav files are signed by an accepted key, and the sequence is newer than
 * the installed one. An in-memory HTTP handler serves a feed built for each sequence, and every
 * step creates a fresh service over the same temporary folder. After each refused feed, the test
 * checks that sequence 5 and its exact files are still what the folder holds.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyleTix.Engine.Abstractions.Definitions;

namespace CyleTix.Tests.Library;

public class DefinitionUpdateTests
{
    /// <summary>Serves the feed's files by name.</summary>
    internal sealed class FeedHandler(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Looks a request up by the last segment of its path, so manifest.json, manifest.sig and
        /// each .pav name map straight to dictionary keys; any other name gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(Path.GetFileName(request.RequestUri!.AbsolutePath), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Signs with SHA-256 and returns the fixed-width r followed by s form, which is 64 bytes on
    /// P-256, rather than a DER structure.
    /// </summary>
    internal static byte[] Sign(ECDsa key, byte[] data) =>
        key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// The manifest and the .pav files take separate keys, so each signature check can be failed on
    /// its own; the payload bytes include the sequence, so feeds of different sequences differ.
    /// </summary>
    internal static Dictionary<string, byte[]> Feed(long sequence, ECDsa manifestKey, ECDsa pavKey)
    {
        var files = new Dictionary<string, byte[]>();
        foreach (var name in DefinitionUpdateService.RequiredPav)
            files[name] = PavFile.BuildForTest(pavKey, name[..^4], "1." + sequence,
                Encoding.UTF8.GetBytes(name + sequence), 1, DateTimeOffset.UtcNow);
        // Size and lower-case SHA-256 hex are computed from the exact bytes served; the manifest
        // and its signature are added afterwards, so they are not listed in it.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            sequence,
            files = files.Select(f => new { name = f.Key, size = f.Value.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(f.Value)) }),
        });
        files["manifest.json"] = manifest;
        // The signature is served as base64 ASCII text, not raw bytes.
        files["manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(Sign(manifestKey, manifest)));
        return files;
    }

    /// <summary>
    /// The feed URL's host is never contacted, because the handler answers every request itself.
    /// </summary>
    static DefinitionUpdateService Service(Dictionary<string, byte[]> feed, ECDsa trusted, string folder) =>
        new(new HttpClient(new FeedHandler(feed)), new DefinitionTrust(trusted), folder, "http://feed.test/defs/manifest.json")
        { SystemFolder = null };

    [Fact]
    public async Task SignedUpdate_IsApplied_AndBadOrOlderOnesAreRefused()
    {
        using var dir = new TempDir();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var feed5 = Feed(5, key, key);
        Assert.Equal(UpdateState.UpdateAvailable, (await Service(feed5, key, dir.Path).CheckAsync()).State);
        var applied = await Service(feed5, key, dir.Path).ApplyAsync();
        Assert.Equal(UpdateState.Applied, applied.State);
        foreach (var name in DefinitionUpdateService.RequiredPav)
            Assert.Equal(feed5[name], File.ReadAllBytes(Path.Combine(dir.Path, name)));
        Assert.Equal(5, Service(feed5, key, dir.Path).Installed()?.Sequence);
        Assert.Equal(UpdateState.UpToDate, (await Service(feed5, key, dir.Path).CheckAsync()).State);

        // A manifest signed by an untrusted key.
        Assert.Equal(UpdateState.SignatureInvalid, (await Service(Feed(6, foreign, key), key, dir.Path).ApplyAsync()).State);
        // A trusted manifest listing .pav files signed by an untrusted key.
        Assert.Equal(UpdateState.Failed, (await Service(Feed(7, key, foreign), key, dir.Path).ApplyAsync()).State);
        // An older, correctly signed sequence.
        Assert.Equal(UpdateState.RollbackRejected, (await Service(Feed(4, key, key), key, dir.Path).ApplyAsync()).State);

        // After three refused feeds, sequence 5 and its exact bytes must still be installed, so no
        // refused update may leave partly written files.
        Assert.Equal(5, Service(feed5, key, dir.Path).Installed()?.Sequence);
        foreach (var name in DefinitionUpdateService.RequiredPav)
            Assert.Equal(feed5[name], File.ReadAllBytes(Path.Combine(dir.Path, name)));
    }
}
