namespace CyleTix.Engine.Abstractions.Engine;

/// <summary>Completed-scan summary.</summary>
public sealed record ScanSummary(
    IReadOnlyList<FileScanResult> Results,
    int FilesScanned,
    int Threats,
    int Errors,
    bool Cancelled,
    DateTimeOffset StartedUtc,
    DateTimeOffset FinishedUtc)
{
    /// <summary>Infected results.</summary>
    public IEnumerable<FileScanResult> Infected => Results.Where(r => r.Verdict == ScanVerdict.Infected);
}
