using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TidyTank;

/// <summary>
/// What the Tank grid binds to.
///
/// <para>
/// An observable collection that can take one wholesale replacement as a
/// single Reset.
/// </para>
/// </summary>
public sealed class ListEntries : ObservableCollection<ListEntry>
{
    /// <summary>
    /// Replaces the whole collection in one Reset.
    /// </summary>
    public void ReplaceAll(IReadOnlyList<ListEntry> items)
    {
        // Throws if called from inside a CollectionChanged handler while other handlers are
        // subscribed, as the base class edits do.
        CheckReentrancy();

        // Editing Items directly raises no per-item events, so listeners see only the single Reset
        // below.
        Items.Clear();
        foreach (var item in items) Items.Add(item);

        // These go after the edit, once the items are in place.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
