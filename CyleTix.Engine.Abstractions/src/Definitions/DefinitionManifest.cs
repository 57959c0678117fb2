/*
 * Declares the shapes of a definition manifest and the files it lists, each with a size and
 * SHA-256.
 */
namespace CyleTix.Engine.Abstractions.Definitions;
public sealed record ManifestFile(string Name,long Size,string Sha256);
public sealed record DefinitionManifest(long Sequence,string BaseVersion,string Channel,DateTimeOffset? CreatedUtc,bool AutoUpdate,IReadOnlyList<ManifestFile> Files);
