/*
 * Builds the main window's visible pieces from session and location state and turns keys into
 * commands. FillInspector, BuildScopePills, BuildGroupHeader and BuildItemListRow read that state
 * and make or restyle controls; their taps and clicks call back into the session or the open-group
 * sets and then Paint again. Each part switches on _location: with none open it shows and edits
 * the whole-disk session, with one open it uses the folder model and the selected folder row, and
 * ticking, cleaning, scope keys and the row menu are left out. Root_PreviewKeyDown resolves a key
 * to one command, and while a sheet shows only Escape gets through.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;

namespace TidyTank;

/// <summary>The window's paint parts: the inspector, the scope pills, the list's rows and headers, and the keys.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// A new brush on each call; callers pass the colour already chosen for the light or dark
    /// theme.
    /// </summary>
    static SolidColorBrush Brush(Windows.UI.Color color) => new(color);

    /// <summary>The pane that tells what the selected row is: the folder row inside a location, else the session's.</summary>
    private void FillInspector(bool dark)
    {
        // Inside a location with no folder row selected this stays null, and each line below falls
        // back to an empty text or "Select a file".
        TankRow? folder = _location is null ? null : _folderSelected;
        InspectorLabel.Text = _location is null ? Session.SelectedLabel : folder?.DisplayLabel ?? "Select a file";
        InspectorBadge.Text = _location is null ? Session.SelectedBadge : folder is null ? "" : Tooltips.Badge(folder);
        InspectorWhat.Text = _location is null ? Session.SelectedWhat
            : folder is null ? "" : $"{folder.ListedText} · {folder.FilesText} · {folder.IdleText}";
        InspectorHappens.Text = _location is null ? Session.SelectedHappens : folder?.WhatHappens ?? "";
        InspectorHowBack.Text = _location is null ? Session.SelectedHowBack : folder?.HowBack ?? "";
        InspectorPath.Text = _location is null ? Session.SelectedPath : folder?.Path ?? "";
        // Reveal shows only when there is a non-blank path to hand to Explorer.
        bool canReveal = _location is null ? Session.CanReveal : !string.IsNullOrWhiteSpace(folder?.Path);
        RevealButton.Visibility = canReveal ? Visibility.Visible : Visibility.Collapsed;
        InspectorLabel.Foreground = Brush(TidePalette.Ink(dark));
        foreach (var text in new[] { InspectorBadge, InspectorWhat, InspectorHappens, InspectorHowBack, InspectorPath })
            text.Foreground = Brush(TidePalette.Ink2(dark));
    }

    private void Reveal_Click(object sender, RoutedEventArgs e) => Reveal(InspectorPath.Text);

    /// <summary>Shows a path selected in Explorer; a path unsafe to hand over opens nothing.</summary>
    private static void Reveal(string path)
    {
        if (DiskSearch.RevealArguments(path) is { } arguments)
            System.Diagnostics.Process.Start("explorer.exe", arguments);
    }

    /// <summary>A pill per group of the bar, plus everything, the biggest files and what is ticked.</summary>
    private void BuildScopePills(bool dark)
    {
        // The pills are built once, on the first call; later calls only set which one is checked
        // and recolour them.
        if (ScopePills.Children.Count == 0)
        {
            // Each label starts with its key, "0" for everything, followed by the name.
            var pills = new List<(string Id, string Label)> { (FilterGroups.All, "0 Everything") };
            pills.AddRange(FilterGroups.Bar.Select(group => (group.Id, $"{group.Key} {group.Label}")));
            pills.Add((FilterGroups.Biggest, "Biggest files"));
            pills.Add((FilterGroups.TickedView, "Ticked"));
            foreach (var (id, label) in pills)
            {
                var pill = new ToggleButton { Content = label, Tag = id };
                // The click only changes the session's scope; a ToggleButton flips its own check
                // on click, so the loop below sets every pill's state again from Session.Scope on
                // the next call.
                pill.Click += (_, _) => Session.SetScope(id);
                ScopePills.Children.Add(pill);
            }
        }
        foreach (var pill in ScopePills.Children.OfType<ToggleButton>())
        {
            // Compared without case, so exactly the pill whose tag matches the scope is checked
            // and all others are not.
            pill.IsChecked = string.Equals((string)pill.Tag, Session.Scope, StringComparison.OrdinalIgnoreCase);
            pill.Foreground = Brush(TidePalette.Ink(dark));
        }
    }

    /// <summary>A group's header: open or closed, its name, how many of its rows are ticked and its size.</summary>
    private UIElement BuildGroupHeader(ListEntry entry, bool dark)
    {
        // A group with no rows here counts zero toggleable rows, and the "ticked" part of the
        // header is left out.
        var rows = _groupRows.TryGetValue(entry.GroupId, out var group) ? group : new List<TankRow>();
        // Only rows that can be toggled count: a group of 5 rows with 3 toggleable and 1 ticked
        // reads "1 of 3 ticked".
        int total = rows.Count(r => r.CanToggle), ticked = rows.Count(r => r.CanToggle && r.Ticked);
        var header = new Grid { Padding = new Thickness(4, 10, 8, 4), Background = Brush(Colors.Transparent), ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var count = entry.Count == 1 ? "1 item" : $"{entry.Count:N0} items";
        var name = new TextBlock
        {
            Text = $"{FilterGroups.Label(entry.GroupId)}  ·  {count}" + (total > 0 ? $"  ·  {ticked} of {total} ticked" : ""),
            FontFamily = UiSemiBoldFont, FontWeight = FontWeights.SemiBold, Foreground = Brush(TidePalette.Ink(dark)),
        };
        var size = new TextBlock { Text = FinderSize.Format(entry.Bytes), FontFamily = FigureSemiBoldFont, Foreground = Brush(TidePalette.Ink(dark)) };
        Grid.SetColumn(name, 1);
        Grid.SetColumn(size, 2);
        header.Children.Add(new TextBlock { Text = entry.IsOpen ? "▾" : "▸", Foreground = Brush(TidePalette.Ink2(dark)) });
        header.Children.Add(name);
        header.Children.Add(size);
        // Remove returns false for a closed group, and then Add opens it, so each tap flips the
        // group. Only the whole-disk list's open groups are saved.
        header.Tapped += (_, e) =>
        {
            var model = _location is null ? _listModel : _folderModel;
            if (!model.OpenGroups.Remove(entry.GroupId)) model.OpenGroups.Add(entry.GroupId);
            if (_location is null) SaveOpenGroups();
            Paint(PaintParts.List, false);
            e.Handled = true;
        };
        return header;
    }

    /// <summary>One row: the tree branch, the tick, the name, the size and the badge. Clicking the tick toggles it.</summary>
    private Border BuildItemListRow(TankRow row, bool lastInGroup, bool dark)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        // Five columns: the branch, the tick, the name, the size and a badge 96 pixels wide.
        foreach (var width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(96) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        // The last row of a group ends the branch with └; every other row continues it with ├.
        var branch = new TextBlock { Text = lastInGroup ? "└" : "├", Foreground = Brush(TidePalette.Ink2(dark)) };
        var tick = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
            BorderBrush = Brush(row.CanToggle ? TidePalette.Ink2(dark) : TidePalette.Line(dark)),
            Background = Brush(row.Ticked ? TidePalette.Accent(dark) : Colors.Transparent),
            Child = new TextBlock { Text = row.TickGlyph, FontSize = 11, Foreground = Brush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center },
        };
        ToolTipService.SetToolTip(tick, Tooltips.Tick(row));
        // The tap is marked handled even when nothing toggles, which happens for a row that cannot
        // be toggled and for any row inside a location.
        tick.Tapped += (_, e) =>
        {
            e.Handled = true;
            if (row.CanToggle && _location is null) Toggle(row.Id);
        };
        var name = new TextBlock { Text = row.DisplayLabel, FontFamily = UiFont, Foreground = Brush(TidePalette.Ink(dark)), TextTrimming = TextTrimming.CharacterEllipsis };
        // Both names share one column and StyleRowSelection shows just one of them, so the
        // selected row turns semi-bold without rebuilding.
        var selectedName = new TextBlock
        {
            Text = row.DisplayLabel, FontFamily = UiSemiBoldFont, FontWeight = FontWeights.SemiBold,
            Foreground = Brush(TidePalette.Ink(dark)), TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed,
        };
        var size = new TextBlock { Text = FinderSize.Format(ListEntry.SizeOf(row)), FontFamily = FigureFont, Foreground = Brush(TidePalette.Ink(dark)) };
        var badge = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 1, 8, 1), Background = Brush(TidePalette.Tier(row.Tier, dark)),
            Child = new TextBlock { Text = string.IsNullOrWhiteSpace(row.BlockedReason) ? row.Badge : "Blocked", FontSize = 11, Foreground = Brush(TidePalette.Ink(dark)) },
        };
        Grid.SetColumn(tick, 1);
        Grid.SetColumn(name, 2);
        Grid.SetColumn(selectedName, 2);
        Grid.SetColumn(size, 3);
        Grid.SetColumn(badge, 4);
        foreach (UIElement part in new UIElement[] { branch, tick, name, selectedName, size, badge }) grid.Children.Add(part);
        var border = new Border
        {
            Child = grid, Padding = new Thickness(6, 4, 8, 4), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.5), Tag = new RowParts(row.Id, branch, name, selectedName),
        };
        ToolTipService.SetToolTip(border, Tooltips.Row(row));
        AutomationProperties.SetName(border, row.AutomationName);
        if (_location is null) border.ContextFlyout = BuildRowContextMenu(row);
        return border;
    }

    /// <summary>The selected row stands out, and wears the focus ring while the keys move the selection.</summary>
    private void StyleRowSelection(Border row, RowParts parts, bool selected, bool dark, bool keyRing)
    {
        row.Background = Brush(selected ? TidePalette.Keycap(dark) : Colors.Transparent);
        // The accent ring shows only on the selected row and only while _keyRing is set, which the
        // arrow keys turn on.
        row.BorderBrush = Brush(selected && keyRing ? TidePalette.Accent(dark) : Colors.Transparent);
        parts.Name.Visibility = selected ? Visibility.Collapsed : Visibility.Visible;
        parts.SelectedName.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        parts.Branch.Foreground = Brush(selected ? TidePalette.Accent(dark) : TidePalette.Ink2(dark));
    }

    /// <summary>The whole-disk list's open groups outlive the window; a capture run leaves them alone.</summary>
    private void SaveOpenGroups()
    {
        // A capture run leaves the saved open groups untouched.
        if (!_options.AllowsCapture) _ui.SaveOpenGroups(_listModel.OpenGroups);
    }

    /// <summary>The key hints beside the title: a keycap and what it does.</summary>
    private void BuildKeys()
    {
        // Cleared first, so calling this again rebuilds the hints rather than adding a second set.
        KeyHints.Children.Clear();
        foreach (var (key, action) in KeyCommands.Hints)
        {
            KeyHints.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = key, FontSize = 11, FontFamily = FigureFont },
            });
            KeyHints.Children.Add(new TextBlock { Text = action, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        }
    }

    private void Root_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        bool textFocused = FocusManager.GetFocusedElement(Root.XamlRoot) is TextBox;
        string key = e.Key.ToString();
        var command = KeyCommands.Resolve(key, ctrl, textFocused);
        bool sheetOpen = SheetDim.Visibility == Visibility.Visible;
        // While a sheet is up only Esc reaches the window; the sheet's own box takes the digits.
        if (command == KeyCommand.None || sheetOpen && command != KeyCommand.Escape) return;
        // A case that returns leaves the key unhandled, so it still reaches other controls; only
        // cases that act reach the Handled line at the end.
        switch (command)
        {
            case KeyCommand.MoveUp or KeyCommand.MoveDown:
                _keyRing = true;
                MoveSelection(command == KeyCommand.MoveUp ? -1 : 1);
                break;
            case KeyCommand.Fold or KeyCommand.Unfold:
                var model = _location is null ? _listModel : _folderModel;
                // The selected row's group: the session row with the selected id on the whole
                // disk, else the selected folder row; with no selection the key is left alone.
                var group = (_location is null ? Session.All.FirstOrDefault(r => r.Id == _rowId) : _folderSelected)?.GroupId;
                if (group is null) return;
                if (command == KeyCommand.Fold) model.OpenGroups.Remove(group); else model.OpenGroups.Add(group);
                if (_location is null) SaveOpenGroups();
                Paint(PaintParts.List, false);
                break;
            case KeyCommand.Tick:
                if (_location is not null || _rowId is null) return;
                Toggle(_rowId);
                break;
            case KeyCommand.OpenClean:
                if (_location is not null || !CleanButton.IsEnabled) return;
                Clean_Click(this, new RoutedEventArgs());
                break;
            case KeyCommand.ToggleMap:
                ToggleMap();
                break;
            case KeyCommand.Scope:
                // The digit must parse and the session must accept it as a scope key, or the key
                // stays unhandled.
                if (_location is not null || KeyCommands.Digit(key) is not { } digit || !Session.ApplyKey(digit)) return;
                break;
            case KeyCommand.Find:
                SearchBox.Focus(FocusState.Keyboard);
                break;
            case KeyCommand.Rescan:
                if (!RescanButton.IsEnabled) return;
                _ = RunScanAsync();
                break;
            case KeyCommand.Escape:
                // Escape does one thing, chosen by KeyCommands.Escape from four facts: a running
                // scan, an open sheet, search text, and whether the current view's map is
                // expanded.
                switch (KeyCommands.Escape(Session.Scanning && _scanActive, sheetOpen, SearchBox.Text.Length > 0,
                            _location is null ? _mapExpanded : _folderExpanded))
                {
                    case EscapeAction.CancelScan: CancelScan(); break;
                    case EscapeAction.CloseSheet: CloseSheet(); break;
                    case EscapeAction.ClearSearch: SearchBox.Text = ""; break;
                    case EscapeAction.FoldMap: ToggleMap(); break;
                    default: return;
                }
                break;
        }
        e.Handled = true;
    }

    /// <summary>The row above or below the selection among the rows the list shows.</summary>
    private void MoveSelection(int step)
    {
        // Only row entries of _entries in list order, headers skipped, so the keys move through
        // what the list currently holds.
        var ids = _entries.Where(entry => !entry.IsHeader && entry.Row is not null).Select(entry => entry.Row!.Id).ToList();
        if (ids.Count == 0) return;
        int at = _rowId is null ? -1 : ids.IndexOf(_rowId);
        // With no selection, or one not in the list, the first row is chosen; otherwise the step
        // is clamped, so Down on the last of 10 rows stays on it.
        int next = at < 0 ? 0 : Math.Clamp(at + step, 0, ids.Count - 1);
        SelectRow(ids[next], reveal: true);
    }

    private void Rescan_Click(object sender, RoutedEventArgs e) => _ = RunScanAsync();

    private void Location_Click(object sender, RoutedEventArgs e) => _ = WhereAsync();

    private void MapToggle_Click(object sender, RoutedEventArgs e) => ToggleMap();

    /// <summary>The whole disk filters the session's rows and searches the disk once typing settles; a location filters its own files.</summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Inside a location the text filters only its files; the session's query and the disk
        // search stay as they were.
        if (_location is not null) { RenderLocationFiles(); return; }
        // On the whole disk the rows filter at once, while the disk search waits for typing to
        // settle.
        Session.Query = SearchBox.Text;
        RestartDiskSearchTimer();
    }
}
