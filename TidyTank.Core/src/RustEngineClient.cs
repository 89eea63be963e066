/*
 * Runs the Rust engine as a read-only scanner: ScanAsync launches it through the injected
 * transport and turns its JSONL output into engine events, while ApplyAsync only refuses. A launch
 * or read failure becomes a single error event instead of an exception.
 */
namespace TidyTank;

/// <summary>Adapter for a Rust sidecar that emits this same JSONL contract.</summary>
public sealed class RustEngineClient : IEngineClient
{
    private readonly string? _binary;
    private readonly string? _root;
    private readonly IEngineTransport _transport;

    public RustEngineClient(string? binary, string? root, IEngineTransport transport)
    {
        _binary = binary;
        _root = root;
        _transport = transport;
    }

    public string BackendName => "rust";

    public Task<CleanReport> ApplyAsync(CleanRequest request, CancellationToken cancellationToken = default, Action<ApplyProgress>? onProgress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The refusal is returned as a report rather than thrown, so callers handle it like any
        // other clean outcome; only an already-cancelled token throws.
        return Task.FromResult(CleanReport.Refused(
            "The Rust engine never deletes. Use the Python backend."));
    }

    public async IAsyncEnumerable<EngineEvent> ScanAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var launch = RustLaunch.ScanJsonl(_binary, _root);

        DryRunGuard.Ensure(launch.Arguments);
        // All output is buffered first because C# forbids yield return inside a try block that has
        // a catch clause, so no event reaches the caller until the stream ends.
        var lines = new List<string>();
        string? failure = null;

        try
        {
            await foreach (var line in _transport.ReadLinesAsync(launch, cancellationToken))
            {
                lines.Add(line);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation ends the enumeration instead of being reported as a
            // launch failure.
            throw;
        }
        catch (Exception exception)
        {
            failure = exception.Message;
        }

        if (failure is not null)
        {
            yield return EngineEventParser.Error(
                $"Couldn't start tidytank-engine. {failure} " +
                "The Rust engine is not on this branch; use --mock or the Python backend.");
            yield break;
        }

        foreach (var line in lines)
        {
            EngineEvent parsed;
            try
            {
                parsed = EngineEventParser.Parse(line);
            }
            catch (ProtocolParseException)
            {
                // An unparseable line is dropped silently, and the lines after it are still
                // yielded.
                continue;
            }

            yield return parsed;
        }
    }
}
