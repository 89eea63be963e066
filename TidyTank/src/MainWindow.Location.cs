/*
 * Runs a location's file walk and the whole-disk search for the main window. StartLocationScan
 * hands the walk to a worker thread, and each batch it reports is queued to the UI thread, where
 * TakeLocationBatch folds it into the file list, the build folders, the biggest-file leaders and
 * the folder total, and EndLocationScan settles the status. A scan is known by its
 * CancellationTokenSource held in _locationScan, and callbacks carrying any other source are
 * dropped. Typing restarts a one-shot timer whose tick sends the query through a disk-search
 * client made once and reused, and the results become the list's footer.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TidyTank;

/// <summary>Scanning a location's files, and the search of the whole disk ('On your disk').</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// How many of the largest files _leaders keeps across all batches.
    /// </summary>
    const int Leaders = 32;

    /// <summary>Walks the location off the UI thread; each batch lands on the UI thread and the list follows it.</summary>
    private void StartLocationScan(string path)
    {
        // Cancelling the old scan is not enough on its own: its queued callbacks still run, and
        // they are stopped by finding that _locationScan now holds a different source.
        _locationScan?.Cancel();
        var scan = new CancellationTokenSource();
        _locationScan = scan;
        _locationStatus = "Scanning…";
        ScanLocationAction.Content = "Stop";
        RenderLocationFiles();
        _ = Task.Run(() =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // These counts live on the worker thread and feed only the diagnostics record below.
            int files = 0, unreadable = 0;
            try
            {
                unreadable = LocationFileScan.Read(path, scan.Token, batch =>
                {
                    files += batch.Count;
                    // Batches are queued in the order the walk reports them, so the UI thread
                    // takes them in that order.
                    DispatcherQueue.TryEnqueue(() => TakeLocationBatch(scan, batch));
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DebugLog.Error("location", ex);
                // The status is replaced only for the current scan; EndLocationScan then keeps
                // this sentence because it no longer starts with "Scanning".
                DispatcherQueue.TryEnqueue(() => { if (_locationScan == scan) _locationStatus = EmptyState.OneSentence(ex.Message); });
            }
            // Cancellation is caught above, so a stopped scan is still recorded, with the counts
            // it reached.
            ScanDiagnostics.Record(Guid.NewGuid(), "location", files, unreadable, clock.ElapsedMilliseconds);
            DispatcherQueue.TryEnqueue(() => EndLocationScan(scan, unreadable));
        });
    }

    /// <summary>A batch from a scan that was stopped or replaced is dropped; what came before it stays.</summary>
    private void TakeLocationBatch(CancellationTokenSource scan, List<TankRow> batch)
    {
        if (_locationScan != scan) return;
        _locationFiles.AddRange(batch);
        _olderBuildFiles.AddRange(batch.Where(LocationFileScan.IsOlderBuildFile));
        // The whole list is sorted again after each batch, largest Listed size first.
        _olderBuildFiles.Sort((a, b) => b.Listed.CompareTo(a.Listed));
        foreach (var row in batch)
        {
            if (LocationFileScan.BuildFolder(row.Path) is not { } folder) continue;
            // A folder not seen yet gives the default tuple: zero bytes, zero files and no age.
            var (bytes, count, age) = _buildFolders.GetValueOrDefault(folder);
            // The folder's age is that of its newest file.
            _buildFolders[folder] = (bytes + row.Listed, count + 1, age is null || row.IdleDays < age ? row.IdleDays : age);
        }
        // Keeps only the 32 largest files of everything seen so far by merging this batch into the
        // leaders and trimming.
        _leaders = _leaders.Concat(batch).OrderByDescending(row => row.Listed).Take(Leaders).ToList();
        _folderBytes += batch.Sum(row => row.Listed);
        _locationStatus = $"Scanning… {_locationFiles.Count:N0} files";
        RenderLocationFiles();
    }

    private void EndLocationScan(CancellationTokenSource scan, int unreadable)
    {
        if (_locationScan != scan) return;
        _locationScan = null;
        // An error sentence set earlier stays; a status still showing progress becomes the final
        // count, e.g. 1234 files with 3 unreadable read "1,234 files · 3 could not be read".
        if (_locationStatus.StartsWith("Scanning", StringComparison.Ordinal))
            _locationStatus = $"{_locationFiles.Count:N0} files" + (unreadable > 0 ? $" · {unreadable:N0} could not be read" : "");
        ScanLocationAction.Content = "Scan again";
        RenderLocationFiles();
    }

    /// <summary>Typing settles for the debounce, then the disk search asks again.</summary>
    private void RestartDiskSearchTimer()
    {
        // Made once on first use and not repeating, so each pause in typing fires one search.
        if (_searchTimer is null)
        {
            _searchTimer = DispatcherQueue.CreateTimer();
            _searchTimer.Interval = TimeSpan.FromMilliseconds(DiskSearch.DebounceMs);
            _searchTimer.IsRepeating = false;
            _searchTimer.Tick += (_, _) => ApplyDiskSearch();
        }
        // Stopping and starting again restarts the interval, so only the last keystroke of a burst
        // leads to a search.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    /// <summary>Sends the settled search text to the engine's disk search; mock mode has no engine to ask.</summary>
    private void ApplyDiskSearch()
    {
        _searchTimer?.Stop();
        // With no launch the method returns before placing the footer as well.
        if (DiskSearch.Launch(_options) is null) return;
        // A search is sent only when Begin hands back an id for it.
        if (_disk.Begin(SearchBox.Text) is { } id)
        {
            // Made on the first search and kept. Each engine event is moved to the UI thread, and
            // the footer is rebuilt only when Apply reports a change while no location is open.
            _diskClient ??= new DiskSearchClient(
                (onLine, onExit) => new ProcessEngineSession(DiskSearch.Launch(_options)!, onLine, onExit),
                ev => DispatcherQueue.TryEnqueue(() => { if (_disk.Apply(ev) && _location is null) PlaceDiskSection(IsDark); }));
            _diskClient.Search(id, _disk.Query, DiskSearch.DefaultLimit, _disk.TakeFresh(), _location);
        }
        // Placed at once as well, so the footer shows the new status before any result comes back.
        if (_location is null) PlaceDiskSection(IsDark);
    }

    /// <summary>The list's footer while a disk search shows: its header, its status and the hits, each opening Explorer on itself.</summary>
    private void PlaceDiskSection(bool dark)
    {
        if (!_disk.Visible)
        {
            ListRows.Footer = _diskFooter = null;
            _diskFooterLook = null;
            return;
        }
        // A fingerprint of the theme, the status and every hit's path and size; when it matches
        // and the footer is still this section, nothing is rebuilt.
        string look = $"{dark}|{_disk.StatusText}|" + string.Join("|", _disk.Hits.Select(hit => $"{hit.Path}:{hit.Bytes}"));
        if (look == _diskFooterLook && ListRows.Footer == _diskFooter) return;
        _diskFooterLook = look;
        var section = new StackPanel { Spacing = 4, Margin = new Thickness(4, 16, 4, 8) };
        section.Children.Add(new TextBlock
        {
            Text = DiskSearch.Header, FontFamily = UiSemiBoldFont, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(TidePalette.Accent(dark)),
        });
        section.Children.Add(Note(_disk.StatusText ?? "", dark));
        foreach (var hit in _disk.Hits)
        {
            var line = new Grid { ColumnSpacing = 12 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new StackPanel();
            name.Children.Add(new TextBlock { Text = hit.Name, FontFamily = UiFont, Foreground = new SolidColorBrush(TidePalette.Ink(dark)), TextTrimming = TextTrimming.CharacterEllipsis });
            name.Children.Add(Note(hit.Detail, dark));
            var size = new TextBlock { Text = hit.SizeText, FontFamily = FigureFont, Foreground = new SolidColorBrush(TidePalette.Ink(dark)) };
            Grid.SetColumn(size, 1);
            line.Children.Add(name);
            line.Children.Add(size);
            var open = new Button { Content = line, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // The tooltip gives the full path, since the name above it may be cut short with an
            // ellipsis.
            ToolTipService.SetToolTip(open, hit.Path);
            open.Click += (_, _) => Reveal(hit.Path);
            section.Children.Add(open);
        }
        // The section is remembered so the fingerprint check can tell whether the footer was
        // replaced since.
        ListRows.Footer = _diskFooter = section;
    }
}
