/*
 * Declares an engine backend that streams scan events, and applies a clean request with an
 * optional progress callback that reports as it goes.
 */
namespace TidyTank;

public interface IEngineClient
{
    string BackendName { get; }

    IAsyncEnumerable<EngineEvent> ScanAsync(CancellationToken cancellationToken = default);

    Task<CleanReport> ApplyAsync(
        CleanRequest request,
        CancellationToken cancellationToken = default,
        Action<ApplyProgress>? onProgress = null);
}

public enum ScanOutcome { NotStarted, Scanning, Finished, Cancelled, Failed }
