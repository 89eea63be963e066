/*
 * Scopes the window either to the whole cleanup view or to one chosen folder, with a null location
 * meaning the cleanup view. SetLocation stores the path, clears search, selection and disk-search
 * state, and repaints. Before that repaint, UpdateLocationView swaps panels and captions, cancels
 * any running location scan, resets folder state and starts a new scan for a non-null path.
 * RenderLocationFiles picks rows from the filter toggles and search text, cuts one page and a set
 * of map rows, keeps a selected row, and requests a repaint. PaintLocationMap then hands those map
 * rows to the tank view.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Windows.Storage.Pickers;
using WinRT.Interop;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace TidyTank;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Null means no folder scope; InLocation then accepts every path.
    /// </summary>
    string _location;
    /// <summary>
    /// Non-null while a location scan is running; PaintLocationMap reports that as Scanning.
    /// </summary>
    CancellationTokenSource _locationScan;
    TankRow _folderSelected;
    bool _folderExpanded;
    long _folderBytes;
    /// <summary>
    /// Zero-based page index into the current location rows, clamped on every render.
    /// </summary>
    int _folderPage;
    const int PageSize = 200;
    readonly LaunchOptions _options;
    bool _quickDelete;
    readonly UiStallWatchdog _watchdog;
    bool _groupsSeeded;
    bool _painting;
    bool _syncingSelection;
    PaintParts _dirty;
    bool _flushQueued;
    bool _mapDeferred;
    bool? _paintedDark;
    DispatcherQueueTimer _searchTimer;
    DiskSearchClient _diskClient;
    DispatcherQueueTimer _diskTimer;
    FrameworkElement _diskFooter;
    string _diskFooterLook;
    CancellationTokenSource _scan;
    bool _scanActive;
    int _generation;
    string _rowId;
    bool _mapExpanded;
    bool _shotScan;
    bool _mica;
    bool _checkOpen;
    bool _cleaning;
    bool _keyRing;
    CleanProgress _clean;
    DispatcherQueueTimer _cleanTimer;
    TankRow _quickDeleteRow;
    int _paintCount;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// The trailing separator is trimmed, so "C:\Data\" accepts "C:\Data" and "C:\Data\x".
    /// Appending the separator before StartsWith keeps "C:\Database" out. Comparison ignores case.
    /// A null or empty path is rejected unless no location is set.
    /// </summary>
    bool InLocation(string path)
    {
        if (_location == null) return true;
        if (string.IsNullOrEmpty(path)) return false;
        string root = _location.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        return path.Equals(root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    void ClearLocation_Click(object sender, RoutedEventArgs args) => SetLocation(null);

    /// <summary>
    /// Passing null returns to the cleanup view. The selected row id, session selection and disk
    /// results are cleared before painting, so rows from the previous scope are not shown.
    /// </summary>
    void SetLocation(string path)
    {
        _location = path;
        SearchBox.Text = "";
        UpdateLocationView();
        LocationButton.Content = path ?? "Scan location";
        ToolTipService.SetToolTip(LocationButton, path == null ? "Browse drives and folders" : "Change location · " + path);
        ClearLocationButton.Visibility = path == null ? Visibility.Collapsed : Visibility.Visible;
        _rowId = null;
        Session.Select(null);
        _disk.Clear();
        _disk.Invalidate();
        Paint(PaintParts.All, false);
        ApplyDiskSearch();
    }

    void UpdateLocationView()
    {
        Visibility inLocation = _location == null ? Visibility.Collapsed : Visibility.Visible;
        Visibility cleanup = _location == null ? Visibility.Visible : Visibility.Collapsed;
        LocationPanel.Visibility = inLocation;
        CleanupSummary.Visibility = ScopeScroll.Visibility = cleanup;
        FolderScope.Visibility = inLocation;
        HeroCaption.Text = _location == null ? "comes back." : "in this location.";
        HeroStatOne.Text = _location == null ? "FREE NOW" : "FILES";
        HeroStatTwo.Text = _location == null ? "AFTER" : "LARGEST";
        ListSizeHeading.Text = _location == null ? "GETS BACK" : "SIZE";
        // Cancels the previous folder's scan before a new one starts; nulling it makes the map
        // stop showing the scanning state.
        _locationScan?.Cancel();
        _locationScan = null;
        ResetFolder();
        if (_location != null)
        {
            ScanCard.Visibility = Visibility.Collapsed;
            ListCard.Visibility = Visibility.Visible;
        }
        // Filter toggles are reset so each new location starts on the plain file list.
        BuildFolders.IsChecked = false;
        OlderBuilds.IsChecked = false;
        BiggestOrder.IsChecked = false;
        if (_location != null)
            StartLocationScan(_location);
    }

    /// <summary>
    /// Build folders with zero bytes are dropped. Each remaining folder becomes a report-tier row
    /// whose id, path and label are all the folder path.
    /// </summary>
    IEnumerable<TankRow> BuildFolderRows() =>
        _buildFolders
            .Where(p => p.Value.Bytes > 0)
            .Select(p => new TankRow
            {
                Id = p.Key,
                Path = p.Key,
                Label = p.Key,
                Listed = p.Value.Bytes,
                Realistic = p.Value.Bytes,
                Files = p.Value.Files,
                FilesCounted = true,
                IdleDays = p.Value.Age,
                Kind = "devbuild",
                GroupId = "Build folders",
                Tier = SafetyTier.Report,
            });

    void RenderLocationFiles()
    {
        if (_location == null) return;
        bool builds = BuildFolders.IsChecked == true;
        bool older = OlderBuilds.IsChecked == true;
        // Precedence: build folders, then older build files, then search or largest-first over all
        // files. With no filter, search or sort, the scanned list is used as is.
        IReadOnlyList<TankRow> rows =
            builds ? LocationFileScan.Results(BuildFolderRows(), SearchBox.Text, true).ToList()
            : older ? LocationFileScan.Results(_olderBuildFiles, SearchBox.Text, true).ToList()
            : !string.IsNullOrWhiteSpace(SearchBox.Text) || BiggestOrder.IsChecked == true
                ? LocationFileScan.Results(_locationFiles, SearchBox.Text, BiggestOrder.IsChecked == true).ToList()
            : _locationFiles;
        // Keeps the page in range. For 450 rows the last page is (449)/200 = 2. For 0 rows,
        // (-1)/200 truncates to 0.
        _folderPage = Math.Min(_folderPage, Math.Max(0, (rows.Count - 1) / PageSize));
        int first = _folderPage * PageSize;
        _folderPageRows = rows.Skip(first).Take(PageSize).ToList();
        // Filtered modes take the leading rows already in result order. No search reuses the
        // precomputed leaders. A search sorts matches by listed size.
        _folderMapRows = older || builds ? rows.Take(Leaders).ToList()
            : string.IsNullOrWhiteSpace(SearchBox.Text) ? _leaders
            : rows.OrderByDescending(r => r.Listed).Take(Leaders).ToList();
        // Build rows are rebuilt on each render, so the selection is looked up again by id; it
        // becomes null if that folder is gone.
        if (builds && _folderSelected != null)
            _folderSelected = rows.FirstOrDefault(r => r.Id == _folderSelected.Id);
        if (_folderSelected == null)
            _folderSelected = _folderMapRows.FirstOrDefault() ?? _folderPageRows.FirstOrDefault();
        _rowId = _folderSelected?.Id;
        // Paging buttons show only past one page. At page 2 of 450 rows, first is 400, so Next is
        // disabled.
        PageBack.Visibility = PageNext.Visibility = rows.Count > PageSize ? Visibility.Visible : Visibility.Collapsed;
        PageBack.IsEnabled = first > 0;
        PageNext.IsEnabled = first + PageSize < rows.Count;
        HeroBackText.Text = FinderSize.Format(_folderBytes);
        HeroFreeNowText.Text = _locationFiles.Count.ToString("N0");
        HeroAfterText.Text = _leaders.FirstOrDefault()?.ListedText ?? "—";
        DiskLine.Text = _location;
        // The range is one-based: page 2 of 450 rows reads "401–450".
        LocationStatus.Text = $"{_locationStatus} · {rows.Count:N0} {(builds ? "build folders · newest file age · largest first" : "files")}"
            + (older ? " · build and dependency files modified 30+ days ago · largest first" : "")
            + (rows.Count > PageSize ? $" · {first + 1:N0}–{first + _folderPageRows.Count:N0}" : "");
        Paint(PaintParts.List | PaintParts.Inspector | PaintParts.Map, false);
    }

    void PaintLocationMap()
    {
        MapToggleButton.Content = _folderExpanded ? "Fold map" : "Largest files map";
        // The scan place is the directory of the last listed file, falling back to the location
        // and then to an empty string. Found is the map rows' share of the folder's total bytes.
        _tank.Show(new TankPicture
        {
            Dark = IsDark,
            IsExpanded = _folderExpanded,
            FolderMode = true,
            Scanning = _locationScan != null,
            ScanPlace = System.IO.Path.GetDirectoryName(_locationFiles.LastOrDefault()?.Path) ?? _location ?? "",
            Rows = _folderMapRows,
            Found = _folderMapRows.Sum(r => r.Listed),
            Total = _folderBytes,
            SelectedRowId = _rowId,
        });
    }
}
