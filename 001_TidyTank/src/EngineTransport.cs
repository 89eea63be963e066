namespace TidyTank;

/// <summary>
/// ReadAllAsync and TransactAsync return only once output ends. Use ReadLinesAsync or
/// TransactLinesAsync when lines must be handled as they come.
/// </summary>
public interface IEngineTransport
{
    /// <summary>Runs the process and returns its entire standard output.</summary>
    Task<string> ReadAllAsync(ProcessLaunch launch, CancellationToken cancellationToken);

    /// <summary>
    /// Runs the process, writes one line to its standard input, closes it,
    /// and returns the entire standard output.
    /// </summary>
    Task<string> TransactAsync(ProcessLaunch launch, string standardInput, CancellationToken cancellationToken);

    /// <summary>
    /// Runs the process and publishes every complete line from its standard
    /// output as it arrives. The first scan summary can well be the last line
    /// after tens of thousands of paths; the caller must not wait for it.
    /// </summary>
    IAsyncEnumerable<string> ReadLinesAsync(ProcessLaunch launch, CancellationToken cancellationToken);

    /// <summary>
    /// One engine, several requests: each request is written in turn, and
    /// its answer is read up to the line <paramref name="isLast"/> accepts.
    /// </summary>
    IAsyncEnumerable<string> StreamAsync(
        ProcessLaunch launch, IReadOnlyList<string> requests, Func<string, bool> isLast, CancellationToken cancellationToken);

    /// <summary>
    /// Runs the process, writes one line, closes standard input, delivers
    /// every standard-output line to <paramref name="onLine"/> as it
    /// arrives, and returns the entire standard output afterwards.
    /// </summary>
    Task<string> TransactLinesAsync(ProcessLaunch launch, string standardInput, Action<string> onLine, CancellationToken cancellationToken);
}

/// <summary>
/// Whoever opens the session owns it and disposes it. Each Send writes a single line.
/// </summary>
public interface IEngineSession : IDisposable
{
    void Send(string line);
}
