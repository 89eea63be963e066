/*
 * Turns flat rows into header and row entries for a grouped list. Flatten filters each row through
 * Passes and groups rows by GroupId, ignoring case. It sums each group's bytes with
 * ListEntry.SizeOf and then sorts the groups. A group's rows are listed only when it is open: the
 * user opened it in OpenGroups, or a query or a scope other than "all" is active. Scope and Query
 * are read afresh on each call.
 */
using System.Linq;

namespace TidyTank;

public sealed class TankListModel
{
    public string Scope { get; set; } = "all";
    public string Query { get; set; } = "";
    /// Groups the user opened.
    public HashSet<string> OpenGroups { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// Group order: size desc, id asc. Rows: size desc, label/id. Auto-open when filtering/scoping below all.
    public IReadOnlyList<ListEntry> Flatten(IReadOnlyList<TankRow> rows)
    {
        string scope = string.IsNullOrWhiteSpace(Scope) ? "all" : Scope;
        string query = Query ?? "";
        // For example, scope "all" with query "size:>1G" sets deep, so every matching group opens.
        bool deep = !string.IsNullOrWhiteSpace(query) || !string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase);
        var groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<Group>();
        int matching = 0;
        foreach (var row in rows)
        {
            if (!Passes(row, scope, query)) continue;
            if (!groups.TryGetValue(row.GroupId, out var g))
            {
                g = new Group(row.GroupId);
                groups.Add(row.GroupId, g);
                ordered.Add(g);
            }
            g.Rows.Add(row);
            g.Bytes += ListEntry.SizeOf(row);
            matching++;
        }
        ordered.Sort((a, b) =>
        {
            int cmp = b.Bytes.CompareTo(a.Bytes);
            return cmp != 0 ? cmp : string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);
        });

        // The capacity is an upper bound: one header per group plus every matching row.
        var entries = new List<ListEntry>(ordered.Count + matching);
        foreach (var g in ordered)
        {
            bool open = deep || OpenGroups.Contains(g.Id);
            entries.Add(ListEntry.ForHeader(g.Id, g.Bytes, g.Rows.Count, open));
            if (!open) continue;
            // Rows are sorted only for open groups, since closed groups list none.
            g.Rows.Sort(CompareRows);
            foreach (var row in g.Rows) entries.Add(ListEntry.ForRow(row));
        }
        return entries;
    }

    /// <summary>Scope and query composition.</summary>
    public static bool Passes(TankRow row, string scope, string query)
    {
        // The "biggest" scope keeps rows with a counted file count of at most 1, and "ticked"
        // keeps ticked rows. The "all" scope drops the "vms" group, and any other scope is taken
        // as a group id. Every surviving row must still match the query.
        if (string.Equals(scope, "biggest", StringComparison.OrdinalIgnoreCase))
        {
            if (!row.FilesCounted || row.Files > 1) return false;
        }
        else if (string.Equals(scope, "ticked", StringComparison.OrdinalIgnoreCase))
        {
            if (!row.Ticked) return false;
        }
        else if (string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase))
        {
            if (row.GroupId == "vms") return false;
        }
        else if (!string.Equals(row.GroupId, scope, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return QueryGrammar.Matches(row, query);
    }

    private static int CompareRows(TankRow a, TankRow b)
    {
        // Rows sort by size descending, then by label ignoring case, with the id compared
        // ordinally as the last tiebreak.
        int bySize = ListEntry.SizeOf(b).CompareTo(ListEntry.SizeOf(a));
        if (bySize != 0) return bySize;
        int byLabel = string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        return byLabel != 0 ? byLabel : string.CompareOrdinal(a.Id, b.Id);
    }

    private sealed class Group(string id)
    {
        public string Id { get; } = id;
        public List<TankRow> Rows { get; } = [];
        public long Bytes { get; set; }
    }
}
