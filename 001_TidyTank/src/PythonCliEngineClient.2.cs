using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TidyTank;

/// <summary>
/// Drives the tidytank Python backend. Scanning reads the backend's report and
/// turns it into engine events; cleaning sends one request and parses the
/// report that comes back. Degrades to a friendly "install or use --mock"
/// message when the backend returns nothing.
/// </summary>
public sealed class PythonCliEngineClient : IEngineClient
{
    private readonly string _python;
    private readonly string _home;
    private readonly IEngineTransport _transport;

    public PythonCliEngineClient(string pythonExecutable, string home, IEngineTransport transport)
    {
        _python = pythonExecutable;
        _home = home;
        _transport = transport;
    }

    public string BackendName => "python";

    public async IAsyncEnumerable<EngineEvent> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var launch = PythonLaunch.Create(_python, _home);
        DryRunGuard.EnsurePython(launch.Arguments);

        string? output = null;
        string? error = null;

        try
        {
            // Only this transport call is inside the try; its failures become a single Error
            // event, because C# forbids a yield inside a try that has a catch clause.
            output = await _transport.ReadAllAsync(launch, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        if (error is not null)
        {
            yield return EngineEventParser.Error(error);
            yield break;
        }

        if (string.IsNullOrWhiteSpace(output))
        {
            yield return EngineEventParser.Error("The Python backend returned no report. Is tidytank installed? You can still run with --mock.");
            yield break;
        }

        // The whole report is materialized before anything is yielded, so a parse failure produces
        // only the error event and never a partial list of findings.
        List<EngineEvent>? events = null;

        try
        {
            events = PythonReportAdapter.ToEvents(output).ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            error = "Couldn't read the Python report. " + ex.Message;
        }

        // The events null check also covers a parse that set no error message.
        if (error is not null || events is null)
        {
            yield return EngineEventParser.Error(error ?? "Couldn't read the Python report.");
            yield break;
        }

        foreach (var item in events)
            yield return item;
    }

    public async Task<CleanReport> ApplyAsync(CleanRequest request, CancellationToken cancellationToken = default)
    {
        // Only an explicit false refuses here; any other value of ConfirmedByUser lets the request
        // through.
        if (request.ConfirmedByUser is false)
            throw new InvalidOperationException("Refusing to clean without a count typed in this session.");

        var launch = PythonLaunch.Apply(_python, _home, request.DryRun);
        var input = CleanReport.RequestJson(request);
        var raw = await _transport.TransactAsync(launch, input, cancellationToken);
        return CleanReport.Parse(raw);
    }
}
