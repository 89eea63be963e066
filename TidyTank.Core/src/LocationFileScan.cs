using System.IO;

namespace TidyTank;

/// <summary>
/// Walks a location for files and hands them on in batches through
/// <c>receive</c>, returning how many entries could not be read.
///
/// <para>
/// Reparse points are never followed.
/// </para>
/// </summary>
public static class LocationFileScan
{
    public static int Read(string root, CancellationToken token, Action<List<TankRow>> receive)
    {
        // An explicit stack instead of recursion: deep trees do not grow the call stack. The walk
        // is depth first, last pushed first.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));

        var unreadable = 0;
        var batch = new List<TankRow>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var first = true;

        while (pending.TryPop(out var dir))
        {
            token.ThrowIfCancellationRequested();

            try
            {
                // Also applies to the root, so a root that is a reparse point yields nothing.
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                foreach (var entry in dir.EnumerateFileSystemInfos())
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // Reading Attributes or Length can throw for a file that is locked or
                        // gone. That entry is counted as unreadable and the walk goes on.
                        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                        if (entry is DirectoryInfo child)
                        {
                            pending.Push(child);
                            continue;
                        }

                        if (entry is not FileInfo file) continue;

                        var length = file.Length;
                        var row = new TankRow
                        {
                            Id = file.FullName,
                            Path = file.FullName,
                            Label = file.Name,
                            Listed = length,
                            Realistic = length,
                            Kind = "file",
                            Tier = SafetyTier.Report,
                            Files = 1,
                            FilesCounted = true,
                            GroupId = file.Extension.Length <= 1
                                ? "Other files"
                                : file.Extension[1..].ToUpperInvariant() + " files",
                            IdleDays = (DateTime.UtcNow - file.LastWriteTimeUtc).TotalDays,
                        };
                        batch.Add(row);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        unreadable++;
                    }

                    // A failed entry leaves the batch empty, so nothing is sent.
                    if (batch.Count == 0) continue;
                    // The first batch goes out at once, later ones on size or
                    // elapsed time, so progress shows early and keeps coming.
                    if (!first && batch.Count < 2048 && clock.ElapsedMilliseconds < 250) continue;

                    receive(batch);
                    // A new list each time, because the receiver may keep the one it was handed.
                    batch = [];
                    first = false;
                    clock.Restart();
                }
            }
            catch (Exception ex) when (!dir.FullName.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                                        (ex is IOException or UnauthorizedAccessException))
            {
                unreadable++;
            }
        }

        // Sends what is left. When no files are found, receive is never called.
        if (batch.Count > 0) receive(batch);
        return unreadable;
    }

    /// <summary>
    /// Whether a file is likely to be rebuilt by the toolchain that made it --
    /// and so is safe to unclaim.
    /// </summary>
    /// <remarks>
    /// A file counts when it is not empty, has been idle for at least 30 days
    /// and sits under a known build directory.
    /// </remarks>
    public static bool IsOlderBuildFile(TankRow row)
    {
        if (row.Listed <= 0) return false;
        // Any value below 30 fails, and NaN fails too.
        if (row.IdleDays is not >= 30) return false;
        return BuildFolder(row.Path) is not null;
    }

    /// <summary>
    /// The path of the outermost build directory that holds a file, or null
    /// when there is none.
    ///
    /// Matches by whole segment, which is what keeps "thing-target" from
    /// matching "target". Files under <c>.git</c> never count.
    /// </summary>
    public static string? BuildFolder(string? file)
    {
        if (file is null) return null;

        // Only lets the patterns match either separator. The replacement is one character for one,
        // so indexes still line up with file.
        var normalized = file.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        if (slash < 0) return null;

        // Keeping the trailing slash lets the last directory match a pattern, while the file name
        // itself never can.
        var parent = normalized[..(slash + 1)];
        var ordinal = StringComparison.OrdinalIgnoreCase;
        if (parent.Contains("/.git/", ordinal)) return null;

        var start = int.MaxValue;
        var length = 0;
        foreach (var directory in BuildDirectories)
        {
            var index = parent.IndexOf(directory, ordinal);
            // The earliest match wins, which picks the outermost build directory. On a tie, the
            // pattern listed first wins.
            if (index < 0 || index >= start) continue;
            start = index;
            length = directory.Length;
        }

        // Slicing at start + length - 1 drops the trailing slash and keeps the original
        // separators. Example: "C:\p\node_modules\x.js" matches at 4 with length 14, giving
        // "C:\p\node_modules".
        return length > 0 ? file[..(start + length - 1)] : null;
    }

    /// <summary>
    /// Everything the search box matches, biggest first when
    /// <paramref name="biggest"/> is set.
    /// </summary>
    public static IEnumerable<TankRow> Results(IEnumerable<TankRow> files, string query, bool biggest)
    {
        // A blank query keeps every file.
        var matching = string.IsNullOrWhiteSpace(query)
            ? files
            : files.Where(r => QueryGrammar.Matches(r, query));

        // Ordering by path, ignoring case, gives equal sizes a fixed order. Results are evaluated
        // lazily, on enumeration.
        return biggest
            ? matching.OrderByDescending(row => row.Listed).ThenBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
            : matching;
    }

    /// <summary>
    /// Directories whose children are reproducible from the sources beside
    /// them.
    /// </summary>
    private static readonly string[] BuildDirectories =
        ["/node_modules/", "/.build/", "/.next/", "/__pycache__/", "/target/debug/", "/target/release/"];
}
