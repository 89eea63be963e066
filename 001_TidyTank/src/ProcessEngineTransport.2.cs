using System.Diagnostics;

namespace TidyTank;

/// <summary>
/// Runs the backend with redirected streams and turns a failed, silent run into an exception;
/// output from a failing run is still returned.
/// </summary>
public sealed class ProcessEngineTransport : IEngineTransport
{
    public Task<string> ReadAllAsync(ProcessLaunch launch, CancellationToken cancellationToken) =>
        TransactAsync(launch, null, cancellationToken);

    public async Task<string> TransactAsync(
        ProcessLaunch launch,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        var (stdout, stderr, exitCode) = await RunAsync(launch, standardInput, cancellationToken);
        // A non-zero exit still counts as success when stdout has content, so a backend that
        // reports results and then fails is read normally.
        if (exitCode != 0 && string.IsNullOrWhiteSpace(stdout))
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(stderr) ? $"Backend exited {exitCode}." : stderr.Trim());
        }

        return stdout;
    }

    public async IAsyncEnumerable<string> ReadLinesAsync(
        ProcessLaunch launch,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Checked before anything starts, so a rejected argument list never launches a process.
        DryRunGuard.Ensure(launch.Arguments);
        using var process = new Process();
        process.StartInfo.FileName = launch.FileName;
        foreach (var argument in launch.Arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        // Redirected only so it can be closed at once; an inherited stdin could keep a reading
        // backend waiting.
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        foreach (var pair in launch.Environment)
        {
            process.StartInfo.Environment[pair.Key] = pair.Value;
        }

        if (!process.Start())
        {
            throw new InvalidOperationException("Couldn't start " + launch.FileName + ".");
        }

        // Close stdin so a backend that reads to EOF never hangs.
        process.StandardInput.Close();

        var stdoutEmpty = true;
        // Stderr is drained concurrently; a backend that fills the stderr pipe would otherwise
        // block while stdout is read.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        while (true)
        {
            var line = await process.StandardOutput.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                break;
            }
            // Blank lines are dropped and don't count as output for the failure check below.
            if (line.Length == 0)
            {
                continue;
            }

            stdoutEmpty = false;
            yield return line;
        }

        // Reached only when the consumer enumerates to the end; stopping early disposes the
        // process without waiting or checking the exit code.
        await process.WaitForExitAsync(cancellationToken);

        var stderr = await stderrTask;
        // Failure is raised only after the stream ends, and only if no line was yielded, so
        // consumers may already hold earlier events.
        if (stdoutEmpty && process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(stderr) ? $"Backend exited {process.ExitCode}." : stderr.Trim());
        }
    }

    private static async Task<(string Stdout, string Stderr, int ExitCode)> RunAsync(
        ProcessLaunch launch,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        DryRunGuard.Ensure(launch.Arguments);
        using var process = new Process();
        process.StartInfo.FileName = launch.FileName;
        foreach (var argument in launch.Arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        foreach (var pair in launch.Environment)
        {
            process.StartInfo.Environment[pair.Key] = pair.Value;
        }

        if (!process.Start())
        {
            throw new InvalidOperationException("Couldn't start " + launch.FileName + ".");
        }

        // An empty or null input writes nothing, but stdin is still closed below.
        if (!string.IsNullOrEmpty(standardInput))
        {
            await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken);
        }

        // Close stdin unconditionally so a backend that reads to EOF doesn't hang.
        process.StandardInput.Close();

        // Both pipes are read before waiting for exit so neither fills up and stalls the child.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the whole tree; a kill failure (for example, already exited) is
            // ignored so the cancellation itself propagates.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }

        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        return (stdout, stderr, process.ExitCode);
    }
}
