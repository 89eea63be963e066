/*
 * A disposable session that takes outgoing text one line per call.
 */
namespace TidyTank;

public interface IEngineSession : IDisposable
{
    void Send(string line);
}
