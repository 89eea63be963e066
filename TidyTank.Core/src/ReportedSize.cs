/*
 * Reads a report row's size, idle days, path and file count from JSON. It falls back across
 * several field names when the preferred one is missing. Listed and Files use Positive, so absent,
 * zero or negative numbers fall through to the next candidate. PathOf tries the row's own path
 * first, then its members' paths, then a path-like note. IsOneFile reuses PathOf to judge a single
 * file from its name, and CommonParentPath reduces several member paths to their shared leading
 * folders.
 */
using System.Text.Json;

namespace TidyTank;

public static class ReportedSize
{
    public readonly record struct FileCount(int Value, bool Known);

    public static long Listed(JsonElement row)
    {
        // The first positive field wins. For example, listed 0 and logical 4096 returns 4096, and
        // when no field is positive the result is 0.
        if (Positive(row, "listed", out long listed)) return listed;
        if (Positive(row, "logical", out long logical)) return logical;
        if (Positive(row, "allocated", out long allocated)) return allocated;
        if (Positive(row, "alloc", out long alloc)) return alloc;
        return 0;
    }

    public static double? IdleDays(JsonElement row) => JsonRead.NullableDouble(row, "idle_days");

    public static string? PathOf(JsonElement row)
    {
        string path = JsonRead.String(row, "path");
        if (!string.IsNullOrWhiteSpace(path)) return path;
        var memberPaths = new List<string>();
        foreach (JsonElement member in JsonRead.Array(row, "members"))
        {
            string memberPath = JsonRead.String(member, "path");
            if (!string.IsNullOrWhiteSpace(memberPath)) memberPaths.Add(memberPath);
        }
        // A single member's path is used as is. For several members, "C:\a\b\x" and "C:\a\c\y"
        // give "C:\a", and with no shared part the first member path is used.
        if (memberPaths.Count == 1) return memberPaths[0];
        if (memberPaths.Count > 1)
        {
            string? parent = CommonParentPath(memberPaths);
            return string.IsNullOrWhiteSpace(parent) ? memberPaths[0] : parent;
        }
        // A note counts as a path only if it has a slash or backslash, or a colon as its second
        // character, as in "D:".
        string note = JsonRead.String(row, "note");
        return !string.IsNullOrWhiteSpace(note)
            && (note.Contains('\\') || note.Contains('/') || note.Length >= 2 && note[1] == ':')
                ? note
                : null;
    }

    public static string? CommonParentPath(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return null;
        // The separator is chosen from the first path alone, and every path is rewritten to it
        // before splitting.
        bool windows = paths[0].Contains('\\');
        char sep = windows ? '\\' : '/';
        var split = paths
            .Select(p => p.Replace('/', sep).Replace('\\', sep)
                .TrimEnd(sep).Split(sep, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length > 0)
            .ToList();
        if (split.Count == 0) return null;
        int depth = split.Min(parts => parts.Length);
        var common = new List<string>();
        for (int i = 0; i < depth; i++)
        {
            string candidate = split[0][i];
            // Parts are compared ignoring case, and the loop stops at the first position where any
            // path differs.
            if (!split.All(parts => string.Equals(parts[i], candidate, StringComparison.OrdinalIgnoreCase)))
                break;
            common.Add(candidate);
        }
        if (common.Count == 0) return null;
        // Splitting drops the empty leading part, so the root slash is put back. For example,
        // "/var/log/a" and "/var/tmp" give "/var".
        if (!windows && paths[0].StartsWith('/')) return "/" + string.Join("/", common);
        // A lone drive such as "C:" becomes "C:\" so that it names the drive root.
        if (windows && common.Count == 1 && common[0].EndsWith(':')) return common[0] + "\\";
        return string.Join(sep, common);
    }

    public static FileCount Files(JsonElement row)
    {
        // Counts above int.MaxValue are clamped to int.MaxValue.
        if (Positive(row, "files", out long files))
            return new FileCount((int)Math.Min(files, int.MaxValue), Known: true);
        if (JsonRead.TryInt64(row, "file_count", out long members) && members > 0)
            return new FileCount((int)Math.Min(members, int.MaxValue), Known: true);
        // Otherwise a row that looks like one file counts as one known file, and anything else is
        // reported as unknown.
        if (IsOneFile(row)) return new FileCount(1, Known: true);
        return new FileCount(0, Known: false);
    }

    private static bool IsOneFile(JsonElement row)
    {
        string kind = JsonRead.String(row, "kind") ?? "";
        if (kind.Equals("pagefile", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("hiberfil", StringComparison.OrdinalIgnoreCase))
            return true;
        string name = TankRow.NameOf(PathOf(row) ?? "");
        // A dot that is not the last character marks a file. "swap.img" passes, while "build." and
        // "target" do not.
        return name.Contains('.') && !name.EndsWith('.');
    }

    private static bool Positive(JsonElement row, string name, out long number)
    {
        if (JsonRead.TryInt64(row, name, out number) && number > 0) return true;
        // On failure number is reset to 0, whatever TryInt64 left in it.
        number = 0;
        return false;
    }
}
