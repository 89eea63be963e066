using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TidyTank;

/// <summary>
/// How the engine is actually reached.
/// </summary>
public interface IEngineTransport
{
    Task<string> ReadAllAsync(ProcessLaunch launch, CancellationToken cancellationToken);
    /// <summary>
    /// Sends standardInput to the launched process and returns its output as one string.
    /// </summary>
    Task<string> TransactAsync(ProcessLaunch launch, string standardInput, CancellationToken cancellationToken);
    /// <summary>
    /// Yields output lines as they arrive, for streaming progress.
    /// </summary>
    IAsyncEnumerable<string> ReadLinesAsync(ProcessLaunch launch, CancellationToken cancellationToken);
}
