using System.Text.Json;

namespace TidyTank;

/// <summary>
/// One reported item's numbers and path. Sizes may arrive under more than one key spelling, so
/// each reader tries them in order, preferring its own key.
/// </summary>
public static class ReportedSize
{
    /// <summary>The listing size: <c>listed</c>, then <c>logical</c>, then the allocated size.</summary>
    public static long Listed(JsonElement row)
    {
        // Each key counts only when it is a positive integer, so a zero or negative "listed" falls
        // through to the next spelling instead of hiding a real size.
        if (Positive(row, "listed", out var v))
            return v;
        if (Positive(row, "logical", out v))
            return v;
        if (Positive(row, "allocated", out v))
            return v;
        if (Positive(row, "alloc", out v))
            return v;
        // No positive size under any spelling reads as 0, not as an error.
        return 0;
    }

    /// <summary>
    /// Days since the last use, as a number for comparison and sorting. <c>null</c> when the row
    /// does not say; never 0 for "no idle data".
    /// </summary>
    public static double? IdleDays(JsonElement row) => JsonRead.NullableDouble(row, "idle_days");

    /// <summary>
    /// The path a row reports: the engine's own <c>path</c>, then — for a group row, which has
    /// <c>members</c> instead — the parent folder most of them share, then the <c>note</c> when
    /// that note is itself a path. Null when the row carries none of them.
    /// </summary>
    public static string PathOf(JsonElement row)
    {
        var own = JsonRead.String(row, "path");
        if (!string.IsNullOrWhiteSpace(own))
            return own;

        // Member paths are gathered only when the row has no usable path of its own; blank member
        // paths are skipped.
        var members = new List<string>();
        foreach (var member in JsonRead.Array(row, "members"))
        {
            var memberPath = JsonRead.String(member, "path");
            if (!string.IsNullOrWhiteSpace(memberPath))
                members.Add(memberPath);
        }
        // A single member stands for the whole group without any prefix search.
        if (members.Count == 1)
            return members[0];
        if (members.Count > 1)
        {
            var common = CommonParentPath(members);
            if (!string.IsNullOrWhiteSpace(common))
                return common;
            // Members that share nothing beyond the root still yield a path: the first member's,
            // so a group row is never pathless while it has members.
            return members[0];
        }

        // A note that is itself a path counts as the row's path.
        var note = JsonRead.String(row, "note");
        if (string.IsNullOrWhiteSpace(note))
            return null;
        // A note counts as a path when it holds a separator or a drive colon in second place, as
        // in "C:temp"; plain prose notes yield null.
        return note.Contains('\\') || note.Contains('/') || (note.Length >= 2 && note[1] == ':')
            ? note
            : null;
    }

    /// <summary>
    /// The folder a set of paths all share, case-insensitively — null when they share none beyond
    /// the root itself. Purely textual; nothing is opened on disk.
    /// </summary>
    public static string CommonParentPath(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
            return null;
        // The first path alone picks the separator; mixed input is normalised to it before
        // splitting.
        var windows = paths[0].Contains('\\');
        var sep = windows ? '\\' : '/';
        var split = paths.Select(p => p.Replace('/', sep).Replace('\\', sep).TrimEnd(sep)
            .Split(sep, StringSplitOptions.RemoveEmptyEntries)).Where(parts => parts.Length > 0).ToList();
        // Paths made only of separators split to nothing and are dropped; if all are, there is no
        // shared folder.
        if (split.Count == 0)
            return null;

        // Comparison stops at the shortest path, so ["C:\a\b", "C:\a"] shares "C:" and "a" and
        // yields "C:\a".
        var minimum = split.Min(parts => parts.Length);
        var shared = new List<string>();
        for (var i = 0; i < minimum; i++)
        {
            var candidate = split[0][i];
            if (!split.All(parts => string.Equals(parts[i], candidate, StringComparison.OrdinalIgnoreCase)))
                break;
            shared.Add(candidate);
        }
        // Paths with different first components, such as two drives, share nothing and read as
        // null.
        if (shared.Count == 0)
            return null;

        // The split lost the leading separator of a POSIX path, and a drive root keeps its colon
        // but not the backslash it stood for; put them back so the result matches how it was typed.
        if (!windows && paths[0].StartsWith('/'))
            return "/" + string.Join("/", shared);
        // A lone drive component like "C:" becomes "C:\", since "C:" alone names the drive's
        // current folder rather than its root.
        if (windows && shared.Count == 1 && shared[0].EndsWith(':'))
            return shared[0] + "\\";
        return string.Join(sep, shared);
    }

    /// <summary>
    /// The files an item reports: the explicit <c>files</c>, then <c>file_count</c>, and a
    /// lone-file item (pagefile, hiberfil, or a path whose name has an extension) counts as its
    /// own one file.
    /// </summary>
    public static FileCount Files(JsonElement row)
    {
        // The int cast is clamped, so a count above int.MaxValue shows as int.MaxValue instead of
        // wrapping negative.
        if (Positive(row, "files", out var v))
            return new FileCount((int)Math.Min(v, int.MaxValue), true);
        if (Positive(row, "file_count", out v))
            return new FileCount((int)Math.Min(v, int.MaxValue), true);
        if (IsOneFile(row))
            return new FileCount(1, true);
        // Known = false lets the table show a dash rather than a misleading zero.
        return new FileCount(0, false);
    }

    private static bool IsOneFile(JsonElement row)
    {
        var kind = JsonRead.String(row, "kind") ?? "";
        if (kind.Equals("pagefile", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("hiberfil", StringComparison.OrdinalIgnoreCase))
            return true;
        var name = TankRow.NameOf(PathOf(row) ?? "");
        // A trailing dot is not an extension, so "name." still reads as a folder; a dotted folder
        // name like "v1.2" does read as one file.
        return name.Contains('.') && !name.EndsWith('.');
    }

    private static bool Positive(JsonElement row, string name, out long number)
    {
        // A failed read also zeroes the out value, so callers chaining fallbacks never see a stale
        // number.
        if (JsonRead.TryInt64(row, name, out number) && number > 0)
            return true;
        number = 0;
        return false;
    }

    /// <summary>A file count that knows whether it is known.</summary>
    public readonly record struct FileCount(int Value, bool Known);
}
