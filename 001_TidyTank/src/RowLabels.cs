namespace TidyTank;

/// Makes duplicate row labels distinguishable everywhere a name is printed.
public static class RowLabels
{
    public static void Disambiguate(IReadOnlyList<TankRow> rows)
    {
        // Every display label is reset first, so a row that is no longer duplicated loses its old
        // suffix.
        foreach (var row in rows) row.SetDisplayLabel(row.Label);

        // Labels that differ only in case count as duplicates.
        foreach (var dupes in rows.GroupBy(r => r.Label, StringComparer.OrdinalIgnoreCase))
        {
            if (dupes.Count() < 2) continue;
            var same = dupes.ToList();
            foreach (var row in same)
            {
                string extra = UniqueSuffix(row.Path, same);
                // A row with an empty path keeps its plain label.
                if (extra.Length > 0) row.SetDisplayLabel($"{row.Label} · {extra}");
            }
        }
    }

    /// Shortest trailing path segment(s) that uniquely identify this row among `siblings`.
    public static string UniqueSuffix(string path, IReadOnlyList<TankRow> siblings)
    {
        var parts = Parts(path);
        if (parts.Count == 0) return "";
        // Grows the suffix one segment at a time until only this row ends with it. Siblings
        // include the row itself, so uniqueness means exactly one hit. For example, C:\a\cache and
        // D:\b\cache give "a\cache".
        for (int take = 1; take <= parts.Count; take++)
        {
            var suffix = string.Join(
                "\\",
                parts.Slice(parts.Count - take, take));
            int hits = siblings.Count(other =>
            {
                var p = Parts(other.Path);
                return p.Count >= take
                    && string.Join(
                           "\\",
                           p.Slice(p.Count - take, take))
                       .Equals(suffix, StringComparison.OrdinalIgnoreCase);
            });
            if (hits == 1) return suffix;
        }
        // When no suffix is unique, as with identical paths, the whole joined path is used.
        return string.Join("\\", parts);
    }

    private static List<string> Parts(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return new List<string>();
        return path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
