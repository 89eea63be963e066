using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TidyTank;

/// <summary>
/// A client of the cleaning engine: streams scan events and applies a cleaning request.
/// </summary>
public interface IEngineClient
{
    string BackendName { get; }

    IAsyncEnumerable<EngineEvent> ScanAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a report of what the request actually did.
    /// </summary>
    Task<CleanReport> ApplyAsync(CleanRequest request, CancellationToken cancellationToken = default);
}
