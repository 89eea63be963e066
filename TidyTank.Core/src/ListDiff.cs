namespace TidyTank;

/// <summary>
/// Makes a live list equal to a newer list, by identity.
///
/// <para>
/// Items here are identified by their key. A row survives a refresh only if
/// the new list still names it, so an item being added or removed changes one
/// line instead of shifting everything below it.
/// </para>
///
/// A change no bigger than <see cref="MaxOps"/> is applied one op at a time and
/// ends with <see cref="DiffResult.Replaced"/> false; a bigger one replaces the
/// whole list in one reset.
/// </summary>
public static class ListDiff
{
    /// <summary>
    /// Largest change that is applied one op at a time.
    /// </summary>
    public const int MaxOps = 200;

    /// <summary>
    /// Makes <paramref name="target"/> order like <paramref name="next"/>,
    /// keeping the items already there and inserting genuinely new ones.
    /// </summary>
    public static DiffResult Apply(
        ListEntries target,
        IReadOnlyList<ListEntry> next)
    {
        // Keys compare ordinally, so row keys that differ only in case count as different items.
        var positions = new Dictionary<string, int>(next.Count, StringComparer.Ordinal);
        for (var i = 0; i < next.Count; i++)
        {
            // A list must not hold one identity twice; if it does, the whole
            // list is replaced instead.
            if (!positions.TryAdd(next[i].Key, i)) return Replace(target, next, 0, 0, 0);
        }

        // matched[i] is the live entry that will show next[i]. A null slot means next[i] is new
        // and gets inserted at the end.
        var matched = new ListEntry?[next.Count];
        var removals = new List<int>();
        // Holds the positions in next of the kept items, in their current order. The longest
        // increasing run of this list can stay where it is.
        var survivors = new List<int>(Math.Min(target.Count, next.Count));
        for (var i = 0; i < target.Count; i++)
        {
            if (!positions.TryGetValue(target[i].Key, out var match))
            {
                removals.Add(i);
                continue;
            }

            // Two current items with the same identity: replace the list.
            if (matched[match] is not null) return Replace(target, next, 0, 0, 0);

            matched[match] = target[i];
            survivors.Add(match);
        }

        // Example: survivors [2, 0, 1] have the run [0, 1] in order, so only the item bound for
        // position 2 moves, and movedOps is 1.
        var inPlace = InOrder(survivors, next.Count);
        var movedOps = survivors.Count - inPlace.Count(stayed => stayed);
        var inserts = next.Count - survivors.Count;
        var removes = removals.Count;

        // movedOps is an upper bound on real moves, so this test can choose a reset slightly
        // early, never late.
        if (movedOps + inserts + removes > MaxOps)
            return Replace(target, next, movedOps, inserts, removes);

        var updated = 0;
        foreach (var index in survivors)
        {
            // Runs before any reordering. CopyFrom raises change events only for properties whose
            // values differ.
            if (matched[index]!.CopyFrom(next[index])) updated++;
        }

        // Removals first, descending, so no index below them moves while they go.
        for (var i = removals.Count - 1; i >= 0; i--) target.RemoveAt(removals[i]);

        // Then walk the desired order, moving only the survivors that are not
        // on the run already in order. Each goes to just after the survivor
        // settled before it, or to the front when there is none.
        var moved = 0;
        ListEntry? anchor = null;
        for (var i = 0; i < next.Count; i++)
        {
            var current = matched[i];
            if (current is null) continue;

            if (!inPlace[i])
            {
                var from = target.IndexOf(current);
                // The anchor has already been settled, so the mover goes right after it and the
                // next order builds up from the front.
                var to = anchor is null ? 0 : target.IndexOf(anchor) + 1;
                // Moving the item out of its place shifts the target down by one.
                if (from < to) to--;
                // An item that is out of the run but already sits at its place is not moved and
                // not counted.
                if (from != to)
                {
                    target.Move(from, to);
                    moved++;
                }
            }

            anchor = current;
        }

        // Ascending order matters. Survivors already have next's relative order, so each new
        // item's index is valid and it lands in its final place.
        for (var i = 0; i < next.Count; i++)
        {
            if (matched[i] is null) target.Insert(i, next[i]);
        }

        return new DiffResult(updated, moved, inserts, removes, Replaced: false);
    }

    /// <summary>
    /// One replacement for a change too big to apply one op at a time.
    /// </summary>
    private static DiffResult Replace(
        ListEntries target, IReadOnlyList<ListEntry> next, int moves, int inserts, int removes)
    {
        target.ReplaceAll(next);
        // A Reset redraws every line, so no update is counted. After a duplicate key the counts
        // are zero.
        return new DiffResult(Updated: 0, moves, inserts, removes, Replaced: true);
    }

    /// <summary>
    /// Marks which of the survivors lie on the longest run that is already in
    /// order; only the others need moving.
    /// </summary>
    private static bool[] InOrder(List<int> order, int size)
    {
        // tails[k] is the position in order of the smallest tail of any increasing run of
        // length k+1. before links each element to the one ahead of it in its run.
        var tails = new int[order.Count];
        var before = new int[order.Count];
        var length = 0;
        for (var i = 0; i < order.Count; i++)
        {
            int low = 0, high = length;
            while (low < high)
            {
                var mid = (low + high) / 2;
                // Strict less-than keeps the run strictly increasing. This is sound because the
                // survivor positions are distinct.
                if (order[tails[mid]] < order[i]) low = mid + 1;
                else high = mid;
            }
            before[i] = low > 0 ? tails[low - 1] : -1;
            tails[low] = i;
            if (low == length) length++;
        }

        // Indexed by position in next. New items stay false, and Apply skips them.
        var inPlace = new bool[size];
        var member = length > 0 ? tails[length - 1] : -1;
        // Walks back from the tail of the longest run, marking each of its members.
        while (member >= 0)
        {
            inPlace[order[member]] = true;
            member = before[member];
        }
        return inPlace;
    }
}
