namespace TidyTank;

/// <summary>Test transport that replays lines and records launches.</summary>
public sealed class ScriptedTransport : IEngineTransport
{
    public ScriptedTransport(string output) => Output = output;

    public string Output { get; }
    public ProcessLaunch? Last { get; private set; }
    public string? StandardInput { get; private set; }

    public Task<string> ReadAllAsync(ProcessLaunch launch, CancellationToken cancellationToken) =>
        TransactAsync(launch, null, cancellationToken);

    public Task<string> TransactAsync(
        ProcessLaunch launch,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Each call overwrites the recorded launch and input; ReadAllAsync records null as the
        // input.
        Last = launch;
        StandardInput = standardInput;
        return Task.FromResult(Output);
    }

    public async IAsyncEnumerable<string> ReadLinesAsync(
        ProcessLaunch launch,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The launch is recorded only once enumeration starts, because the iterator body runs
        // lazily.
        Last = launch;
        using var reader = new StringReader(Output);
        while (reader.ReadLine() is { } line)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Empty lines are dropped, so blank lines in the canned output never reach the parser.
            if (line.Length > 0)
            {
                yield return line;
            }

            // Keeps the method a genuine async iterator without ever waiting.
            await Task.CompletedTask;
        }
    }
}
