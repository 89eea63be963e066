using System.Text.Json;

namespace TidyTank;

/// <summary>
/// Per-scan performance facts. Beta builds, 1.0.5
/// through 1.0.8, write one JSON file per phase into local diagnostics, and into
/// the user-chosen sync folder when one is chosen so a beta tester sees the
/// numbers without finding a hidden profile folder on a fresh Windows ARM
/// install (no shell, no SSH, no console). 1.1.0 declines to record; no UI.
/// </summary>
internal static class ScanDiagnostics
{
    internal static void Record(
        System.Guid scan, string phase, int files, int skipped, long elapsedMs,
        object? performance = null)
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        // Explicit gate, no version compare: 1.9.x outranks 1.0.x numerically.
        if (v is not ("1.0.5" or "1.0.6" or "1.0.7" or "1.0.8")) return;
        var at = System.DateTimeOffset.UtcNow;
        // Serialised on the caller's thread, so the background write holds the values as they were
        // at this call.
        var json = JsonSerializer.Serialize(
            new { app = v, platform = "windows", scan, phase, files, skipped, elapsedMs, at, performance });

        // Off the walk thread: a slow or read-only disk must never postpone the
        // next phase, and a failed write is swallowed here, never stored.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "TidyTank", "ScanDiagnostics");
                System.IO.Directory.CreateDirectory(dir);
                // One file per scan and phase; recording the same phase twice for a scan
                // overwrites the earlier file.
                var file = $"{scan}-{phase}.json";
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, file), json);
                var marker = System.IO.Path.Combine(dir, "sync-folder.txt");
                if (!System.IO.File.Exists(marker)) return;
                var folder = System.IO.File.ReadAllText(marker).Trim();
                // Only an absolute path to an existing folder gets the copy; anything else is
                // skipped silently.
                if (System.IO.Path.IsPathFullyQualified(folder) && System.IO.Directory.Exists(folder))
                    System.IO.File.WriteAllText(System.IO.Path.Combine(folder, file), json);
            }
            catch (System.Exception x)
                when (x is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException)
            { System.Diagnostics.Trace.WriteLine("Scan diagnostics: " + x.GetType().Name); }
        });
    }
}
