/*
 * Declares the scan engine contract: engine info, scanning target paths with optional progress and
 * per-file result callbacks, scanning an in-memory buffer, a self-test and definition updates, all
 * asynchronous and cancellable.
 */
namespace CyleTix.Engine.Abstractions.Engine;

public interface IScanEngine
{
    Task<EngineInfo> GetInfoAsync(CancellationToken ct = default);
    Task<ScanSummary> ScanAsync(IReadOnlyList<string> targets, IProgress<ScanProgress>? progress = null,
        Action<FileScanResult>? onResult = null, CancellationToken ct = default);
    Task<FileScanResult> ScanBufferAsync(string displayName, ReadOnlyMemory<byte> content, CancellationToken ct = default);
    Task<SelfTestResult> SelfTestAsync(CancellationToken ct = default);
    Task<EngineUpdateResult> UpdateDefinitionsAsync(CancellationToken ct = default);
}

public enum ScanVerdict { Clean, Infected, Error, Skipped }
