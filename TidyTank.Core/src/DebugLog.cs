using System.Diagnostics;
using System.Text;

namespace TidyTank;

/// <summary>
/// The debug log: TIDYTANK_DEBUG=1, a debug.on file next to the exe, or --debug. Lines pile
/// into a buffer and flush to disk under a lock every second.
/// </summary>
public static class DebugLog
{
    /// <summary>
    /// The cap is counted as characters plus 2 per line for the line break.
    /// </summary>
    private const long MaxBytes = 200L * 1024 * 1024;    // 200 MB

    private static readonly object Gate = new();
    private static readonly StringBuilder Pending = new();
    private static Timer? _timer;
    private static string? _path;
    private static long _bytes;

    public static bool On => _path != null;

    public static string? FilePath => _path;

    /// <summary>Anything asking for the log: the switch, debug.on next to the exe, or the env flag.</summary>
    public static bool Wanted(IReadOnlyList<string> args, Func<string, string?> env, string exeDir)
    {
        if (args.Any(a => string.Equals(a, "--debug", StringComparison.OrdinalIgnoreCase))) return true;
        var flag = env("TIDYTANK_DEBUG");
        // Only "1" or "true" in any case turns the log on. Other values fall through to the file
        // check.
        if (flag == "1" || string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase)) return true;
        return File.Exists(Path.Combine(exeDir, "debug.on"));
    }

    public static string ChooseFolder(Func<string, string?> env)
    {
        // OneDriveConsumer is tried first. A OneDrive root is used only if its TidyTank folder
        // already exists.
        foreach (var name in new[] { "OneDriveConsumer", "OneDrive" })
        {
            var root = env(name);
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(Path.Combine(root, "Claude", "TidyTank")))
                return Path.Combine(root, "Claude", "TidyTank", "win-debug");
        }
        var local = env("LOCALAPPDATA");
        // If LOCALAPPDATA is unset, the temp folder is used instead.
        if (string.IsNullOrWhiteSpace(local)) local = Path.GetTempPath();
        return Path.Combine(local, "TidyTank", "Debug");
    }

    /// <summary>Start the log. Returns the file path; the header is written before the first timer tick.</summary>
    public static string Start(string folder, string header)
    {
        Directory.CreateDirectory(folder);
        var name = $"tt-debug-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmmss}.log";
        var path = Path.Combine(folder, name);
        // The header goes straight to disk, so it comes before any buffered line.
        File.WriteAllText(path, header + Environment.NewLine);
        lock (Gate)
        {
            // A restart drops old pending text and the size count. The old timer is disposed so
            // only one timer flushes.
            Pending.Clear();
            _bytes = 0;
            _path = path;
            _timer?.Dispose();
            _timer = new Timer(_ => Flush(), null, 1000, 1000);
        }
        return path;
    }

    public static void Write(string area, string message)
    {
        // This unlocked check keeps calls cheap when logging is off. It is checked again under the
        // lock because Stop or the cap can clear _path in between.
        if (_path == null) return;
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{Environment.CurrentManagedThreadId,2}] {area,-8} {message}";
        lock (Gate)
        {
            if (_path == null) return;
            _bytes += line.Length + 2;
            if (_bytes > MaxBytes)
            {
                // The marker is flushed before _path is cleared, since FlushLocked writes nothing
                // once it is null. Every later Write then returns early.
                Pending.AppendLine("log full (200 MB), stopping");
                FlushLocked();
                _path = null;
                return;
            }
            Pending.AppendLine(line);
        }
    }

    public static void Error(string area, Exception? ex)
    {
        Write(area, "ERROR " + ex);
        // Errors reach disk at once rather than waiting for the timer.
        Flush();
    }

    public static void Flush()
    {
        lock (Gate) FlushLocked();
    }

    private static void FlushLocked()
    {
        if (_path == null || Pending.Length == 0) return;
        try
        {
            File.AppendAllText(_path, Pending.ToString());
            // The buffer is cleared only after a successful append, so a failed write is retried
            // with the next flush.
            Pending.Clear();
        }
        catch
        {
            // disk can be gone; keep the pending text for the next flush
        }
    }

    /// <summary>A timing scope: writes "what took 12.3 ms" when disposed.</summary>
    public static IDisposable Time(string area, string what)
        => _path == null ? NoOp.Instance : new StopTimer(area, what);

    public static void Stop()
    {
        lock (Gate)
        {
            _timer?.Dispose();
            _timer = null;
            // This flush must run before _path is cleared, or buffered lines are lost.
            FlushLocked();
            _path = null;
        }
    }

    private sealed class StopTimer(string area, string what) : IDisposable
    {
        private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

        public void Dispose() => Write(area, $"{what} took {_watch.Elapsed.TotalMilliseconds:0.0} ms");
    }

    private sealed class NoOp : IDisposable
    {
        public static readonly NoOp Instance = new();
        public void Dispose() { }
    }
}
