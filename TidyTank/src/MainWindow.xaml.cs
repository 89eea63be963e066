using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT;
using WinRT.Interop;

namespace TidyTank;

public sealed partial class MainWindow : Window
{
    #region Paint

    /// <summary>The window's own paper and the key hints, which change with the theme.</summary>
    private void PaintTheme(bool dark)
    {
        // In capture mode the backdrop stays off with the rest of it so the snapshot is the
        // same every run.
        Root.Background = new SolidColorBrush(
            (_mica && !_options.AllowsCapture) ? Colors.Transparent : TidePalette.Window(dark));
        // The banner only states what the buttons above are: nothing here deletes anything.
        DryRunBanner.Visibility = (_options.DryRun || _options.Mock)
            ? Visibility.Visible : Visibility.Collapsed;
        // Only Border children are keycaps, and a keycap's text is recoloured only when its child
        // is a TextBlock.
        foreach (var keycap in KeyHints.Children.OfType<Border>())
        {
            keycap.Background = new SolidColorBrush(TidePalette.Keycap(dark));
            if (keycap.Child is TextBlock t) { t.Foreground = new SolidColorBrush(TidePalette.Ink2(dark)); }
        }
    }

    /// <summary>The command row's tick total and the bottom statement, from the session.</summary>
    private void PaintTotals(bool dark)
    {
        IReadOnlyList<TankRow> rows = Session.All;
        // Invariant N0 gives "1,234 things" in any locale; exactly one reads "1 thing".
        string count = rows.Count == 1 ? "1 thing" : rows.Count.ToString("N0", CultureInfo.InvariantCulture) + " things";
        string emptied = Session.Outcome switch
        {
            ScanOutcome.Cancelled => " · scan cancelled, the list is partial",
            ScanOutcome.Failed => " · " + EmptyState.OneSentence(Session.ErrorText),
            _ => "",
        };
        // Inside a folder the location replaces the volume line altogether.
        DiskLine.Text = _location ?? $"{Session.VolumeName} · {count}{emptied}";
        // A negative tick total shows as 0.
        string tick = FinderSize.Format(Math.Max(0, Session.TickedBytes));
        HeroBackText.Text = tick;
        HeroFreeNowText.Text = Session.FreshNowText;
        HeroAfterText.Text = Session.AfterText;
        CleanLabel.Text = $"Clean the tank  {tick}";
        // Only the look changes: the button stays clickable with nothing to confirm.
        CleanButton.Opacity = (Session.ConfirmCount == 0) ? 0.45 : 1.0;
        TickedTotal.Text = Session.TickedCount.ToString("N0", CultureInfo.InvariantCulture) + " ticked";
        int toBin = rows.Count(r => r.Ticked && CleanConfirmation.GoesToBin(r));
        InTankTitle.Text = toBin <= 0
            ? "· In tank " + FinderSize.Format(rows.Sum(r => Math.Max(r.Listed, r.Realistic)))
            : $"· {toBin} to Recycle Bin · In tank {FinderSize.Format(rows.Sum(r => Math.Max(r.Listed, r.Realistic)))}";
        BuildScopePills(dark);
    }

    /// <summary>Scan in progress — or starting: the big first card instead of an empty list.</summary>
    private void PaintScan()
    {
        // The big card shows only while nothing is listed yet; once a row arrives the list takes
        // over. With a snapshot directory it shows only when _shotScan forces it.
        bool progress = _shotScan || (Session.Scanning && Session.All.Count == 0 && _options.SnapshotDir == null);
        ScanCard.Visibility = progress ? Visibility.Visible : Visibility.Collapsed;
        ListCard.Visibility = progress ? Visibility.Collapsed : Visibility.Visible;
        CancelScanButton.Visibility = (Session.Scanning && !_shotScan) ? Visibility.Visible : Visibility.Collapsed;
        RescanButton.Content = Session.HasScanned ? "Scan again" : "Start scan";
        if (Session.Scanning && _options.SnapshotDir == null)
        {
            FillScan(Session.Status,
                indeterminate: _progress.Indeterminate,
                percent: _progress.PercentText,
                eta: _progress.EtaText,
                path: string.IsNullOrWhiteSpace(_progress.Place) ? Session.Status : _progress.Place,
                places: "");
        }
    }

