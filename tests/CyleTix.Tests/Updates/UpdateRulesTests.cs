/*
 * Rules of signed updates. DefinitionTrust.Production verifies with any PEM public key in the file
 * named by its trust variable, and with none when the file is missing or the variable unset.
 * AppUpdater offers a build only when the appcast's signature matches the trusted key, the
 * download is https, and the version is newer than the running 1.2.0. Downloads are kept only when
 * their size and SHA-256 match the release. Check serves an appcast and its base64 signature
 * through FeedHandler.
 */
using System.Security.Cryptography;
using System.Text;
using CyleTix.Engine.Abstractions.Definitions;
using CyleTix.Engine.Abstractions.Updates;
using CyleTix.Tests.Library;

namespace CyleTix.Tests.Updates;

[Collection("env")]
public class UpdateRulesTests
{
    static readonly byte[] Data = "signed bytes"u8.ToArray();

    [Fact]
    public void ProductionTrust_IsThePemKeysOfTheFileCyletixDefsTrustNames()
    {
        using var dir = new TempDir();
        using var a = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var b = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Both keys sit in one file separated by a newline; each must verify its own signature and
        // a third key must not.
        File.WriteAllText(dir.File("trust.pem"), a.ExportSubjectPublicKeyInfoPem() + "\n" + b.ExportSubjectPublicKeyInfoPem());

        using (new EnvVar(DefinitionTrust.TrustFileVar, dir.File("trust.pem")))
        {
            var trust = DefinitionTrust.Production;
            Assert.True(trust.Verify(Data, DefinitionUpdateTests.Sign(a, Data)));
            Assert.True(trust.Verify(Data, DefinitionUpdateTests.Sign(b, Data)));
            Assert.False(trust.Verify(Data, DefinitionUpdateTests.Sign(other, Data)));
        }
        // A trust file path that does not exist and an unset variable both leave nothing that
        // verifies.
        using (new EnvVar(DefinitionTrust.TrustFileVar, dir.File("missing.pem")))
            Assert.False(DefinitionTrust.Production.Verify(Data, DefinitionUpdateTests.Sign(a, Data)));
        using (new EnvVar(DefinitionTrust.TrustFileVar, null))
            Assert.False(DefinitionTrust.Production.Verify(Data, DefinitionUpdateTests.Sign(a, Data)));
    }

    static byte[] Appcast(string version, string url) => Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
    {
        version, downloads = new { universal = new { url, sha256 = new string('a', 64), size = 10 } },
    }));

    /// <summary>
    /// The signature file is the ASCII base64 of a signature over the exact appcast bytes; signer
    /// and trusted differ to produce a bad signature.
    /// </summary>
    static Task<AppUpdateCheck> Check(byte[] appcast, ECDsa signer, ECDsa trusted) =>
        new AppUpdater(new HttpClient(new DefinitionUpdateTests.FeedHandler(new()
        {
            ["appcast.json"] = appcast,
            ["appcast.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(DefinitionUpdateTests.Sign(signer, appcast)))
        })), "1.2.0", new DefinitionTrust(trusted), "http://feed.test/appcast.json").CheckAsync();

    [Fact]
    public async Task AppFeed_OnlyASignedHttpsBuild_NewerThanThisOne_IsOffered()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(AppUpdateState.UpdateAvailable, (await Check(Appcast("1.10.0", "https://x.test/b.tar.gz"), key, key)).State);
        Assert.Equal(AppUpdateState.SignatureInvalid, (await Check(Appcast("1.10.0", "https://x.test/b.tar.gz"), foreign, key)).State);
        // A plain http download URL is reported as NoBuildForThisMac, so no update is offered.
        Assert.Equal(AppUpdateState.NoBuildForThisMac, (await Check(Appcast("1.10.0", "http://x.test/b.tar.gz"), key, key)).State);
        // Versions compare by number, not text: 1.10.0 is newer than 1.2.0, while 1.2 equals 1.2.0
        // and 1.1.9 is older.
        Assert.Equal(AppUpdateState.UpToDate, (await Check(Appcast("1.2", "https://x.test/b.tar.gz"), key, key)).State);
        Assert.Equal(AppUpdateState.UpToDate, (await Check(Appcast("1.1.9", "https://x.test/b.tar.gz"), key, key)).State);
    }

    [Fact]
    public async Task AppDownload_IsKeptOnlyWhenSizeAndSha256MatchTheSignedFeed()
    {
        using var dir = new TempDir();
        var build = "a build"u8.ToArray();
        var updater = new AppUpdater(new HttpClient(new DefinitionUpdateTests.FeedHandler(new() { ["b.tar.gz"] = build })), "1.0.0");
        // The release carries the lower-case hex SHA-256 and exact length of the served bytes, and
        // the saved file is named from its version and architecture.
        var release = new AppRelease("2.0.0", "", null, "", false, [], "https://x.test/b.tar.gz",
            Convert.ToHexStringLower(SHA256.HashData(build)), build.Length, "x64");

        var (ok, _, file) = await updater.DownloadAsync(release, dir.Path);
        Assert.True(ok);
        Assert.Equal(dir.File("CyleTix-2.0.0-x64.tar.gz"), file);
        Assert.Equal(build, File.ReadAllBytes(file!));

        // A wrong hash, a size one short and a size one over each report failure, and afterwards
        // no file is left under that name.
        Assert.False((await updater.DownloadAsync(release with { Sha256 = new string('0', 64) }, dir.Path)).Ok);
        Assert.False((await updater.DownloadAsync(release with { Size = build.Length - 1 }, dir.Path)).Ok);
        Assert.False((await updater.DownloadAsync(release with { Size = build.Length + 1 }, dir.Path)).Ok);
        Assert.False(File.Exists(file));
    }
}
