/*
 * Runs the Python backend through an injected transport for two jobs: applying a clean and
 * streaming a scan. ApplyAsync throws on an unconfirmed request. Otherwise it sends the request
 * JSON, passes any line that parses as progress to the optional callback, and builds the report
 * from the lines the transport returns. ScanAsync translates and parses each streamed line into an
 * event and yields it as it arrives, logging timing milestones only while the debug log is on. If
 * the stream ends or fails before any hello event, OneShotAsync runs instead: it does one whole
 * read and turns the output into events, or into a single error event.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// Talks to the Python backend.
///
/// How commands are carried lives behind <see cref="IEngineTransport"/>, so it
/// can be swapped out without anything here changing.
/// </summary>
public sealed class PythonCliEngineClient : IEngineClient
{
    readonly string? _python;
    readonly string? _home;
    readonly IEngineTransport _transport;

    /// <param name="transport">
    /// How commands are carried.
    /// </param>
    public PythonCliEngineClient(string? pythonExecutable, string? home, IEngineTransport transport)
    {
        _python = pythonExecutable;
        _home = home;
        _transport = transport;
    }

    public string BackendName => "python";

    public async Task<CleanReport> ApplyAsync(
        CleanRequest request,
        CancellationToken cancellationToken = default,
        Action<ApplyProgress>? onProgress = null)
    {
        // The check runs before any launch is built, so an unconfirmed request throws without the
        // backend ever being started.
        if (!request.ConfirmedByUser)
        {
            throw new InvalidOperationException("Refusing to clean without a count typed in this session.");
        }

        var launch = PythonLaunch.Apply(_python, _home, request.DryRun);
        var lines = await _transport.TransactLinesAsync(
            launch,
            CleanReport.RequestJson(request),
            onLine: line =>
            {
                // Lines are parsed for progress only when a callback exists, and a line that
                // TryParse cannot read as progress is skipped here.
                if (onProgress is null)
                {
                    return;
                }

                var progress = ApplyProgress.TryParse(line);
                if (progress is not null)
                {
                    onProgress(progress);
                }
            },
            cancellationToken);

        // The report comes from the lines the transport returns after the exchange finishes, not
        // from the progress callbacks.
        return CleanReport.Parse(lines);
    }

    /// <summary>
    /// Scans with the engine. An engine that never says hello falls back to the
    /// old one-shot <c>report</c>, and the debug log says so.
    /// </summary>
    public async IAsyncEnumerable<EngineEvent> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var launch = PythonLaunch.Engine(_python, _home, null);
        DryRunGuard.Ensure(launch.Arguments);

        var clock = Stopwatch.StartNew();
        var saidHello = false;
        DebugLog.Write("engine", launch.EngineNote.Length == 0
            ? $"scan with the Rust scanner: {launch.Environment["TIDYTANK_ENGINE_BIN"]}"
            : launch.EngineNote);

        var events = _transport.StreamAsync(
            launch,
            PythonEngineAdapter.ScanRequests(includePrivate: true),
            PythonEngineAdapter.IsTerminal,
            cancellationToken);

        Exception? streamError = null;
        var timings = new ScanTimings();
        var line = "";
        // The enumerator is driven by hand because C# allows no yield return inside a try block
        // that has a catch, so only MoveNextAsync sits in the try.
        await using (var iterator = events.GetAsyncEnumerator(cancellationToken))
        {
            while (true)
            {
                try
                {
                    if (!await iterator.MoveNextAsync())
                    {
                        break;
                    }
                    line = iterator.Current;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is not caught and reaches the caller. Any other failure ends
                    // the loop, and whether it is reported or replaced by the fallback depends on
                    // saidHello.
                    streamError = ex;
                    DebugLog.Write("engine", $"stream failed: {ex.Message}");
                    break;
                }

                // A null translation marks a line meant for the log only, so it is skipped before
                // parsing, timing or yielding.
                var translated = PythonEngineAdapter.Translate(line);
                if (translated is null)
                {
                    continue; // the engine noted something, for the log alone
                }

                var parsed = EngineEventParser.Parse(translated);
                if (parsed.Type == "hello")
                {
                    saidHello = true;
                }
                // ScanTimings sets its first-progress and first-rows flags only when called, so
                // those flags stay unset while the log is off.
                if (DebugLog.On)
                {
                    // The raw line is passed, not the translated one, so the hello milestone reads
                    // scan_engine and lister from what the engine actually sent.
                    var timing = timings.Line(line, parsed.Type, clock.ElapsedMilliseconds);
                    if (timing is not null)
                    {
                        DebugLog.Write("engine", timing);
                    }
                }
                if (parsed.Type == "done")
                {
                    DebugLog.Write("engine",
                        $"done after {clock.ElapsedMilliseconds} ms, " +
                        $"scan_engine={JsonRead.String(parsed.Body, "scan_engine")}, " +
                        $"lister={JsonRead.String(parsed.Body, "lister")}, " +
                        $"note={JsonRead.String(parsed.Body, "engine_note")}");
                }

                yield return parsed;
            }
        }

        // Once the engine has said hello, a failure is reported as it is. An engine
        // that never said hello gets the old one-shot report instead.
        if (saidHello)
        {
            // For example, the stream yields a hello and two items and then fails. The caller gets
            // those three events and then one error event, with no fallback.
            if (streamError is not null)
            {
                yield return EngineEventParser.Error($"The Python engine stopped: {streamError.Message}");
            }
            yield break;
        }

        // This is reached when no hello was parsed. Any events that came before the end or failure
        // have already been yielded, and the fallback's events follow them.
        DebugLog.Write("engine", "engine said nothing, falling back to the one-shot report");
        await foreach (var fallback in OneShotAsync(cancellationToken))
        {
            yield return fallback;
        }
    }

    /// <summary>
    /// The <b>old</b> one-shot scan, kept as the fallback: one <c>report</c>,
    /// turned into events.
    /// </summary>
    async IAsyncEnumerable<EngineEvent> OneShotAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string raw;
        Exception? scanError = null;
        var launch = PythonLaunch.Create(_python, _home);
        DryRunGuard.EnsurePython(launch.Arguments);
        try
        {
            // A failed read is turned into a single error event rather than thrown, and
            // cancellation is again let through.
            raw = await _transport.ReadAllAsync(launch, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            raw = "";
            scanError = ex;
        }

        if (scanError is not null)
        {
            yield return EngineEventParser.Error(scanError.Message);
            yield break;
        }

        // Output that is only whitespace counts as empty and yields one error event.
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield return EngineEventParser.Error(
                "The Python backend returned no report. Is tidytank installed? You can still run with --mock.");
            yield break;
        }

        List<EngineEvent>? events = null;
        string? readError = null;
        try
        {
            // The whole sequence is built inside the try, so a report that fails partway yields no
            // events, only the error.
            events = [.. PythonReportAdapter.ToEvents(raw)];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            readError = $"Couldn't read the Python report. {ex.Message}";
        }

        if (readError is not null || events is null)
        {
            yield return EngineEventParser.Error(readError ?? "Couldn't read the Python report.");
            yield break;
        }

        foreach (var evt in events)
        {
            yield return evt;
        }
    }
}