    /// <summary>The block map. Painted apart from the list: the list re-paints on every keystroke, which the map doesn't need to do.</summary>
    private void PaintMap(bool dark)
    {
        _mapDeferred = false;
        _lastMapPaint = DateTime.UtcNow;
        MapToggleButton.Content = _mapExpanded ? "Fold map" : "Largest files map";
        IReadOnlyList<TankRow> all = Session.All;
        ObservableCollection<TankRow> sessionRows = Session.Rows;
        // Outside a folder the map uses the session's filtered rows, falling back to all rows when
        // that view is empty; inside a folder it shows the folder's own map rows, where its files are.
        IReadOnlyList<TankRow> rows = _location == null
            ? ((sessionRows.Count > 0) ? sessionRows.ToList() : all)
            : _folderMapRows;
        // Found counts every row, not only the filtered ones, each at the larger of its two sizes:
        // Listed 10 MB and Realistic 4 MB count as 10 MB.
        long found = all.Sum(r => Math.Max(r.Listed, r.Realistic));
        _tank.Show(new TankPicture
        {
            Dark = dark,
            IsExpanded = _mapExpanded,
            Scanning = _shotScan || Session.Scanning,
            ScanPercent = _shotScan ? 62.0 : _progress.Percent ?? 0,
            ScanPlace = _shotScan ? "C:\\Users\\Tidy\\AppData\\Local\\npm-cache" : _progress.Place,
            Free = Session.FreeBytes ?? 0,
            Total = Session.TotalBytes ?? 0,
            Ticked = Session.TickedBytes,
            Found = found,
            SelectedRowId = _rowId,
            Rows = rows,
            ContextMenuBuilder = BuildRowContextMenu,
        });
    }

    // — selection —

    /// <summary>Make this scanned file the one the detail pane talks about.</summary>
    ///
    /// <remarks>
    /// Inside a clicked folder this works on that folder's own slice rather than on the session,
    /// because by then it is the only place the file is.
    /// </remarks>
    private void SelectRow(string? id, bool reveal)
    {
        if (id is null) { return; }
        _watchdog.Phase = "select";
        // Selection is the inspector — and, in a clicked folder, the map's coloured outline.
        if (_location is not null)
        {
            // In a folder the row must come from the folder's map or page rows; an unknown id
            // changes nothing, not even _rowId.
            TankRow? folderRow = _folderMapRows.Concat(_folderPageRows).FirstOrDefault(r => r.Id == id);
            if (folderRow == null) { return; }
            _folderSelected = folderRow;
            _rowId = id;
            _tank.SetSelected(id);
            ApplyListSelection();
            FillInspector(IsDark);
            return;
        }
        bool ownChanged = !string.Equals(_rowId, id, StringComparison.Ordinal);
        _rowId = id;
        // Session.Select runs only when the session's selection differs, so picking the same row
        // again raises nothing there.
        if (!string.Equals(Session.Selected?.Id, id, StringComparison.Ordinal)) { Session.Select(id); }
        bool openChanged = false;
        if (reveal)
        {
            TankRow? r = Session.All.FirstOrDefault(x => x.Id == id);
            if (r is not null) { openChanged = _listModel.OpenGroups.Add(r.GroupId); }
        }
        // The group is opened and the list repainted before FindRowEntry below, because a row in a
        // closed group has no entry to scroll to. HashSet.Add is true only when the group was
        // closed.
        if (openChanged) { SaveOpenGroups(); Paint(PaintParts.List, false); }
        _tank.SetSelected(id);
        ApplyListSelection();
        if (reveal)
        {
            ListEntry? entry = FindRowEntry(id);
            if (entry is not null) { ListRows.ScrollIntoView(entry); }
        }
        // The inspector repaints only when the selected id or the open groups changed.
        if (ownChanged || openChanged) { Paint(PaintParts.Inspector, false); }
    }

