/*
 * Stands in for a real engine process by replaying a fixed output string and recording what it was
 * asked to run, so callers can inspect the last launch, standard input and request list
 * afterwards. Streaming methods split the text into lines, while the transact methods return the
 * whole output. Every call overwrites Last, so only the most recent call is visible.
 */
namespace TidyTank;

public sealed class ScriptedTransport(string output) : IEngineTransport
{
    public string Output { get; } = output;
    /// <summary>
    /// When set, this replaces Output only for StreamAsync.
    /// </summary>
    public string? StreamOutput { get; init; }

    public ProcessLaunch? Last { get; private set; }
    public string? StandardInput { get; private set; }
    public IReadOnlyList<string>? Requests { get; private set; }

    public async IAsyncEnumerable<string> StreamAsync(ProcessLaunch launch, IReadOnlyList<string> requests, Func<string, bool> isLast, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because this is an iterator, Last and Requests are recorded only once enumeration
        // starts, not when StreamAsync is called.
        Last = launch;
        Requests = requests;
        using var reader = new StringReader(StreamOutput ?? Output);
        while (reader.ReadLine() is { } line)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (line.Trim().Length == 0) continue;
            yield return line.Trim();
            // isLast sees the untrimmed line, and the matching line is yielded before stopping, so
            // later lines are never read.
            if (isLast(line)) yield break;
            // Awaiting an already-completed task gives the async iterator an await without
            // actually suspending.
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Passing null here also resets StandardInput to null.
    /// </summary>
    public Task<string> ReadAllAsync(ProcessLaunch launch, CancellationToken cancellationToken) => TransactAsync(launch, null, cancellationToken);
    public Task<string> TransactAsync(ProcessLaunch launch, string? standardInput, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Last = launch;
        StandardInput = standardInput;
        return Task.FromResult(Output);
    }

    public Task<string> TransactLinesAsync(ProcessLaunch launch, string? standardInput, Action<string> onLine, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Last = launch;
        StandardInput = standardInput;
        using var reader = new StringReader(Output);
        while (reader.ReadLine() is { } line)
        {
            if (line.Trim().Length > 0)
            {
                // onLine runs synchronously for each non-blank trimmed line before the task is
                // returned, which still carries the full untrimmed Output.
                onLine(line.Trim());
            }
        }
        return Task.FromResult(Output);
    }

    public async IAsyncEnumerable<string> ReadLinesAsync(ProcessLaunch launch, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Last = launch;
        using var reader = new StringReader(Output);
        while (reader.ReadLine() is { } line)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Unlike StreamAsync, lines are not trimmed, and whitespace-only lines are passed
            // through; only truly empty lines are skipped.
            if (line.Length > 0) yield return line;
            await Task.CompletedTask;
        }
    }
}
