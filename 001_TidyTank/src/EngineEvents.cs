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

/// <summary>
/// Current is a const, so it is copied into each assembly that reads it when that assembly is
/// compiled.
/// </summary>
public static class ProtocolVersion
{
    public const int Current = 1;
}

public enum ScanOutcome { NotStarted, Scanning, Finished, Cancelled, Failed }