    private ListEntry? FindRowEntry(string id)
    {
        // _rowId is null when nothing is selected; that finds no entry, and SyncListSelection then
        // clears the ListView selection.
        if (id is null) { return null; }
        foreach (ListEntry e in _entries) { if (!e.IsHeader && string.Equals(e.Row?.Id, id, StringComparison.Ordinal)) { return e; } }
        return null;
    }

    /// <summary>The ListView reports back: treat the selected entry as a row selection.</summary>
    private void OnListSelectionChanged()
    {
        // Two paths write SelectedItem — the chip click (SyncListSelection) and the
        // user's click on a row (ListView → here → SelectRow → SyncListSelection).
        // A re-entrant notification would double the work but not break correctness;
        // the flag keeps the stack flat and the timing predictable.
        if (_syncingSelection) { return; }
        // While painting, SelectionChanged comes from the paint itself, not from the user.
        if (_painting) { return; }
        if (ListRows.SelectedItem is not ListEntry e) { return; }
        // A header can't hold the selection, so it goes back to the chip for _rowId, or is
        // cleared.
        if (e.IsHeader) { SyncListSelection(); return; }  // headers aren't selectable
        TankRow? row = e.Row;
        if (row is not null) { SelectRow(row.Id, reveal: false); }
    }

    /// <summary>Put SelectedItem back on the chip whose id is in <c>_rowId</c>, or clear it.</summary>
    private void SyncListSelection()
    {
        ListEntry? chip = FindRowEntry(_rowId);
        // This exact chip is already selected: setting it again would re-raise SelectionChanged for nothing.
        if (ListRows.SelectedItem == chip) { return; }
        _syncingSelection = true;
        try { ListRows.SelectedItem = chip; } finally { _syncingSelection = false; }
    }

    /// <summary>Push the current selection onto the rows that are realised right now.</summary>
    private void ApplyListSelection()
    {
        bool dark = IsDark;
        foreach (ContentControl container in _realized.Keys)
        {
            if (container.ContentTemplateRoot is not Border themeRoot
                || themeRoot.Child is not Border row || row.Tag is not RowParts parts) { continue; }
            // Containers without a Border inside a Border carrying a RowParts tag are left as they
            // are.
            StyleRowSelection(row, parts, string.Equals(parts.Id, _rowId, StringComparison.Ordinal), dark, _keyRing);
        }
        SyncListSelection();
    }

    // — list paint —

