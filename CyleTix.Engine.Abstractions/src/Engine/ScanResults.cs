namespace CyleTix.Engine.Abstractions.Engine;

/// Per-file scan outcome.
public sealed record FileScanResult(
    string Path,
    string Sha256,
    ScanVerdict Verdict,
    string? Detection,
    string EngineVersion,
    long? DefinitionsSequence,
    string? Error = null);

/// <summary>
/// DefinitionsSequence, DefinitionsDateUtc and Location are nullable; consumers must handle each
/// being absent.
/// </summary>
public sealed record EngineInfo(
    string Name,
    string EngineVersion,
    string DefinitionsVersion,
    long? DefinitionsSequence,
    DateTimeOffset? DefinitionsDateUtc,
    bool IsTestEngine,        // true for a stub / mock engine
    string? Location);        // engine path or endpoint

/// Live progress. FilesScanned is the engine's own count.
public sealed record ScanProgress(int FilesScanned, int ThreatsFound, string CurrentPath);
