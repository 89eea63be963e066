/*
 * Hosts the main window's lifecycle: the constructor wires the tank view, the list and session
 * events, then sizes and decorates the window and either starts a scan or shows the ready state. A
 * scan reads engine events on a worker thread and hands them through a batcher back to the
 * dispatcher, where they update the session and request paints. Every session property change
 * becomes a set of paint parts that is merged into one paint per dispatcher turn. Paint blocks
 * re-entry and, while a scan runs, holds back map and inspector rebuilds to a tick rate. A
 * generation counter keeps a superseded scan from touching state that now belongs to a newer one.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace TidyTank;

public sealed partial class MainWindow : Window
{
    public TankSession Session { get; }
    private readonly List<TankRow> _locationFiles = new();
    private readonly List<TankRow> _olderBuildFiles = new();
    /// <summary>
    /// Keys compare ignoring case, so two spellings of one folder name share a single entry.
    /// </summary>
    private readonly Dictionary<string, (long Bytes, int Files, double? Age)> _buildFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly TankListModel _folderModel = new();
    private List<TankRow> _folderPageRows = new();
    private List<TankRow> _folderMapRows = new();
    private List<TankRow> _leaders = new();
    private string _locationStatus = "";
    private readonly TankView _tank = new();
    private readonly TypedCount _keys = new();
    private bool _needsCount = true;
    private readonly TankListModel _listModel = new();
    private readonly ListEntries _entries = new();
    private readonly Dictionary<ContentControl, ListEntry> _realized = new();
    private readonly Dictionary<ContentControl, string> _realizedLook = new();
    private Dictionary<string, List<TankRow>> _groupRows = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _lastInGroup = new(StringComparer.Ordinal);
    /// <summary>
    /// Started with the window; the watchdog reads its elapsed time as its clock.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// MinValue makes the first map paint always pass the throttle, because UtcNow minus MinValue
    /// exceeds any interval.
    /// </summary>
    private DateTime _lastMapPaint = DateTime.MinValue;
    private readonly DiskSearchState _disk = new();
    private readonly ScanProgress _progress = new();
    private readonly UiStateStore _ui = new(UiStateStore.DefaultPath());
    private List<TankRow> _pending = new();

    /// <summary>
    /// The order matters: the watchdog exists before anything can set its phase, and
    /// InitializeComponent must run before any named element such as VersionRun, Root or Toolbar is
    /// touched.
    /// </summary>
    public MainWindow(LaunchOptions options)
    {
        _options = options;
        Session = new TankSession();
        // The watchdog gets a dispatcher wrapper for the current UI thread, the window clock, and
        // the debug log switch and writer.
        _watchdog = new UiStallWatchdog(new DispatcherUi(DispatcherQueue.GetForCurrentThread()), () => _clock.Elapsed, () => DebugLog.On, DebugLog.Write);
        InitializeComponent();
        VersionRun.Text = "  v" + AppVersion();
        Root.PreviewKeyDown += Root_PreviewKeyDown;
        SetUpList();
        ExtendsContentIntoTitleBar = true;
        // Content runs under the title bar, and Toolbar becomes the area that drags the window.
        SetTitleBar(Toolbar);
        UseBackdrop();
        TrySetIcon();
        SizeWindow();
        TankHost.Children.Add(_tank);
        if (DebugLog.On)
        {
            Title = "Tidy Tank (debug log on)";
            DebugLog.Write("app", "log file " + DebugLog.FilePath);
            Root.SizeChanged += (_, e) => DebugLog.Write("window", $"size {e.NewSize.Width:0}x{e.NewSize.Height:0}");
        }
        _tank.PieceChosen += id => { DebugLog.Write("ui", "piece chosen " + id); _keyRing = false; SelectRow(id, true); };
        // A toggle request is ignored for rows whose CanToggle is false.
        _tank.RowToggled += row => { DebugLog.Write("ui", $"row toggled {row.Id} canToggle={row.CanToggle}"); if (row.CanToggle) Toggle(row.Id); };
        _tank.ToggleExpandedRequested += () => { ToggleMap(); DebugLog.Write("ui", "map expanded=" + _mapExpanded); };
        // Each change goes through Invalidate rather than painting at once, so a burst of property
        // changes costs one paint.
        Session.PropertyChanged += (_, e) => Invalidate(PartsFor(e.PropertyName));
        Root.ActualThemeChanged += (_, _) => Paint(PaintParts.Theme);
        Session.SetVolumeName(LaunchOptions.SystemDrive());
        BuildKeys();
        // The null checks cover scans, clients and folder scans that never started.
        Closed += (_, _) => { _scan?.Cancel(); _locationScan?.Cancel(); _diskClient?.Dispose(); _watchdog.Dispose(); };
        if (DebugLog.On) _watchdog.Start();
        if (_options.RejectedLiveFlag) Session.SetStatus("Deletes are disabled in this build. --yes was ignored.");
        Paint();
        // Fire and forget; RunScanAsync catches its own failures and records them in the session.
        if (_options.Autoscan) _ = RunScanAsync();
        else ShowReady();
    }

    /// <summary>
    /// Clears all per-folder results before a fresh location scan, so rows from the previous folder
    /// do not mix with the new one.
    /// </summary>
    private void ResetFolder()
    {
        _locationFiles.Clear();
        _olderBuildFiles.Clear();
        _buildFolders.Clear();
        _leaders.Clear();
        _folderPageRows.Clear();
        _folderMapRows = new List<TankRow>();
        _folderSelected = null;
        _folderExpanded = true;
        _folderBytes = 0;
        _folderPage = 0;
        _folderModel.OpenGroups.Clear();   // the user's groups belong to the folder being left
    }

    /// <summary>
    /// The PageNext button steps one page forward; any other sender steps one page back.
    /// </summary>
    private void LocationPage_Click(object sender, RoutedEventArgs e) { _folderPage += sender == PageNext ? 1 : -1; RenderLocationFiles(); }
    /// <summary>
    /// Clears all three order toggles, then runs the shared order handler, which leaves them all
    /// unchecked and resets selection and page.
    /// </summary>
    private void LocationAll_Click(object sender, RoutedEventArgs e)
    {
        BuildFolders.IsChecked = false;
        OlderBuilds.IsChecked = false;
        BiggestOrder.IsChecked = false;
        LocationOrder_Click(sender, e);
    }
    /// <summary>
    /// The toggles act like a radio group: the sender keeps its state and the others are unchecked;
    /// checking Build folders also opens that group in the list.
    /// </summary>
    private void LocationOrder_Click(object sender, RoutedEventArgs e)
    {
        if (sender == BuildFolders && BuildFolders.IsChecked == true)
            _folderModel.OpenGroups.Add("Build folders");
        if (sender != OlderBuilds) OlderBuilds.IsChecked = false;
        if (sender != BuildFolders) BuildFolders.IsChecked = false;
        if (sender != BiggestOrder) BiggestOrder.IsChecked = false;
        _folderSelected = null;
        _folderPage = 0;
        RenderLocationFiles();
    }
    private void LocationScanAction_Click(object sender, RoutedEventArgs e)
    {
        // While a folder scan runs, this button stops it and keeps what was found; otherwise it
        // resets the folder state and scans the same location again.
        if (_locationScan is not null) { _locationStatus = "Stopped · partial results"; _locationScan.Cancel(); _locationScan = null; ScanLocationAction.Content = "Scan again"; RenderLocationFiles(); }
        else if (_location is not null) { ResetFolder(); StartLocationScan(_location); }
    }
    private static string AppVersion()
    {
        // Everything before a `+` is the version; the hash is not shown.
        string info = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "";
        // For example "1.4.2+abc123" gives "1.4.2"; an empty or missing attribute gives "" and so
        // "dev".
        string version = info.Split('+')[0];
        return string.IsNullOrWhiteSpace(version) ? "dev" : version;
    }

    private void ShowReady()
    {
        DebugLog.Write("scan", "autoscan off: ready to scan");
        if (_options.Help)
            Session.SetStatus(LaunchOptions.HelpText);
        // Clean stays off until a scan has finished.
        CleanButton.IsEnabled = false;
        Paint(PaintParts.Totals | PaintParts.List | PaintParts.Map | PaintParts.Scan);
    }

    // MARK: - Invalidation
    //
    // Property changes arrive back to back; coalesce them into one paint per dispatcher turn.

    private static PaintParts PartsFor(string name) => name switch
    {
        "Selected" or "SelectedLabel" or "SelectedBadge" or "SelectedWhat" or "SelectedPath"
            or "SelectedHappens" or "SelectedHowBack" or "CanReveal" => PaintParts.Inspector,
        "Scanning" or "Status" => PaintParts.Totals | PaintParts.Map | PaintParts.Scan,
        "ErrorText" or "Outcome" or "Partial" or "HasScanned" => PaintParts.Totals | PaintParts.List | PaintParts.Map | PaintParts.Scan,
        "ShowVms" or "Query" or "Scope" => PaintParts.Totals | PaintParts.List | PaintParts.Map,
        "LastClean" or "Warning" => PaintParts.None,
        _ => PaintParts.Ticks,
    };
    /// <summary>
    /// Parts gather in _dirty, and only one flush is queued at a time. For example a Status change
    /// followed by a Query change first queues Totals, Map and Scan, then adds List, and one flush
    /// paints all four. If the enqueue fails the flag is cleared so the next call tries again.
    /// </summary>
    private void Invalidate(PaintParts parts)
    {
        // LastClean and Warning map to None and cause no paint.
        if (parts == PaintParts.None) return;
        _dirty |= parts;
        if (_flushQueued) return;
        _flushQueued = true;
        if (!DispatcherQueue.TryEnqueue(() => FlushDirty()))
            _flushQueued = false;
    }

    /// <summary>
    /// The flag is cleared first, so anything invalidated during this paint queues a new flush.
    /// </summary>
    private void FlushDirty()
    {
        _flushQueued = false;
        var parts = _dirty;
        // Paint removes the parts it actually paints from _dirty; throttled map and inspector bits
        // are dropped and left to the tick.
        if (parts != PaintParts.None) Paint(parts, throttleMap: _scanActive);
    }

    // MARK: - List

    private void SetUpList()
    {
        // The selector gives headers and rows their own templates from the list's resources.
        ListRows.ItemTemplateSelector = new ListEntryTemplateSelector
        {
            Header = (DataTemplate)ListRows.Resources["ListHeaderTemplate"],
            Row = (DataTemplate)ListRows.Resources["ListRowTemplate"],
        };
        ListRows.ItemsSource = _entries;
        ListRows.ContainerContentChanging += (_, args) => OnContainerContentChanging(args);
        ListRows.SelectionChanged += (_, _) => OnListSelectionChanged();
        // Attribution only.
        ListRows.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler((_, _) => _watchdog.Phase = "scroll"), true);
    }

    private void ToggleMap()
    {
        _watchdog.Phase = "map-toggle";
        // On the Location surface the folder map has its own expanded state, separate from the
        // main map.
        if (_location is null) _mapExpanded = !_mapExpanded; else _folderExpanded = !_folderExpanded;
        Paint(PaintParts.Map);
    }
    private void SizeWindow()
    {
        // Record a startup failure to disk.
        try { SizeWindowCore(); }
        catch (Exception ex) { TryWriteStartError(ex); }
    }

    /// <summary>
    /// Scale is dpi over 96, with 1.0 when the DPI call returns 0. At 144 DPI the scale is 1.5 and
    /// the width wants 1830; on a 1920-pixel-wide work area that becomes min(1830, 1904) = 1830.
    /// The 1340 by 820 caps apply only when the display area cannot be read.
    /// </summary>
    private void SizeWindowCore()
    {
        uint dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        double scale = dpi == 0 ? 1.0 : dpi / 96.0;
        if (_options.AllowsCapture)
        {
            FitSnapshotWindow();
            return;
        }
        int desiredW = (int)Math.Min(1220 * scale, 1340);
        int desiredH = (int)Math.Min(780 * scale, 820);
        try
        {
            var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            var bounds = display.WorkArea;
            // At least 720 by 520, otherwise the work area less 16 pixels, and never more than the
            // scaled design size.
            desiredW = (int)Math.Min(1220 * scale, Math.Max(720, bounds.Width - 16));
            desiredH = (int)Math.Min(780 * scale, Math.Max(520, bounds.Height - 16));
        }
        catch { }
        AppWindow.Resize(new Windows.Graphics.SizeInt32(desiredW, desiredH));
        try
        {
            if (AppWindow.Presenter is OverlappedPresenter p)
            {
                // The minimum size is never larger than the size just applied.
                p.PreferredMinimumWidth = (int)Math.Min(820 * scale, desiredW);
                p.PreferredMinimumHeight = (int)Math.Min(540 * scale, desiredH);
            }
        }
        catch (Exception ex) { TryWriteStartError(ex); }
    }

    private static void TryWriteStartError(Exception ex)
    {
        // Each failure overwrites the same file in the temp folder.
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "tidytank-start-error.txt"), ex.ToString()); }
        catch { /* nowhere left to write */ }
    }

    private void FitSnapshotWindow()
    {
        // Make the client area 1280x820 device pixels at any display scale.
        uint dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        double scale = dpi == 0 ? 1.0 : dpi / 96.0;
        // Root is sized in device-independent units, so at scale 1.5 it gets 853.3 by 546.7, which
        // is 1280 by 820 pixels; the outer window gets a fixed pixel size at any scale.
        Root.Width = 1280 / scale;
        Root.Height = 820 / scale;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1328, 884));
    }

    // MARK: - Scan

    private async Task RunScanAsync()
    {
        // Every check of generation against _generation below drops work from a scan that a newer
        // call has replaced.
        int generation = ++_generation;
        _scan?.Cancel();
        _scan = new CancellationTokenSource();
        var token = _scan.Token;
        Session.Reset();
        Session.SetVolumeName(LaunchOptions.SystemDrive());
        Session.BeginScan();
        _progress.Start();
        _groupsSeeded = false;
        _listModel.OpenGroups.Clear();
        // Restore the groups the user left open, and keep them.
        if (!_options.AllowsCapture && _ui.LoadOpenGroups() is { Count: > 0 } saved)
        {
            foreach (var g in saved) _listModel.OpenGroups.Add(g);
            _groupsSeeded = true;
        }
        _rowId = null;
        _watchdog.Phase = "scan";
        if (_options.RejectedLiveFlag) Session.SetStatus("Deletes are disabled in this build. --yes was ignored.");
        else if (_options.Help) Session.SetStatus(LaunchOptions.HelpText);
        else Session.SetStatus("Tidy is looking… the first scan can take a few minutes");
        CleanButton.IsEnabled = false;
        Paint();
        var client = EngineClients.Create(_options);
        _scanActive = true;
        var ticks = new DispatcherTickSource(DispatcherQueue);
        // Engine events are posted from the worker thread and delivered as batches to
        // ApplyScanBatch; each tick also gives a deferred map paint its chance.
        var batcher = new ScanBatcher<EngineEvent>(ticks, batch => ApplyScanBatch(batch, generation));
        System.EventHandler onTick = (_, _) => PaintDeferredMap();
        ticks.Tick += onTick;
        try
        {
            DebugLog.Write("scan", $"start backend={client.BackendName} generation={generation}");
            // Task.Run keeps the engine enumeration off the UI thread; _generation is read with
            // Volatile because the UI thread writes it.
            await Task.Run(async () =>
            {
                await foreach (var ev in client.ScanAsync(token))
                {
                    if (DebugLog.On)
                    {
                        // A Body left at its default holds no JSON, so it logs as empty; longer
                        // bodies are cut to 300 characters.
                        var raw = ev.Body.ValueKind == default ? "" : ev.Body.GetRawText();
                        DebugLog.Write("scan", ev.Type + " " + (raw.Length > 300 ? raw[..300] + "..." : raw));
                    }
                    if (generation != Volatile.Read(ref _generation)) break;
                    batcher.Post(ev);
                }
            }, token);
        }
        catch (OperationCanceledException) { DebugLog.Write("scan", "canceled"); }
        catch (Exception ex)
        {
            DebugLog.Error("scan", ex);
            // Only the current scan marks the session failed; an error from a replaced scan is
            // logged and written to disk only.
            if (generation == _generation) Session.MarkFailed(ex.Message);
            TryWriteStartError(ex);    // release has no other trace; see SizeWindow
        }
        finally
        {
            // The tick handler is removed first, then any events still held are delivered before
            // the batcher is disposed.
            ticks.Tick -= onTick;
            batcher.Flush();
            batcher.Dispose();
            DebugLog.Write("scan", $"done rows={Session.All.Count}");
            // A replaced scan leaves the scanning flag, session state and Clean button to the
            // newer scan.
            if (generation == _generation)
            {
                _scanActive = false;
                Session.EndScan();
                // Progress completes only on a Finished outcome, not after a cancel or a failure.
                if (Session.Outcome == ScanOutcome.Finished) _progress.Finish();
                CleanButton.IsEnabled = true;
                Paint();
            }
        }
        if (generation == _generation && _options.AllowsCapture)
            DispatcherQueue.TryEnqueue(() => { _ = CaptureAsync(); });
    }

    private void CancelScan()
    {
        // Acts only while a scan is actually running in both the window and the session.
        if (!_scanActive || !Session.Scanning) return;
        DebugLog.Write("ui", "scan cancelled");
        // Partial is marked before the cancel; the rest of the cleanup happens in the finally
        // block of RunScanAsync.
        Session.MarkPartial();
        _scan?.Cancel();
        CleanButton.IsEnabled = true;
        Paint(PaintParts.Totals | PaintParts.List | PaintParts.Map | PaintParts.Scan);
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e) => CancelScan();
    private void UseBackdrop()
    {
        try
        {
            // Any exception from the Mica check falls through to the solid theme brush.
            if (MicaController.IsSupported())
            {
                SystemBackdrop = new MicaBackdrop { Kind = MicaKind.Base };
                _mica = true;
                return;
            }
        }
        catch { /* fall through */ }
        // No Mica: paint the window with the theme's own colour instead.
        Root.Background = new SolidColorBrush(TidePalette.Window(Root.ActualTheme == ElementTheme.Dark));
    }

    private void TrySetIcon()
    {
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "tidytank.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
    }

    /// <summary>
    /// Runs once per scan, and only after rows exist: an empty call returns without setting the
    /// flag. Groups are ranked by the sum of the larger of Listed and Realistic per row, so groups
    /// of 10, 5 and 1 with a ticked row in the last open all three.
    /// </summary>
    private void SeedExpandedGroups(IReadOnlyList<TankRow> allRows)
    {
        if (_groupsSeeded || allRows.Count == 0) return;
        _groupsSeeded = true;
        // Open the two largest groups, and every group that holds a ticked row.
        var sections = allRows.GroupBy(r => r.GroupId, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Sum(r => Math.Max(r.Listed, r.Realistic))).ToList();
        foreach (var g in sections.Take(2)) _listModel.OpenGroups.Add(g.Key);
        foreach (var g in sections.Where(g => g.Any(r => r.Ticked))) _listModel.OpenGroups.Add(g.Key);
    }
    private void ApplyScanBatch(IReadOnlyList<EngineEvent> batch, int generation)
    {
        // Batches from a replaced scan are dropped.
        if (generation != _generation) return;
        try
        {
            _watchdog.Phase = "scan";
            foreach (var ev in batch) _progress.Apply(ev);   // before the batch lands, so the first paint already has an estimate
            Session.ApplyBatch(batch);
            if (DebugLog.On) DebugLog.Write("scan", $"batch of {batch.Count} applied, rows={Session.All.Count}");
            // Throttle: totals and list update every batch; inspector and map rebuilds
            // at the tick rate.
            Paint(PaintParts.Totals | PaintParts.List | PaintParts.Inspector | PaintParts.Map | PaintParts.Scan, throttleMap: true);
        }
        catch (Exception ex) { DebugLog.Error("scan", ex); }
    }

    /// <summary>
    /// On each tick, repaints the map and inspector if a paint was held back and the interval has
    /// passed.
    /// </summary>
    private void PaintDeferredMap()
    {
        if (_mapDeferred && DateTime.UtcNow - _lastMapPaint >= MapEvery)
            Paint(PaintParts.Inspector | PaintParts.Map, throttleMap: true);
    }

    // MARK: - Paint

    private bool IsDark => Root.ActualTheme == ElementTheme.Dark;

    private void Paint() => Paint(PaintParts.All);

    /// <summary>
    /// A call made while painting is turned into an Invalidate and runs on a later dispatcher turn.
    /// While a scan runs, a throttled call within MapEvery of the last map paint removes map and
    /// inspector from both this paint and _dirty and sets the deferred flag for the tick handler.
    /// </summary>
    private void Paint(PaintParts parts, bool throttleMap = false)
    {
        if (_painting) { Invalidate(parts); return; }
        if (throttleMap && _scanActive && (parts & (PaintParts.Inspector | PaintParts.Map)) != 0 && DateTime.UtcNow - _lastMapPaint < MapEvery)
        {
            parts &= ~(PaintParts.Inspector | PaintParts.Map);
            _dirty &= ~(PaintParts.Inspector | PaintParts.Map);
            _mapDeferred = true;
        }
        if (parts == PaintParts.None) return;
        _painting = true;
        // The parts painted now are cleared from _dirty so a queued flush does not paint them
        // twice.
        _dirty &= ~parts;
        try
        {
            _paintCount++;
            using (DebugLog.Time("paint", $"paint #{_paintCount} ({parts})")) PaintCore(parts);
        }
        catch (Exception ex) { DebugLog.Error("paint", ex); throw; }
        finally { _painting = false; }
    }

    private void PaintCore(PaintParts parts)
    {
        bool dark = IsDark;
        // A theme switch repaints every part, since colours are baked in when painted.
        if (_paintedDark != dark)
        {
            parts = PaintParts.All;
            _paintedDark = dark;
        }
        // This surface paints only theme, list, map and inspector; totals and scan bits are
        // ignored.
        if (_location is not null)   // the Location surface takes over the whole window
        {
            if ((parts & PaintParts.Theme) != 0) PaintTheme(dark);
            if ((parts & PaintParts.List) != 0) PaintList(dark);
            if ((parts & PaintParts.Map) != 0) PaintLocationMap();
            if ((parts & PaintParts.Inspector) != 0) FillInspector(dark);
            return;
        }
        var allRows = Session.All;
        if ((parts & PaintParts.List) != 0)
        {
            SeedExpandedGroups(allRows);
            var rows = Session.Rows;
            // The selected row survives only if the visible rows hold it, else snap to the first row.
            if (_rowId == null || !rows.Any(r => r.Id == _rowId))
            {
                var snapped = rows.FirstOrDefault()?.Id ?? allRows.FirstOrDefault()?.Id;
                if (!string.Equals(snapped, _rowId)) { _rowId = snapped; parts |= PaintParts.Inspector; _tank.SetSelected(_rowId); }
            }
            // Keep the session's selection in step with the list.
            if (!string.Equals(Session.Selected?.Id, _rowId)) Session.Select(_rowId);
        }
        // List selection is settled above, so the inspector fills last with the final row.
        if ((parts & PaintParts.Theme) != 0) using (_watchdog.Paint("theme")) PaintTheme(dark);
        if ((parts & PaintParts.Totals) != 0) using (_watchdog.Paint("totals")) PaintTotals(dark);
        if ((parts & PaintParts.Scan) != 0) using (_watchdog.Paint("scan")) PaintScan();
        if ((parts & PaintParts.Map) != 0) using (_watchdog.Paint("map")) PaintMap(dark);
        if ((parts & PaintParts.List) != 0) using (_watchdog.Paint("list")) PaintList(dark);
        if ((parts & PaintParts.Inspector) != 0) using (_watchdog.Paint("inspector")) FillInspector(dark);
    }
}
