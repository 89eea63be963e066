using System.ComponentModel;

namespace TidyTank;

/// <summary>
/// One line of a live list: either a collapsible group header or one artifact
/// row under it.
///
/// <para>
/// Mutable by design, as opposed to replaced wholesale on each refresh:
/// property change notifications tell the grid which line to redraw.
/// </para>
///
/// When nothing changes, nothing fires <see cref="PropertyChanged"/>.
/// </summary>
public sealed class ListEntry : INotifyPropertyChanged
{
    /// <summary>
    /// The prefixes keep header and row keys apart, so a group name can never collide with a row
    /// id.
    /// </summary>
    private const string HeaderPrefix = "group:";
    private const string RowPrefix = "row:";

    private ListEntry(string key, bool isHeader, string groupId, TankRow? row, long bytes, int count, bool isOpen)
    {
        Key = key;
        IsHeader = isHeader;
        GroupId = groupId;
        Row = row;
        Bytes = bytes;
        Count = count;
        IsOpen = isOpen;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Key { get; }

    public bool IsHeader { get; }

    /// <summary>
    /// The group this line belongs to, for both headers and rows.
    /// </summary>
    public string GroupId { get; private set; }

    /// <summary>
    /// Set for rows, null for headers.
    ///
    /// Mutable rather than fixed by the key: the instance behind a key can
    /// change without the key changing.
    /// </summary>
    public TankRow? Row { get; private set; }

    public long Bytes { get; private set; }

    public int Count { get; private set; }

    public bool IsOpen { get; private set; }

    /// <summary>
    /// The size shown and budgeted for a row: the larger of its measured and
    /// its listed size.
    /// </summary>
    public static long SizeOf(TankRow row) => Math.Max(row.Realistic, row.Listed);

    /// <summary>
    /// A group header; its key ignores the case of the group name.
    /// </summary>
    internal static ListEntry ForHeader(string groupId, long bytes, int count, bool isOpen) =>
        new(HeaderPrefix + groupId.ToLowerInvariant(), isHeader: true, groupId, row: null, bytes, count, isOpen);

    /// <summary>
    /// The row id is used as is, so a row key keeps case, unlike a header key. Example: Realistic
    /// 4096 and Listed 1000 give Bytes 4096.
    /// </summary>
    internal static ListEntry ForRow(TankRow row) =>
        new(RowPrefix + row.Id, isHeader: false, row.GroupId, row, SizeOf(row), count: 0, isOpen: false);

    /// <summary>
    /// Takes the state of <paramref name="next"/> without replacing the instance.
    ///
    /// <para>
    /// Reports whether anything changed, and notifies only for the properties
    /// that did.
    /// </para>
    ///
    /// The key is not taken from <paramref name="next"/>: it already says what
    /// this entry is.
    /// </summary>
    internal bool CopyFrom(ListEntry next)
    {
        // Stays false only when every compared property already matches. Apply counts an update
        // only when this returns true.
        var changed = false;

        if (!string.Equals(GroupId, next.GroupId, StringComparison.Ordinal))
        {
            GroupId = next.GroupId;
            Changed(nameof(GroupId), ref changed);
        }

        // Compared by reference: a fresh TankRow instance with equal values still counts as a
        // change, so cells bound through Row refresh.
        if (!ReferenceEquals(Row, next.Row))
        {
            Row = next.Row;
            Changed(nameof(Row), ref changed);
        }

        if (Bytes != next.Bytes)
        {
            Bytes = next.Bytes;
            Changed(nameof(Bytes), ref changed);
        }

        if (Count != next.Count)
        {
            Count = next.Count;
            Changed(nameof(Count), ref changed);
        }

        if (IsOpen != next.IsOpen)
        {
            IsOpen = next.IsOpen;
            Changed(nameof(IsOpen), ref changed);
        }

        return changed;
    }

    /// <summary>
    /// The property is assigned before this runs, so a handler sees the new value. Properties
    /// copied later may still hold old values.
    /// </summary>
    private void Changed(string name, ref bool changed)
    {
        changed = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
