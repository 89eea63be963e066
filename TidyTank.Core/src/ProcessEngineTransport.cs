/*
 * Runs an external engine as a child process with redirected pipes, and offers four ways to talk
 * to it. The first is a buffered one-shot run (RunAsync, behind TransactAsync and ReadAllAsync).
 * The second is a run that hands out lines while it buffers them (TransactLinesAsync). The third
 * pulls output lines while stdin stays closed (ReadLinesAsync). The fourth sends requests and
 * streams replies until a caller-chosen final line (StreamAsync). Every path first passes the
 * arguments to DryRunGuard.Ensure, then copies the launch's file, arguments and environment, and
 * on cancellation kills the whole process tree. A nonzero exit becomes an
 * InvalidOperationException carrying the trimmed stderr, or the exit code if stderr is blank, but
 * only when no usable output came back.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace TidyTank;

/// <summary>
/// Holds no fields, so nothing is shared between calls; each call creates, owns and disposes its
/// own Process.
/// </summary>
public sealed class ProcessEngineTransport : IEngineTransport
{
    /// <summary>
    /// With null input, RunAsync closes stdin right after start, so an engine that reads input sees
    /// end of file at once.
    /// </summary>
    public Task<string> ReadAllAsync(ProcessLaunch launch, CancellationToken cancellationToken)
        => TransactAsync(launch, null, cancellationToken);

    public async Task<string> TransactAsync(ProcessLaunch launch, string? standardInput, CancellationToken cancellationToken)
    {
        var (stdout, stderr, exitCode) = await RunAsync(launch, standardInput, cancellationToken).ConfigureAwait(false);
        // A nonzero exit counts as failure only when stdout is blank, so partial output wins: exit
        // 2 with stdout "{}" returns "{}", while exit 2 with empty stdout and stderr " boom\n"
        // throws "boom".
        if (exitCode != 0 && string.IsNullOrWhiteSpace(stdout))
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr)
                ? $"Backend exited {exitCode}."
                : stderr.Trim());
        }

        return stdout;
    }

    public async Task<string> TransactLinesAsync(ProcessLaunch launch, string? standardInput, Action<string> onLine, CancellationToken cancellationToken)
    {
        DryRunGuard.Ensure(launch.Arguments);
        using var process = new Process();
        process.StartInfo.FileName = launch.FileName;
        foreach (var argument in launch.Arguments)
            process.StartInfo.ArgumentList.Add(argument);
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        // Both output encodings are set to UTF-8 here and in StreamAsync, while RunAsync and
        // ReadLinesAsync keep the process defaults.
        process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
        process.StartInfo.StandardErrorEncoding = Encoding.UTF8;
        foreach (var pair in launch.Environment)
            process.StartInfo.Environment[pair.Key] = pair.Value;
        DebugLog.Write("engine", "run (lines) " + launch.FileName + " " + string.Join(' ', launch.Arguments));

        if (!process.Start())
            throw new InvalidOperationException($"Couldn't start {launch.FileName}.");
        // The writer's UTF-8 encoding emits no byte-order mark, so the first bytes the engine
        // reads are the input itself.
        var stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // stderr is drained alongside stdout so the engine can't block on a full stderr pipe while
        // stdout is being read.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var stdout = new StringBuilder();
        try
        {
            // The input is written while stdout is read below, so an engine that answers before it
            // has read all of it can't stall on a full pipe.
            var writing = Task.Run(async () =>
            {
                if (!string.IsNullOrEmpty(standardInput))
                    await stdin.WriteAsync(standardInput.AsMemory(), cancellationToken).ConfigureAwait(false);
                // Closing stdin, even when there was no input, gives the engine end of file; an
                // engine that reads until end of file would otherwise never finish, and the stdout
                // loop below would never end.
                stdin.Close();
            });
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is not null)
            {
                // ReadLineAsync strips "\n" or "\r\n", and each line is re-added with "\n", blank
                // ones included. Output "a\r\n\r\nb" returns "a\n\nb\n", while onLine sees only
                // "a" and "b".
                stdout.Append(line).Append('\n');
                if (line.Trim().Length > 0)
                {
                    // A throwing callback is logged and skipped, so the loop keeps draining stdout
                    // instead of aborting the read.
                    try { onLine(line); } catch (Exception ex) { DebugLog.Error("engine", ex); }
                }
            }
            // Awaited only after stdout has ended, so a failed write surfaces here, after all
            // output was read.
            await writing.ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill errors are ignored, since the process may already have exited; the cancellation
            // is then rethrown, and stderr is never awaited on this path.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        var stderr = await stderrTask.ConfigureAwait(false);
        DebugLog.Write("engine", $"exit {process.ExitCode} stdout={stdout.Length} chars" + (string.IsNullOrWhiteSpace(stderr) ? "" : " stderr: " + stderr.Trim()));
        var output = stdout.ToString();
        // Same failure rule as TransactAsync: a nonzero exit throws only when the collected stdout
        // is blank.
        if (process.ExitCode != 0 && string.IsNullOrWhiteSpace(output))
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr)
                ? $"Backend exited {process.ExitCode}."
                : stderr.Trim());
        }

        return output;
    }

    /// <summary>
    /// Returns the exit code rather than judging it, leaving TransactAsync to decide what counts as
    /// failure.
    /// </summary>
    private static async Task<(string Stdout, string Stderr, int ExitCode)> RunAsync(ProcessLaunch launch, string? standardInput, CancellationToken cancellationToken)
    {
        DryRunGuard.Ensure(launch.Arguments);
        using var process = new Process();
        process.StartInfo.FileName = launch.FileName;
        foreach (var argument in launch.Arguments)
            process.StartInfo.ArgumentList.Add(argument);
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        foreach (var pair in launch.Environment)
            process.StartInfo.Environment[pair.Key] = pair.Value;
        DebugLog.Write("engine", "run " + launch.FileName + " " + string.Join(' ', launch.Arguments));

        if (!process.Start())
            throw new InvalidOperationException($"Couldn't start {launch.FileName}.");

        // Both reads start before the input is written, so neither pipe can fill up and block the
        // engine.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            if (!string.IsNullOrEmpty(standardInput))
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Closed even without input, so the engine sees end of file; stdout and stderr are
            // already being read, so neither pipe can stall the engine meanwhile.
            process.StandardInput.Close();
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            DebugLog.Write("engine", "canceled, killing the scan process");
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        // The read tasks finish once the process has exited and closed its pipes, so awaiting them
        // after exit returns the full text.
        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        DebugLog.Write("engine", $"exit {process.ExitCode} stdout={stdout.Length} chars" + (string.IsNullOrWhiteSpace(stderr) ? "" : " stderr: " + stderr.Trim()));
        return (stdout, stderr, process.ExitCode);
    }

    public async IAsyncEnumerable<string> ReadLinesAsync(ProcessLaunch launch, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        DryRunGuard.Ensure(launch.Arguments);
        using var process = new Process();
        process.StartInfo.FileName = launch.FileName;
        foreach (var argument in launch.Arguments)
            process.StartInfo.ArgumentList.Add(argument);
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        foreach (var pair in launch.Environment)
            process.StartInfo.Environment[pair.Key] = pair.Value;
        DebugLog.Write("engine", "start " + launch.FileName + " " + string.Join(' ', launch.Arguments));

        if (!process.Start())
            throw new InvalidOperationException($"Couldn't start {launch.FileName}.");

        // The engine gets no input at all; closing stdin straight away gives it end of file.
        process.StandardInput.Close();
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var emitted = false;
        try
        {
            while (true)
            {
                var line = await process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line is null)
                    break;
                // Only empty lines are skipped, so whitespace-only lines are yielded, unlike
                // TransactLinesAsync, which trims before calling back.
                if (line.Length == 0)
                    continue;
                // Records that at least one line reached the caller; after that, a nonzero exit no
                // longer throws.
                emitted = true;
                // The log keeps only the first 300 characters of a line.
                DebugLog.Write("engine", "out " + (line.Length > 300 ? line[..300] + "..." : line));
                yield return line;
            }
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // A cancelled read, or a caller that stops enumerating early, kills the engine rather
            // than leaving it running.
            if (!process.HasExited)
                try { process.Kill(entireProcessTree: true); } catch { }
        }
        // This code runs only when enumeration completes: if the caller stops early, the finally
        // block ends the method and no exit check is made.
        var stderr = await stderrTask.ConfigureAwait(false);
        DebugLog.Write("engine", $"exit {process.ExitCode}" + (string.IsNullOrWhiteSpace(stderr) ? "" : " stderr: " + stderr.Trim()));
        // For example, exit 1 after yielding one line completes quietly, while exit 1 with no
        // lines throws the stderr text.
        if (!emitted && process.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr)
                ? $"Backend exited {process.ExitCode}."
                : stderr.Trim());
        }
    }

    public async IAsyncEnumerable<string> StreamAsync(ProcessLaunch launch, IReadOnlyList<string> requests, Func<string, bool> isLast, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        DryRunGuard.Ensure(launch.Arguments);
        using var process = new Process();
        process.StartInfo.FileName = launch.FileName;
        foreach (var argument in launch.Arguments)
            process.StartInfo.ArgumentList.Add(argument);
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
        process.StartInfo.StandardErrorEncoding = Encoding.UTF8;
        foreach (var pair in launch.Environment)
            process.StartInfo.Environment[pair.Key] = pair.Value;
        DebugLog.Write("engine", "stream " + launch.FileName + " " + string.Join(' ', launch.Arguments));

        if (!process.Start())
            throw new InvalidOperationException($"Couldn't start {launch.FileName}.");

        var stderr = new StringBuilder();
        // The handler runs on a different thread from this method, so the buffer is locked both
        // here and when it is read after exit.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (stderr) stderr.AppendLine(e.Data);
            DebugLog.Write("engine", "stderr " + e.Data);
        };
        process.BeginErrorReadLine();
        // The engine is killed on cancellation at any point, including while requests are still
        // being written, not only inside the read loop; the registration lasts until the method
        // ends.
        using var registration = cancellationToken.Register(() =>
        {
            DebugLog.Write("engine", "canceled, killing the engine");
            try { process.Kill(entireProcessTree: true); } catch { }
        });

        // AutoFlush and a "\n" line ending send each request to the engine at once as one
        // LF-terminated line while stdin stays open.
        var writer = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            AutoFlush = true,
            NewLine = "\n",
        };
        foreach (var request in requests)
        {
            DebugLog.Write("engine", ">> " + request);
            await writer.WriteLineAsync(request.AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        bool reachedFinal = false;
        try
        {
            while (true)
            {
                var line = await process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line is null)
                    break;
                if (line.Length == 0)
                    continue;
                DebugLog.Write("engine", "<< " + (line.Length > 300 ? line[..300] + "..." : line));
                // The final line is yielded before it is tested, so the caller receives it too.
                // With isLast = l => l.StartsWith("END"), the reply "END ok" is yielded and then
                // stops the loop.
                yield return line;
                if (isLast(line))
                {
                    reachedFinal = true;
                    break;
                }
            }
        }
        finally
        {
            // Closing the writer gives the engine end of file on stdin, which lets it exit by
            // itself after its final reply.
            try { writer.Close(); } catch { }
            // The engine is killed only when no final line came, whether because of cancellation,
            // an early stop by the caller, or stdout ending without one.
            if (!reachedFinal && !process.HasExited)
                try { process.Kill(entireProcessTree: true); } catch { }
        }

        if (reachedFinal)
        {
            // After a final reply, the engine has five seconds to exit on its own before it is
            // killed.
            using var exitTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await process.WaitForExitAsync(exitTimeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch { } }
        }
        else
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }

        string errorText;
        lock (stderr) errorText = stderr.ToString().Trim();
        // -1 stands for an engine that hasn't been seen to exit, as can happen right after the
        // timeout kill; it only reaches the log, because that path has reachedFinal set.
        var exitCode = process.HasExited ? process.ExitCode : -1;
        DebugLog.Write("engine", $"stream exit {exitCode}");
        // Throws only when no final line arrived and the exit code is nonzero; a completed
        // exchange never throws, whatever the exit code.
        if (!reachedFinal && exitCode != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorText) ? $"The Python engine exited {exitCode}." : errorText);
    }
}
