/*
 * Runs the sheets around a clean and the snapshot capture. A confirmation box takes only digits
 * into a key buffer. Once the typed digits satisfy the session, FinishCleanAsync runs the engine
 * off the UI thread. Meanwhile a repeating dispatcher timer repaints a progress card from a
 * CleanProgress object that both threads reach only under its lock. The run ends on a receipt card
 * built from the engine's report, or on a stopped card built from the exception, and no sheet
 * closes while _cleaning is set. CaptureAsync steps through each screen in light and then dark
 * theme, saves a PNG for each, and exits the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace TidyTank;

/// The main window: the typed confirmation, the clean's progress sheet, the receipt it
/// leaves behind, and the snapshot capture of every screen.
/// Every control lives in MainWindow.xaml.
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a 13-point, normal-weight text block in UiFont, coloured with the palette's Ink2 for
    /// the given theme.
    /// </summary>
    static TextBlock Note(string text, bool dark) => new()
    {
        Text = text,
        FontFamily = UiFont,
        FontSize = 13,
        FontWeight = FontWeights.Normal,
        Foreground = new SolidColorBrush(TidePalette.Ink2(dark)),
    };

    /// Back removes a digit and a number key adds one. Every other key is swallowed. The
    /// Go button lights up once the typed digits are enough.
    void ConfirmBox_Key(object sender, KeyRoutedEventArgs e)
    {
        // Backspace and digits both edit _keys, which holds the only copy of the typed text. Any
        // other key is marked handled and returns early, so the box and the Go button stay as they
        // were.
        if (e.Key == VirtualKey.Back) _keys.Backspace();
        else if (Digit(e.Key) is { } digit) _keys.TypeDigit(digit);
        else { e.Handled = true; return; }
        // Accepted keys are marked handled too, so the TextBox never inserts the character itself.
        // Its text is then rewritten from the buffer.
        e.Handled = true;
        ConfirmBox.Text = _keys.Text;
        ConfirmGo.IsEnabled = TypedEnough;
    }

    /// True when no count is needed, or when the typed digits match the session's count.
    bool TypedEnough => !_needsCount || _keys.Matches(Session.ConfirmCount);

    /// Which digit a number key means — typed on top, or on the numpad.
    static char? Digit(VirtualKey key) =>
        key is >= VirtualKey.Number0 and <= VirtualKey.Number9
            ? (char)('0' + (key - VirtualKey.Number0))
            : key is >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9
                ? (char)('0' + (key - VirtualKey.NumberPad0))
                : null;

    void Confirm_Typed(object sender, TextChangedEventArgs e)
    {
        // Changes whose text matches the buffer, such as those made by ConfirmBox_Key, only
        // refresh the Go button. Anything else, such as a paste, is overwritten with the buffer,
        // which raises this event again and then takes this branch.
        if (ConfirmBox.Text == _keys.Text)
        {
            ConfirmGo.IsEnabled = TypedEnough;
            return;
        }
        ConfirmBox.Text = _keys.Text;
    }

    void ConfirmCancel_Click(object sender, RoutedEventArgs e) => CloseSheet();

    async void ConfirmGo_Click(object sender, RoutedEventArgs e) => await FinishCleanAsync();

    async Task FinishCleanAsync()
    {
        // Repeats the Go button's enable rule, so a call made while the digits don't match does
        // nothing.
        if (!TypedEnough) return;
        // A mock run is always a dry run, whatever DryRun says.
        bool dryRun = _options.DryRun || _options.Mock;
        var result = Session.TryConfirm(_keys.Text, dryRun, confirmedByUser: true, quickDelete: _quickDelete);
        // Goes on only when the session accepted the typed text and recorded a request marked as
        // confirmed by the user. That request, not _pending, is what the engine receives.
        if (result != ConfirmResult.Accepted || Session.LastClean is not { ConfirmedByUser: true } request) return;

        // Negative Realistic values count as zero here. Rows of 300, -50 and 200 bytes plan 500.
        long planned = _pending.Sum(row => Math.Max(0, row.Realistic));
        var clean = new CleanProgress(_pending.Count, planned, dryRun);
        // _clean is what the timer reads, so it is set before the timer starts.
        _clean = clean;
        // _cleaning makes CloseSheet return early until the finally block clears it. Clean and
        // Rescan stay disabled for the same span.
        _cleaning = true;
        ConfirmGo.IsEnabled = false;
        CleanButton.IsEnabled = false;
        RescanButton.IsEnabled = false;
        ShowCleanProgress();
        StartCleanTimer();
        try
        {
            var engineClient = EngineClients.Create(_options, null);
            // The engine runs on a thread-pool thread and reports each step through the callback
            // there. That is why each Apply is locked, matching the locked reads in
            // FillCleanProgress on the UI thread. A default token means the run can't be cancelled
            // from here.
            var report = await Task.Run(() => engineClient.ApplyAsync(request, default, step => { lock (clean) clean.Apply(step); }));
            lock (clean) clean.Finish(report);
            // Paints the finished state at once rather than waiting for the next tick.
            FillCleanProgress(clean);
            ShowDone(report);
            Session.ApplyClean(report);
            Paint(PaintParts.Ticks);
        }
        catch (Exception error)
        {
            DebugLog.Error("clean", error);
            // The error message is cut to one sentence. It then serves as the stopped card's
            // heading and as the status line.
            string sentence = EmptyState.OneSentence(error.Message);
            lock (clean) clean.Fail(sentence);
            ShowCleanStopped(clean, sentence);
        }
        finally
        {
            // Runs whether the clean finished or failed. ConfirmGo is not re-enabled here.
            _cleanTimer?.Stop();
            _cleaning = false;
            CleanButton.IsEnabled = true;
            RescanButton.IsEnabled = true;
        }
    }

    /// Repaint the sheet from what the run has reported — the counts move even when one
    /// cache takes a while.
    void StartCleanTimer()
    {
        // The timer is created once and reused by every later clean. Its Tick reads _clean fresh
        // each time, so a new run is painted without subscribing again.
        if (_cleanTimer == null)
        {
            _cleanTimer = DispatcherQueue.CreateTimer();
            _cleanTimer.IsRepeating = true;
            _cleanTimer.Interval = TimeSpan.FromMilliseconds(150);
            // About six or seven repaints a second, skipped while no clean is set.
            _cleanTimer.Tick += (_, _) => { if (_clean != null) FillCleanProgress(_clean); };
        }
        _cleanTimer.Start();
    }

    void ShowCleanProgress()
    {
        // The other cards are hidden so only the progress card shows over the dim.
        QuickDeleteCard.Visibility = Visibility.Collapsed;
        ConfirmCard.Visibility = Visibility.Collapsed;
        DoneCard.Visibility = Visibility.Collapsed;
        if (_clean != null) FillCleanProgress(_clean);
        CleanProgressCard.Visibility = Visibility.Visible;
        SheetDim.Visibility = Visibility.Visible;
    }

    void FillCleanProgress(CleanProgress clean)
    {
        string title, count, current;
        double fraction;
        bool beginning;
        // Values are copied under the lock and the controls set afterwards, so the lock is not
        // held during UI updates.
        lock (clean)
        {
            title = clean.Title;
            count = clean.CountLine;
            current = clean.CurrentLine;
            fraction = clean.Fraction;
            // The bar spins until the first row is done and then shows Fraction. Once the phase is
            // Finished it is determinate even if no row was done.
            beginning = clean.Phase != CleanPhase.Finished && clean.DoneCount == 0;
        }
        CleanProgressTitle.Text = title;
        CleanProgressCount.Text = count;
        CleanProgressCurrent.Text = current;
        CleanProgressBar.IsIndeterminate = beginning;
        CleanProgressBar.Value = fraction;
    }

    /// A clean that stopped before it could report. The sheet shows the reason, the free
    /// space the session last knew, how far the run got and how many rows were not tried.
    void ShowCleanStopped(CleanProgress clean, string sentence)
    {
        string resultLine;
        int notTried;
        lock (clean)
        {
            resultLine = clean.ResultLine;
            notTried = clean.NotTried;
        }
        DoneHeading.Text = sentence;
        // Before shows the session's last known free space, or a dash. After is always a dash
        // because no report arrived.
        DoneBefore.Text = Session.FreeBytes is { } was ? FinderSize.Format(was) : "—";
        DoneAfter.Text = "—";
        // Three untried rows add "3 not tried." on its own line; zero adds nothing.
        DoneBody.Text = resultLine + (notTried > 0 ? $"\n{notTried} not tried." : "");
        DonePutBack.Text = "Scan again to see what is still in the tank.";
        CleanProgressCard.Visibility = Visibility.Collapsed;
        QuickDeleteCard.Visibility = Visibility.Collapsed;
        ConfirmCard.Visibility = Visibility.Collapsed;
        DoneCard.Visibility = Visibility.Visible;
        SheetDim.Visibility = Visibility.Visible;
        Session.SetStatus(sentence);
    }

    void ShowDone(CleanReport report)
    {
        // Only a real clean invalidates _disk; a dry run left the disk as it was.
        if (!report.DryRun) _disk.Invalidate();
        // A dry-run receipt lists WouldRemove, a real one lists Removed.
        var rows = report.DryRun ? report.WouldRemove : report.Removed;
        DoneHeading.Text = report.DryRun ? "Dry run. Nothing was deleted." : "Tidy cleaned the tank.";
        long? before = report.FreeBefore ?? Session.FreeBytes;
        // What the engine read first on a real clean; on a dry run the preview projects it
        // from the free space before plus the bytes that would go.
        long? after = report.FreeAfter ?? (report.DryRun && before.HasValue ? before.Value + rows.Sum(row => row.Bytes) : null);
        // With no FreeAfter, a dry run with 10,000 bytes free before and rows of 300 and 200 bytes
        // shows 10,500 after. A real clean without FreeAfter shows a dash.
        DoneBefore.Text = before is { } was ? FinderSize.Format(was) : "—";
        DoneAfter.Text = after is { } now ? FinderSize.Format(now) : "—";
        string body = report.Headline + (report.EstimateLine is { } estimate ? "\n" + estimate : "");
        // Lists at most eight rows, with no count of the rest.
        string shown = rows.Count == 0 ? "Nothing was removed."
            : string.Join("\n", rows.Take(8).Select(row => row.Label + "    " + FinderSize.Format(row.Bytes)));
        // What the engine refused to delete, by name and why.
        string skipped = report.Skipped.Count == 0 ? ""
            : "\n\nSkipped\n" + string.Join("\n", report.Skipped.Take(6).Select(row => row.Label + "  ·  " + row.Reason));
        DoneBody.Text = body + "\n\n" + shown + skipped;
        // An empty FreedNote falls back to the Recycle Bin text.
        DonePutBack.Text = report.FreedNote.Length > 0
            ? report.FreedNote
            : "Put back: your files are in the Recycle Bin. Caches are deleted for good and rebuild themselves.";
        QuickDeleteCard.Visibility = Visibility.Collapsed;
        ConfirmCard.Visibility = Visibility.Collapsed;
        CleanProgressCard.Visibility = Visibility.Collapsed;
        DoneCard.Visibility = Visibility.Visible;
        SheetDim.Visibility = Visibility.Visible;
        // On a dry run the status leads with the heading, so it says nothing was deleted.
        Session.SetStatus(report.DryRun ? $"{DoneHeading.Text} {report.Headline}" : report.Headline);
    }

    void DoneClose_Click(object sender, RoutedEventArgs e) => CloseSheet();

    void CloseSheet()
    {
        // While a clean runs, Cancel and Close do nothing.
        if (_cleaning) return;
        CleanProgressCard.Visibility = Visibility.Collapsed;
        SheetDim.Visibility = Visibility.Collapsed;
        QuickDeleteCard.Visibility = Visibility.Collapsed;
        ConfirmCard.Visibility = Visibility.Collapsed;
        DoneCard.Visibility = Visibility.Collapsed;
    }

    void FillScan(string status, bool indeterminate, string? percent = null,
                  string? eta = null, string? path = null, string? places = null)
    {
        ScanPercent.Text = percent ?? "…";
        ScanEta.Text = eta ?? "";
        ScanBar.IsIndeterminate = indeterminate;
        // "62%" trims to 62 and moves the bar. When the bar is indeterminate or the text won't
        // parse, the bar keeps its old value. The path line falls back to the status.
        if (!indeterminate && percent != null && int.TryParse(percent.TrimEnd('%'), out int value))
            ScanBar.Value = value;
        ScanPath.Text = path ?? status;
        ScanPlaces.Text = places ?? "";
    }

    /// A dry-run receipt built from the rows that could be sent, for the snapshot.
    void ShowPreviewDone()
    {
        // Takes every session row CanSend allows rather than _pending, so no confirmation is
        // needed first.
        var chosen = Session.All.Where(CleanConfirmation.CanSend).ToList();
        var report = new CleanReport
        {
            DryRun = true,
            Deleted = false,
            FreeBefore = Session.FreeBytes,
            FreeAfter = Session.FreeBytes + chosen.Sum(row => row.Realistic),
            WouldRemove = chosen.Select(row => new CleanRow(row.Id, row.DisplayLabel, row.Path ?? "", "preview", row.Realistic)).ToList(),
        };
        ShowDone(report);
    }

    async Task CaptureAsync()
    {
        // Does nothing unless the options allow capture.
        if (!_options.AllowsCapture) return;
        try
        {
            Directory.CreateDirectory(_options.SnapshotDir);
            // The delays give layout and rendering time to settle: 500 ms for the first screen,
            // 400 ms after the theme change.
            await Task.Delay(500);
            await Shoot("scan", scan: true);
            // Each shot inherits the state left by the one before, so the order matters. tank is
            // the expanded map in scope all, list is collapsed, and inside is expanded in scope
            // caches.
            _shotScan = false; _mapExpanded = true; Session.SetScope("all"); Paint();
            await Task.Delay(250); await Shoot("tank");
            _mapExpanded = false; Paint();
            await Task.Delay(200); await Shoot("list");
            _mapExpanded = true; Session.SetScope("caches"); Paint();
            await Task.Delay(200); await Shoot("inside");
            Session.SetScope("all"); _mapExpanded = false; Paint();
            // Clean_Click is called directly with a fresh RoutedEventArgs, and the confirm shot
            // follows it.
            Clean_Click(this, new RoutedEventArgs());
            await Task.Delay(200); await Shoot("confirm");
            ShowPreviewDone();
            await Task.Delay(200); await Shoot("done");
            // _cleaning is never set during capture, so CloseSheet clears the sheet here.
            CloseSheet();
            await ShootCleanProgress(dark: false);
            // The second pass repeats the same steps in dark theme, saving the same names with a
            // dark suffix.
            Root.RequestedTheme = ElementTheme.Dark;
            await Task.Delay(400);
            await Shoot("scan", scan: true, dark: true);
            _shotScan = false; _mapExpanded = true; Session.SetScope("all"); Paint();
            await Task.Delay(250); await Shoot("tank", dark: true);
            _mapExpanded = false; Paint();
            await Task.Delay(200); await Shoot("list", dark: true);
            _mapExpanded = true; Session.SetScope("caches"); Paint();
            await Task.Delay(200); await Shoot("inside", dark: true);
            Session.SetScope("all"); _mapExpanded = false; Paint();
            Clean_Click(this, new RoutedEventArgs());
            await Task.Delay(200); await Shoot("confirm", dark: true);
            ShowPreviewDone();
            await Task.Delay(200); await Shoot("done", dark: true);
            CloseSheet();
            await ShootCleanProgress(dark: true);
            // The ready shot follows a session reset with no row selected. After it the process
            // exits with 0.
            Session.Reset(); _rowId = null; Paint();
            await Task.Delay(200); await Shoot("ready", dark: true);
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            // On any failure the exception text goes to error.txt in the snapshot folder; a failed
            // write is ignored. The process then exits with 1.
            try { File.WriteAllText(Path.Combine(_options.SnapshotDir, "error.txt"), error.ToString()); } catch { }
            Environment.Exit(1);
        }
    }

    /// A dry-run clean captured mid-run. It is built from the capture's own rows, the
    /// same way ShowPreviewDone builds its receipt.
    async Task ShootCleanProgress(bool dark)
    {
        var chosen = Session.All.Where(CleanConfirmation.CanSend).ToList();
        // The row total is at least one even when nothing can be sent. Bytes clamp negatives as
        // FinishCleanAsync does.
        var clean = new CleanProgress(Math.Max(1, chosen.Count), chosen.Sum(row => Math.Max(0, row.Realistic)), dryRun: true);
        // With three rows, the shot shows row 1 done and row 2 of 3 started. With one row it shows
        // only row 1 done. With none, no step is applied, so the bar stays indeterminate.
        if (chosen.Count > 0)
        {
            var first = chosen[0];
            clean.Apply(new ApplyProgress(ApplyPhase.Start, 1, chosen.Count, first.Id, first.DisplayLabel, first.Realistic, null, ""));
            clean.Apply(new ApplyProgress(ApplyPhase.Done, 1, chosen.Count, first.Id, first.DisplayLabel, first.Realistic, true, "dry run"));
        }
        if (chosen.Count > 1)
        {
            var second = chosen[1];
            clean.Apply(new ApplyProgress(ApplyPhase.Start, 2, chosen.Count, second.Id, second.DisplayLabel, second.Realistic, null, ""));
        }
        // No timer starts for this shot; ShowCleanProgress fills the card once from _clean.
        // Clearing _clean afterwards leaves any later tick with nothing to paint.
        _clean = clean;
        ShowCleanProgress();
        await Task.Delay(200); await Shoot("progress", dark: dark);
        _clean = null; CloseSheet();
    }

    async Task Shoot(string name, bool scan = false, bool dark = false)
    {
        FitSnapshotWindow();
        // _shotScan records whether this shot is of the scan screen, and CaptureAsync sets it back
        // to false after the scan shot.
        _shotScan = scan;
        if (scan)
        {
            // Filled as if a scan is walking, so the words and the bar are on the shot.
            _mapExpanded = false;
            FillScan("Now looking in C:\\Users\\Tidy\\AppData\\Local", indeterminate: false,
                     percent: "62%", eta: "About 4 seconds left",
                     path: "C:\\Users\\Tidy\\AppData\\Local\\npm-cache",
                     places: "C:\\Users\\Tidy\\AppData\\Local\\pip\\Cache");
            Paint();
        }
        else
        {
            Paint();
        }
        // Forces layout at once, then waits 150 ms for rendering before the window is saved.
        Root.UpdateLayout();
        await Task.Delay(150);
        string suffix = dark ? "dark" : "light";
        var hwnd = WindowNative.GetWindowHandle(this);
        // The file name pairs the screen with its theme, as in list-dark.png.
        await WindowShot.SaveAsync(Root, hwnd, Path.Combine(_options.SnapshotDir, $"{name}-{suffix}.png"));
    }
}
