namespace TidyTank;

/// <summary>
/// Two rows can carry the same name, such as several folders named <c>target</c>. The visible
/// row label disambiguates them by appending the shortest trailing part of each row's path that
/// no other same-named row shares.
/// </summary>
public static class RowLabels
{
    public static void Disambiguate(IReadOnlyList<TankRow> rows)
    {
        // Every row is reset first, so a label left over from an earlier grouping never survives
        // when names stop colliding.
        foreach (var row in rows)
            row.SetDisplayLabel(row.Label);
        // Labels group case-insensitively, so "Target" and "target" are disambiguated together.
        foreach (var group in rows.GroupBy(row => row.Label, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Count() < 2)
                continue;
            var sameLabel = group.ToList();
            foreach (var row in sameLabel)
            {
                var suffix = UniqueSuffix(row.Path, sameLabel);
                // A row with no path keeps its plain label.
                if (suffix.Length <= 0)
                    continue;
                row.SetDisplayLabel(row.Label + " · " + suffix);
            }
        }
    }

    // The shortest path suffix — whole trailing components — that no other same-label row
    // ends with. Unique, not merely different. Compared case-insensitively.
    public static string UniqueSuffix(string path, IReadOnlyList<TankRow> siblings)
    {
        var mine = Parts(path);
        if (mine.Count == 0)
            return "";
        // Suffixes grow one component at a time; for ...\a\target and ...\b\target, "target"
        // matches twice, so "a\target" and "b\target" are returned.
        for (var count = 1; count <= mine.Count; count++)
        {
            // Components are rejoined with a backslash whatever separator the path used, so
            // display is uniform.
            var suffix = string.Join("\\", mine.Slice(mine.Count - count, count));
            var matches = 0;
            foreach (var other in siblings)
            {
                var otherParts = Parts(other.Path);
                if (otherParts.Count < count)
                    continue;
                if (string.Join("\\", otherParts.Slice(otherParts.Count - count, count))
                    .Equals(suffix, StringComparison.OrdinalIgnoreCase))
                    matches++;
            }
            // The row itself is among the siblings, so exactly one match means only this row ends
            // that way.
            if (matches == 1)
                return suffix;
        }
        return string.Join("\\", mine); // identical paths: every part shown
    }

    private static List<string> Parts(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return [];
        return path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