    /// <summary>The list itself, painted apart from the rest: the map repaints only on the selection, not on every keystroke.</summary>
    private void PaintList(bool dark)
    {
        // In a clicked folder the page comes from that folder's own slice; the session's head is
        // never turned to the folder's text.
        TankListModel model = _location == null ? _listModel : _folderModel;
        // A folder page always uses scope "all" and the search box text, leaving the session's
        // scope and query untouched.
        model.Scope = _location == null ? Session.Scope : "all";
        model.Query = _location == null ? Session.Query : SearchBox.Text;
        IReadOnlyList<TankRow> source = _location == null
            ? Session.All.ToList()
            : _folderPageRows;
        IReadOnlyList<ListEntry> entries = model.Flatten(source);
        // The group each row belongs to, and which rows close their group. Rebuilt
        // here, not per frame.
        var byGroup = new Dictionary<string, List<TankRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (TankRow row in source)
        {
            // Same filter as the list, so a header's tick counts cover only the rows shown under
            // it.
            if (!TankListModel.Passes(row, model.Scope, model.Query)) { continue; }
            if (!byGroup.TryGetValue(row.GroupId, out List<TankRow>? g)) { byGroup[row.GroupId] = g = new List<TankRow>(); }
            g.Add(row);
        }
        // Biggest first inside a group.
        foreach (List<TankRow> g in byGroup.Values) { g.Sort((a, b) => ListEntry.SizeOf(b).CompareTo(ListEntry.SizeOf(a))); }
        // Stored before the diff and RefreshRealized below, because LookOf reads the header tick
        // counts from it.
        _groupRows = byGroup;
        // A shown row that is the last of its group in this view closes it. "Last" is
        // about this view, not the row.
        var lastInGroup = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].IsHeader || entries[i].Row is not TankRow row) { continue; }
            // A row closes its group when the next entry is a header or there is none. Example:
            // [header a, r1, r2, header b, r3] closes r2 and r3.
            if (i + 1 == entries.Count || entries[i + 1].IsHeader) { lastInGroup.Add(row.Id); }
        }
        // Stored before the containers are refilled, because FillContainer and LookOf read it.
        _lastInGroup = lastInGroup;
        // Push the new model into the collection as a diff. The ListView
        // keeps the selection by reference; unchanged entries don't churn.
        _syncingSelection = true;
        DiffResult applyResult;
        try { applyResult = ListDiff.Apply(_entries, entries); }
        finally { _syncingSelection = false; }
        if (DebugLog.On) { DebugLog.Write("list", $"{entries.Count} entries: {applyResult}"); }
        if (_entries.Count == 0)
        {
            // A folder scan still running says so rather than showing the empty state.
            ListEmpty.Child = _location != null
                ? new TextBlock { Text = _locationScan != null ? "Scanning…" : "No matching files" }
                : BuildEmptyCard(dark);
            ListEmpty.VerticalAlignment = VerticalAlignment.Stretch;
            ListEmpty.Visibility = Visibility.Visible;
        }
        else if (ListEmpty.Visibility == Visibility.Visible)
        {
            // The card is dropped once rows come back, so it isn't kept alive while hidden.
            ListEmpty.Visibility = Visibility.Collapsed;
            ListEmpty.Child = null;
        }
        // Repaint the containers that already have an element.
        // ContainerContentChanging only fires once per realization; without
        // this the list keeps the old story.
        RefreshRealized(dark);
        SyncListSelection();
        // Only the whole-disk view places the disk section.
        if (_location == null) { PlaceDiskSection(dark); }
        // A folder page has no footer below the list.
        else { ListRows.Footer = null; }
    }

    /// <summary>The ListView recycles its rows: a cached element arrives without being asked, so the template's default state has to be supplied every time.</summary>
    private void OnContainerContentChanging(ContainerContentChangingEventArgs args)
    {
        ContentControl container = args.ItemContainer;
        if (args.InRecycleQueue)
        {
            // A container going back to the recycle queue is forgotten until it is realised again.
            _realized.Remove(container);
            // A recycled container leaves both maps, so its next realisation starts with no stored
            // story.
            _realizedLook.Remove(container);
            return;
        }
        if (args.Item is not ListEntry entry) { return; }
        _realized[container] = entry;
        // A container realised for a new entry loses its stored story, so the next fill always
        // builds instead of trusting an element made for whatever it showed before.
        _realizedLook.Remove(container);
        FillContainer(container, entry, IsDark);
        args.Handled = true;
    }

    /// <summary>Repaint the containers that are realised right now, keeping their elements.</summary>
    private void RefreshRealized(bool dark)
    {
        List<ContentControl>? stale = null;
        // The loop writes back into _realized, so it walks a copy of the keys.
        foreach (ContentControl container in _realized.Keys.ToList())
        {
            // A container that no longer maps to a ListEntry is dropped from both maps after the
            // loop instead of being repainted.
            if (ListRows.ItemFromContainer(container) is not ListEntry entry)
            {
                (stale ??= new List<ContentControl>()).Add(container);
                continue;
            }
            _realized[container] = entry;
            FillContainer(container, entry, dark);
        }
        if (stale != null) { foreach (ContentControl c in stale) { _realized.Remove(c); _realizedLook.Remove(c); } }
    }

    /// <summary>Paint one recycled container, reusing its cached element when the same story is behind it. A container caches its own element by that story.</summary>
    private void FillContainer(ContentControl container, ListEntry entry, bool dark)
    {
        // A container whose template root isn't a Border is logged and left unfilled.
        if (container.ContentTemplateRoot is not Border themeRoot) { DebugLog.Write("list", "container has no Border root, skipped"); return; }
        string story = LookOf(entry, dark);
        // The cached element is trusted only while the container still has a child; a cleared
        // container is rebuilt even when its story matches.
        if (themeRoot.Child is not null && _realizedLook.TryGetValue(container, out string? looked) && looked == story) { return; }
        _realizedLook[container] = story;
        if (entry.IsHeader) { themeRoot.Child = BuildGroupHeader(entry, dark); return; }
        TankRow? row = entry.Row;
        if (row is not null)
        {
            Border built = BuildItemListRow(row, _lastInGroup.Contains(row.Id), dark);
            // The selection style goes on before the row is attached, so the row arrives already
            // styled.
            if (built.Tag is RowParts parts) { StyleRowSelection(built, parts, string.Equals(row.Id, _rowId, StringComparison.Ordinal), dark, _keyRing); }
            themeRoot.Child = built;
        }
    }

    /// <summary>Everything a container's element can differ by; the cache bypass compares this.</summary>
    private string LookOf(ListEntry entry, bool dark)
    {
        if (entry.IsHeader)
        {
            // A header whose group has no passing rows reads 0 of 0 ticked.
            List<TankRow> g = _groupRows.TryGetValue(entry.GroupId, out List<TankRow>? v) ? v : new List<TankRow>();
            int total = g.Count(r => r.CanToggle), ticked = g.Count(r => r.CanToggle && r.Ticked);
            return $"h|{entry.GroupId}|{entry.Bytes}|{entry.Count}|{entry.IsOpen}|{total}|{ticked}|{dark}";
        }
        TankRow? row = entry.Row;
        if (row is null) { return "empty"; }
        // The identity hash makes a new TankRow instance with the same fields count as a different
        // story, so its container gets a freshly built element instead of the one made for the old
        // object.
        return $"r|{row.Id}|{row.DisplayLabel}|{ListEntry.SizeOf(row)}|{row.Ticked}|{row.CanToggle}|{(int)row.Tier}|{row.BlockedReason}|{_lastInGroup.Contains(row.Id)}|{dark}|{RuntimeHelpers.GetHashCode(row)}";
    }

    // — cards —

    /// <summary>The empty list: what it says depends on how the scan ended.</summary>
    private Border BuildEmptyCard(bool dark)
    {
        // A folder whose scan completed gets its own copy; every other case comes from EmptyState.
        EmptyCopy copy = _location != null && Session.Outcome == ScanOutcome.Finished
            ? new EmptyCopy($"No cleanup matches in this location", $"Open the location filter to browse its files or choose another folder.", null)
            : EmptyState.For(Session.Outcome, Session.Query, Session.Scope, Session.ErrorText);
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(TankView.TidyFishControl(42, 21));
        stack.Children.Add(new TextBlock { Text = copy.Title,
            FontFamily = UiSemiBoldFont, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(TidePalette.Ink(dark)),
            HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, MaxWidth = 560 });
        stack.Children.Add(new TextBlock { Text = copy.Detail, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560, TextAlignment = TextAlignment.Center, IsTextSelectionEnabled = true,
            FontFamily = UiFont, FontSize = 13, FontWeight = FontWeights.Normal,
            Foreground = new SolidColorBrush(TidePalette.Ink2(dark)), HorizontalAlignment = HorizontalAlignment.Center });
        // Help text wins over the rejected-flag note; with neither, no note is added.
        var note = _options.Help
            ? LaunchOptions.HelpText
            : _options.RejectedLiveFlag ? "Deletes are disabled in this build. --yes was ignored."
            : null;
        if (note is not null)
        {
            stack.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 560, IsTextSelectionEnabled = true,
                FontFamily = FigureFont, FontSize = 12, FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(TidePalette.Ink2(dark)),
                HorizontalAlignment = HorizontalAlignment.Center });
        }
        if (copy.Action is not null)
        {
            var go = new Button { Content = copy.Action, Style = (Style)Root.Resources["OrangeButton"],
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            ToolTipService.SetToolTip(go, "Scanning only reads. Nothing is deleted.");
            go.Click += (_, _) => { _ = RunScanAsync(); };
            stack.Children.Add(go);
        }
        return new Border { Padding = new Thickness(28), Margin = new Thickness(0, 12, 0, 0),
            CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(TidePalette.Surface(dark)),
            BorderBrush = new SolidColorBrush(TidePalette.Line(dark)), BorderThickness = new Thickness(1),
            Child = stack };
    }

    #endregion
}
