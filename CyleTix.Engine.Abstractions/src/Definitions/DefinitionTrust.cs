using System.Security.Cryptography;

namespace CyleTix.Engine.Abstractions.Definitions;

/// <summary>
/// The publisher keys that signed definitions and app updates must verify against: ECDSA P-256
/// over SHA-256, signatures in IEEE P1363 form (what <see cref="PavFile.BuildForTest"/> makes).
/// </summary>
public sealed class DefinitionTrust
{
    /// <summary>Names a file of PEM public keys that the production set trusts.</summary>
    public const string TrustFileVar = "CYLETIX_DEFS_TRUST";

    private readonly ECDsa[] _keys;

    public DefinitionTrust(params ECDsa[] keys) => _keys = keys;

    /// <summary>
    /// The publisher's own keys are not part of this build, so the production set holds the keys
    /// of the file that CYLETIX_DEFS_TRUST names, and none without it: every update is then refused.
    /// </summary>
    public static DefinitionTrust Production => FromPemFile(Environment.GetEnvironmentVariable(TrustFileVar));

    /// <summary>Every PEM public key in the file; a missing or unreadable file gives an empty set.</summary>
    public static DefinitionTrust FromPemFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new DefinitionTrust();
        var text = File.ReadAllText(path);
        var keys = new List<ECDsa>();
        while (PemEncoding.TryFind(text, out var pem))
        {
            var key = ECDsa.Create();
            key.ImportFromPem(text[pem.Location]);
            keys.Add(key);
            text = text[pem.Location.End..];
        }
        return new DefinitionTrust(keys.ToArray());
    }

    public bool Verify(byte[] data, byte[] sig) =>
        _keys.Any(k => k.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
}
