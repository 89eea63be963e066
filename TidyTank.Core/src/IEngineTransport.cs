namespace TidyTank;

/// <summary>
/// Engine access through one-off processes; each call describes the program to run in a
/// ProcessLaunch.
/// </summary>
public interface IEngineTransport
{
    /// <summary>
    /// Collects the engine's whole stdout without sending any input.
    /// </summary>
    Task<string> ReadAllAsync(ProcessLaunch launch, CancellationToken cancellationToken);
    /// <summary>
    /// Sends the given input, if any, and returns stdout after the engine has exited.
    /// </summary>
    Task<string> TransactAsync(ProcessLaunch launch, string? standardInput, CancellationToken cancellationToken);
    /// <summary>
    /// Yields the engine's non-empty stdout lines as they are written.
    /// </summary>
    IAsyncEnumerable<string> ReadLinesAsync(ProcessLaunch launch, CancellationToken cancellationToken);

    /// <summary>
    /// Sends the requests to a stream-mode engine and streams its reply lines back as they arrive, until a line matches <paramref name="isLast"/> or the process exits.
    /// </summary>
    IAsyncEnumerable<string> StreamAsync(ProcessLaunch launch, IReadOnlyList<string> requests, Func<string, bool> isLast, CancellationToken cancellationToken);

    /// <summary>
    /// Runs one request on a stream-mode engine and hands every non-blank reply line to <paramref name="onLine"/> as it arrives, returning all of the stdout once the process has exited.
    /// </summary>
    Task<string> TransactLinesAsync(ProcessLaunch launch, string? standardInput, Action<string> onLine, CancellationToken cancellationToken);
}
