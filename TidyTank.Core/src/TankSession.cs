using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace TidyTank;

/// <summary>
/// The shell's source of truth. It turns engine events into rows,
/// picks a scope and a query, and decides whether a tick can happen —
/// all without a GPU, so it can be measured and tested anywhere.
/// </summary>
public sealed class TankSession : INotifyPropertyChanged
{
    private const string Idle = "Nothing is deleted until you choose Clean the tank.";
    private const string ScanDone = "Scan finished. Nothing is deleted until you choose Clean the tank.";

    /// <summary>
    /// _all holds every reported row in arrival order, and ticks live on these rows. Rows is only a
    /// filtered, sorted view of it, so ticks survive scope and search changes.
    /// </summary>
    private readonly List<TankRow> _all = [];
    /// <summary>
    /// Property names queued during a batch, each once, in the order first raised. ApplyBatch
    /// flushes them.
    /// </summary>
    private readonly List<string> _batchedNames = [];
    private bool _batching;
    /// <summary>
    /// Set when Rebuild is asked for during a batch, so the list is rebuilt once at the end instead
    /// of once per event.
    /// </summary>
    private bool _rebuildPending;
    private string _query = "";
    private string _status = Idle;
    private string? _warning;

    public TankSession()
    {
        Rows = new ObservableCollection<TankRow>();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? BatchApplied;

    /// <summary>Visible rows after scope, search, and sort.</summary>
    public ObservableCollection<TankRow> Rows { get; }

    /// <summary>Every row the engine reported.</summary>
    public IReadOnlyList<TankRow> All => _all;

    /// <summary>Scope button currently active; <c>all</c> shows every row.</summary>
    public string Scope { get; private set; } = "all";

    /// <summary>True only when the Virtual machines scope is chosen.</summary>
    public bool ShowVms { get; private set; }

    /// <summary>True while reading fixture data instead of a real disk.</summary>
    public bool IsSample { get; private set; }

    /// <summary>Engine implementation name from <c>hello.engine</c>.</summary>
    public string EngineName { get; private set; } = "";

    /// <summary>Subtitle under the window title: sample notice or engine name.</summary>
    public string Subtitle { get; private set; } = "";

    /// <summary>Engine version from <c>hello.version</c>.</summary>
    public string EngineVersion { get; private set; } = "";

    /// <summary>Lister name from <c>hello.lister</c>.</summary>
    public string Lister { get; private set; } = "";

    /// <summary>Label on the tank volume.</summary>
    public string VolumeName { get; private set; } = "This disk";

    /// <summary>Bytes free on the volume, when known.</summary>
    public long? FreeBytes { get; private set; }

    /// <summary>Total bytes on the volume, when known.</summary>
    public long? TotalBytes { get; private set; }

    /// <summary>Always false; the shell never shows a delete control.</summary>
    public bool DeleteEnabled { get; private set; }

    /// <summary>Always true: dry run is the default.</summary>
    public bool DryRunDefault { get; private set; } = true;

    /// <summary>Ticked rows with a non-zero size.</summary>
    public int ConfirmCount => _all.Count(CleanConfirmation.CanSend);

    /// <summary>Count shown and typed on the confirm button.</summary>
    public string ConfirmToken => ConfirmCount.ToString(CultureInfo.InvariantCulture);

    /// <summary>Number of ticked rows.</summary>
    public int TickedCount { get; private set; }

    /// <summary>Ticked rows summed by realistic size.</summary>
    public long TickedBytes { get; private set; }

    /// <summary>Clean the tank total: "Clean the tank: n · size".</summary>
    public string TallyText { get; private set; } = "Clean the tank: 0 · 0 B";

    /// <summary>Fresh water total: "Free space — → — after" until a volume exists.</summary>
    public string FreshWaterText { get; private set; } = "Free space — → — after";

    /// <summary>Proportions of the volume for the tank picture.</summary>
    public TideParts Tide { get; private set; } = TideParts.From(null, null, 0L, 0L);

    /// <summary>Free space now, or a dash when unknown.</summary>
    public string FreshNowText => FreeBytes is { } free ? FinderSize.Format(free) : "—";

    /// <summary>Free space after cleaning the ticked rows, or a dash when unknown.</summary>
    public string AfterText =>
        FreeBytes is { } free ? FinderSize.Format(free + Math.Max(0L, TickedBytes)) : "—";

    /// <summary>Ticked bytes, never negative.</summary>
    public string BackText => FinderSize.Format(Math.Max(0L, TickedBytes));

    /// <summary>Volume total such as <c>of 125.8 GB</c>, when the disk size is known.</summary>
    public string OfDiskText =>
        TotalBytes is { } total ? "of " + FinderSize.Format(total) : "";

    /// <summary>
    /// Volume context line: name · optional total · optional free space.
    /// </summary>
    public string VolumeLine
    {
        get
        {
            var total = TotalBytes is { } t ? " · " + FinderSize.Format(t) : "";
            var free = FreeBytes is { } f ? " · free space " + FinderSize.Format(f) : "";
            return VolumeName + total + free;
        }
    }

    /// <summary>Warning raised when the engine reports deletes; null when there is none.</summary>
    public string? Warning => _warning;

    /// <summary>Search text; empty matches every visible row.</summary>
    public string Query
    {
        get => _query;
        set
        {
            // Null is stored as empty, so neither the equality check nor the filter sees null.
            var next = value ?? "";
            if (next == _query) return;
            _query = next;
            Rebuild();
            Changed(nameof(Query));
        }
    }

    /// <summary>One-line status at the bottom of the banner and read-back.</summary>
    public string Status
    {
        get => _status;
        private set
        {
            if (_status == value) return;
            _status = value;
            Changed(nameof(Status));
            // Scanning reads Status while Outcome is NotStarted, so a status change can flip it.
            Changed(nameof(Scanning));
        }
    }

    /// <summary>
    /// Progress can arrive before BeginScan. While NotStarted, a status that starts with "Tidy is
    /// looking" (set by a progress event) counts as scanning.
    /// </summary>
    public bool Scanning =>
        Outcome == ScanOutcome.Scanning ||
        (Outcome == ScanOutcome.NotStarted && Status.StartsWith("Tidy is looking", StringComparison.Ordinal));

    public ScanOutcome Outcome { get; private set; } = ScanOutcome.NotStarted;

    /// <summary>Whether a scan has ever run in this app session.</summary>
    public bool HasScanned => Outcome != ScanOutcome.NotStarted;

    /// <summary>True when the last scan was cancelled; earlier finds stay but more is hidden right now.</summary>
    public bool Partial { get; private set; }

    /// <summary>One plain line of what the engine said, when it could not finish. Null otherwise.</summary>
    public string? ErrorText { get; private set; }

    /// <summary>Constant trust line under the tank; safe and ask labels stay readable here.</summary>
    public string SafetyLine =>
        "Safe may start ticked. Ask never does. Report and Blocked stay on disk. Your files go to the Recycle Bin.";

    /// <summary>Label of the selected row, or the empty prompt.</summary>
    public string SelectedLabel => Selected?.DisplayLabel ?? "Select a row";

    /// <summary>What it is: the selected row's meaning, or an empty prompt.</summary>
    public string SelectedWhat => Selected?.What ?? "Select a row or a part of the disk map. Tidy explains what it is, what happens if it goes, and how it comes back.";

    /// <summary>What happens if it goes, or an empty string when nothing is selected.</summary>
    public string SelectedHappens => Selected?.WhatHappens ?? "";

    /// <summary>How it comes back, or an empty string when nothing is selected.</summary>
    public string SelectedHowBack => Selected?.HowBack ?? "";

    /// <summary>Exact path behind the name, for the reveal button.</summary>
    public string SelectedPath => Selected?.Path ?? "";

    /// <summary>Safety badge that explains why this row can or cannot be ticked.</summary>
    public string SelectedBadge => Selected?.Badge ?? "";

    /// <summary>True when there is a real path to show and reveal.</summary>
    public bool CanReveal => !string.IsNullOrWhiteSpace(Selected?.Path);

    /// <summary>Row behind the stripe or map gesture, or null with none selected.</summary>
    public TankRow? Selected { get; private set; }

    /// <summary>Exact clean request after confirmation; null until confirmed.</summary>
    public CleanRequest? LastClean { get; private set; }

    public void SetStatus(string status) => Status = status;

    /// <summary>Sets the volume label unless it is empty or unchanged.</summary>
    public void SetVolumeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name == VolumeName) return;
        VolumeName = name;
        Changed(nameof(VolumeName));
        Changed(nameof(VolumeLine));
    }

    /// <summary>Called when a scan is launched. Clears the previous pass's outcome so old numbers do not linger.</summary>
    public void BeginScan()
    {
        Partial = false;
        ErrorText = null;
        SetOutcome(ScanOutcome.Scanning);
        Changed(nameof(Partial));
        Changed(nameof(ErrorText));
    }

    /// <summary>The Stop control: an honest partial, never a fake finished report.</summary>
    public void MarkPartial()
    {
        // Stop after the scan has ended changes nothing, so a finished or failed result is never
        // relabelled as cancelled.
        if (Outcome is ScanOutcome.Finished or ScanOutcome.Failed) return;
        Partial = true;
        SetOutcome(ScanOutcome.Cancelled);
        Status = "Scan cancelled. Nothing was deleted.";
        Changed(nameof(Partial));
    }

    /// <summary>One plain English line, never a crash. Keeps everything already found on screen.</summary>
    public void MarkFailed(string? message)
    {
        // Whitespace and line breaks collapse to single spaces. A null or blank message gets the
        // generic line.
        ErrorText = OneLine(message).Length == 0 ? "The engine reported an error." : OneLine(message);
        SetOutcome(ScanOutcome.Failed);
        Status = ErrorText;
        Changed(nameof(ErrorText));
    }

    public void EndScan()
    {
        // An engine that stops while still Scanning, with no done, ready or error event, is
        // reported as failed. Cancelled and Finished are left as they are.
        if (Outcome == ScanOutcome.Scanning) MarkFailed("The engine stopped before it finished.");
    }

    private void SetOutcome(ScanOutcome outcome)
    {
        if (Outcome == outcome) return;
        Outcome = outcome;
        Changed(nameof(Outcome));
        Changed(nameof(Scanning));
        Changed(nameof(HasScanned));
    }

    /// <summary>Clears the tank back to its idle state before a new run.</summary>
    public void Reset()
    {
        _all.Clear();
        Selected = null;
        LastClean = null;
        _warning = null;
        FreeBytes = null;
        TotalBytes = null;
        EngineName = "";
        IsSample = false;
        Subtitle = "";
        Partial = false;
        ErrorText = null;
        // Scope, Query, VolumeName, EngineVersion and Lister are not cleared here, so they carry
        // over into the next run.
        SetOutcome(ScanOutcome.NotStarted);
        Changed(nameof(Partial));
        Changed(nameof(ErrorText));
        // Rebuild on the empty list also runs Recalc, which zeroes the tally and raises its
        // notices.
        Rebuild();
        // Select(null) raises every Selected notice; clearing Selected above does not.
        Select(null);
        Changed(nameof(Warning));
        Changed(nameof(FreeBytes));
        Changed(nameof(TotalBytes));
        Changed(nameof(LastClean));
        Changed(nameof(EngineName));
        Changed(nameof(Subtitle));
        Changed(nameof(IsSample));
        Status = Idle;
    }

    /// <summary>Folds one engine event into the rows and the tally.</summary>
    public void Apply(EngineEvent ev)
    {
        switch (ev.Type)
        {
            case "hello":
                EngineName = JsonRead.String(ev.Body, "engine") ?? "";
                EngineVersion = JsonRead.String(ev.Body, "version") ?? "";
                Lister = JsonRead.String(ev.Body, "lister") ?? "";
                var backend = JsonRead.String(ev.Body, "backend") ?? "";
                // Only a backend of "mock", in any case, marks sample data.
                IsSample = backend.Equals("mock", StringComparison.OrdinalIgnoreCase);
                Subtitle = IsSample
                    ? "Sample data · nothing is deleted"
                    : EngineName;
                // The engine's flag only raises a warning. The two lines below force the shell's
                // own settings whatever the engine said.
                if (JsonRead.Bool(ev.Body, "delete_enabled")) _warning = "The backend said deletes are enabled. This shell will not delete.";
                DeleteEnabled = false;
                DryRunDefault = true;
                Status = IsSample
                    ? "Sample data. Nothing is deleted."
                    : string.IsNullOrEmpty(EngineName)
                        ? Idle
                        : "Tidy is using " + EngineName + ". Nothing is deleted until you choose Clean the tank.";
                Changed(nameof(EngineName));
                Changed(nameof(Subtitle));
                Changed(nameof(IsSample));
                Changed(nameof(EngineVersion));
                Changed(nameof(Lister));
                Changed(nameof(DeleteEnabled));
                Changed(nameof(DryRunDefault));
                Changed(nameof(Warning));
                break;
            case "volume":
                // A missing name keeps the previous label.
                VolumeName = JsonRead.String(ev.Body, "name") ?? VolumeName;
                // An absent key leaves the earlier value. Only a key that is present replaces it.
                if (JsonRead.Has(ev.Body, "free"))
                    FreeBytes = JsonRead.NullableInt64(ev.Body, "free");
                if (JsonRead.Has(ev.Body, "total"))
                    TotalBytes = JsonRead.NullableInt64(ev.Body, "total");
                // Recalc runs first because the free-space text, the tide and the volume line
                // depend on the new numbers.
                Recalc();
                Changed(nameof(VolumeName));
                Changed(nameof(FreeBytes));
                Changed(nameof(TotalBytes));
                break;
            case "progress":
                // The real scanner speaks in places; the fixture still speaks
                // in files and folders. Show whichever this engine actually has.
                var place = JsonRead.String(ev.Body, "place");
                if (!string.IsNullOrWhiteSpace(place))
                {
                    Status = "Tidy is looking… " + place;
                    break;
                }
                var files = JsonRead.Int64(ev.Body, "files");
                var dirs = JsonRead.Int64(ev.Body, "dirs");
                // Counts use invariant grouping, so 12345 files shows as "12,345" whatever the
                // system locale.
                Status = $"Tidy is looking… {files.ToString("N0", CultureInfo.InvariantCulture)} files, {dirs.ToString("N0", CultureInfo.InvariantCulture)} folders";
                break;
            case "first":
                // Rows from "first" are placeholders. Once a real item has arrived, a late "first"
                // is ignored.
                if (_all.Exists(row => !row.Provisional)) break;
                Replace(TankRow.FromScan(ev.Body, provisional: true));
                break;
            case "item":
                // The first real item drops every placeholder. An item whose Id is already present
                // replaces that row in place, so a repeated Id never adds a second row.
                _all.RemoveAll(row => row.Provisional);
                var item = TankRow.FromItem(ev);
                var existing = _all.FindIndex(row => row.Id == item.Id);
                if (existing >= 0) _all[existing] = item;
                else _all.Add(item);
                Rebuild();
                break;
            case "ready":
            case "done":
                if (JsonRead.Bool(ev.Body, "deleted")) _warning = "The report says something was deleted. This shell did not request a delete.";
                // With real rows on hand they are kept and only the totals refresh. Otherwise the
                // summary in this event becomes the rows.
                if (_all.Exists(row => !row.Provisional))
                    Recalc();
                else
                    Replace(TankRow.FromScan(ev.Body, provisional: false));
                var note = OneLine(JsonRead.String(ev.Body, "engine_note"));
                // A done after Stop stays Cancelled, so the partial state is kept.
                if (Outcome != ScanOutcome.Cancelled) SetOutcome(ScanOutcome.Finished);
                // A warning outranks both the finished line and any engine note.
                Status = !string.IsNullOrEmpty(_warning)
                    ? _warning
                    : note.Length == 0
                        ? ScanDone
                        : ScanDone + " " + note;
                Changed(nameof(Warning));
                break;
            case "error":
                // One plain English line, keeps everything already found.
                MarkFailed(JsonRead.String(ev.Body, "error") ?? JsonRead.String(ev.Body, "message"));
                break;
        }
    }

    /// <summary>Folds each event in turn.</summary>
    public void ApplyAll(IEnumerable<EngineEvent> events)
    {
        foreach (var ev in events) Apply(ev);
    }

    /// <summary>
    /// Folds a drained batch and rebuilds the visible list once at the end.
    /// Property change notices are raised once each after the batch.
    /// </summary>
    /// <param name="events">Engine events drained from the background worker.</param>
    public void ApplyBatch(IReadOnlyList<EngineEvent> events)
    {
        // While this is set, Rebuild and Changed only record what is needed. Nothing reaches the
        // UI until the flush below.
        _batching = true;
        try
        {
            foreach (var ev in events) Apply(ev);
            // Rebuilt while still batching, so the rebuild's own notices join the queue.
            if (_rebuildPending) RebuildNow();
        }
        finally
        {
            // Flags are cleared even if an event throws. In that case the queued names stay and go
            // out with the next batch.
            _batching = false;
            _rebuildPending = false;
        }

        // Copy and clear before raising, so a handler that starts another batch finds an empty
        // queue.
        var names = _batchedNames.ToArray();
        _batchedNames.Clear();
        foreach (var name in names) Changed(name);
        BatchApplied?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Switches scope; empty or null selects All.</summary>
    public void SetScope(string? scope)
    {
        // Any non-blank scope is kept as given. Only the Virtual machines check ignores case.
        Scope = string.IsNullOrWhiteSpace(scope) ? "all" : scope;
        ShowVms = string.Equals(Scope, "vms", StringComparison.OrdinalIgnoreCase);
        Rebuild();
        Changed(nameof(Scope));
        Changed(nameof(ShowVms));
    }

    /// <summary>A number key picks a scope; 0 shows every row.</summary>
    /// <returns>True when the character matched a scope button.</returns>
    public bool ApplyKey(char key)
    {
        // 0 is handled before the bar, so no group can take it. Otherwise the first group with
        // this key wins.
        if (key == '0')
        {
            SetScope("all");
            return true;
        }
        foreach (var group in FilterGroups.Bar)
        {
            if (group.Key != key) continue;
            SetScope(group.Id);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The gate. A Safe row toggles freely. An Ask row toggles once
    /// someone has checked it. Everything else is refused.
    /// </summary>
    /// <returns>What happened.</returns>
    public ToggleIntent TryToggle(string id)
    {
        var row = _all.Find(candidate => candidate.Id == id);
        if (row is null || !row.CanToggle) return ToggleIntent.Refused;
        // Ticking an Ask row is refused here with no change, but unticking one is allowed. An
        // unknown id or a row that cannot toggle is refused.
        if (!row.Ticked && row.Tier == SafetyTier.Ask) return ToggleIntent.NeedsCheck;
        row.Ticked = !row.Ticked;
        // Rebuild re-sorts and re-totals, because a tick changes the tally.
        Rebuild();
        return row.Ticked ? ToggleIntent.Ticked : ToggleIntent.Unticked;
    }

    /// <summary>
    /// Ticks a row the consent step has checked. Separate from
    /// <see cref="TryToggle"/> so an unreviewed Ask row still cannot tick.
    /// </summary>
    /// <returns>True when the row was eligible.</returns>
    public bool ConfirmTick(string id)
    {
        var row = _all.Find(candidate => candidate.Id == id);
        // Skips the Ask check but still honours CanToggle. It only ever ticks; an already ticked
        // row returns true without a rebuild.
        if (row is null || !row.CanToggle) return false;
        if (!row.Ticked)
        {
            row.Ticked = true;
            Rebuild();
        }
        return true;
    }

    /// <summary>
    /// Applies the engine's answer to a real clean: the rows that were
    /// removed leave the tank, the volume is re-read, and nothing else moves.
    /// Called only after a non-dry clean the engine reported finished.
    /// </summary>
    /// <param name="report">The engine's report.</param>
    /// <returns>How many rows left.</returns>
    public int ApplyClean(CleanReport report)
    {
        // A dry run removes nothing and leaves the volume figures alone.
        if (report.DryRun) return 0;
        // Blank ids are dropped so they cannot match a row. Matching is ordinal.
        var gone = report.Removed.Select(row => row.Id).Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);
        var removed = _all.RemoveAll(row => gone.Contains(row.Id));
        // Free space changes only when the report carries a figure.
        if (report.FreeAfter is { } free)
        {
            FreeBytes = free;
            Changed(nameof(FreeBytes));
        }
        // A removed selection is cleared so the read-back never describes a row that has left the
        // tank.
        if (Selected is not null && gone.Contains(Selected.Id)) Select(null);
        Rebuild();
        // Never show a negative byte count.
        var freed = report.Freed ?? report.Removed.Sum(row => Math.Max(0L, row.Bytes));
        Status = $"Freed {FinderSize.Format(freed)} · {removed.ToString(CultureInfo.InvariantCulture)} removed.";
        return removed;
    }

    /// <summary>Selects a row for the reveal button and the read-back.</summary>
    public void Select(string? id)
    {
        // An id not in the tank selects nothing. Every notice is raised even when the selection
        // did not change.
        Selected = id is null ? null : _all.Find(row => row.Id == id);
        Changed(nameof(Selected));
        Changed(nameof(SelectedLabel));
        Changed(nameof(SelectedWhat));
        Changed(nameof(SelectedHappens));
        Changed(nameof(SelectedHowBack));
        Changed(nameof(SelectedPath));
        Changed(nameof(SelectedBadge));
        Changed(nameof(CanReveal));
    }

    /// <summary>
    /// The last gate before cleaning. Count match alone is not
    /// enough. <paramref name="confirmedByUser"/> must come from a deliberate
    /// press of the corner button, never from the engine or a canned actor.
    /// </summary>
    /// <returns>What happened.</returns>
    public ConfirmResult TryConfirm(
        string typed,
        bool dryRun = true,
        bool confirmedByUser = false,
        bool quickDelete = false)
    {
        var sendable = _all.Where(CleanConfirmation.CanSend).ToList();
        // The empty case is checked first, so it is reported even without a confirming press.
        if (sendable.Count <= 0)
        {
            Status = "Nothing ticked yet. The tank stays as it is.";
            return ConfirmResult.NothingTicked;
        }
        var needTyped = CleanConfirmation.NeedsTypedCount(sendable, dryRun, quickDelete);
        // The press is always required; the typed count is required only when NeedsTypedCount says
        // so. Both failures return Mismatch and leave any earlier LastClean in place.
        if (!confirmedByUser ||
            needTyped && !CleanConfirmation.Matches(typed, sendable.Count))
        {
            Status = "Cancelled. Nothing deleted.";
            return ConfirmResult.Mismatch;
        }
        // The token is the sendable count, since ConfirmCount uses the same CanSend filter. The
        // total is realistic size summed over the sent rows: rows of 100, 200 and 300 bytes give
        // token "3" and total 600.
        LastClean = new CleanRequest(
            ConfirmToken,
            sendable
                .Select(row => new CleanTarget(row.Id, row.DisplayLabel, row.Path, row.Category, row.Kind, row.Realistic))
                .ToList(),
            sendable.Sum(row => row.Realistic),
            dryRun,
            ConfirmedByUser: true);
        // A dry run still builds the request; only the status wording differs.
        Status = dryRun
            ? "Dry run confirmed. Nothing was deleted."
            : "Confirmed. The backend will clean only this list.";
        Changed(nameof(LastClean));
        return ConfirmResult.Accepted;
    }

    /// <summary>Read-back of what will be cleaned and why.</summary>
    public IReadOnlyList<string> TickedLines() =>
        _all
            .Where(row => row.Ticked)
            .OrderByDescending(row => row.Realistic)
            .ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .Select(row => row.Label + " — " + FinderSize.Format(row.Realistic))
            .ToList();

    /// <summary>
    /// Swaps the whole tank, dropping rows and their ticks.
    /// </summary>
    private void Replace(IReadOnlyList<TankRow> rows)
    {
        _all.Clear();
        _all.AddRange(rows);
        Rebuild();
    }

    private void Rebuild()
    {
        if (_batching)
        {
            _rebuildPending = true;
            return;
        }
        RebuildNow();
    }

    private void RebuildNow()
    {
        // Labels are disambiguated across every row, not only the visible ones.
        RowLabels.Disambiguate(_all);
        // Largest realistic size first. Equal sizes fall back to label, ignoring case.
        var rows = _all
            .Where(Passes)
            .OrderByDescending(row => row.Realistic)
            .ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Clear then re-add raises a reset and one add per row on the collection.
        Rows.Clear();
        foreach (var row in rows) Rows.Add(row);
        // A selection whose row left the tank moves to the row that took its Id, or clears.
        if (Selected is not null && !_all.Contains(Selected)) Select(Selected.Id);
        Recalc();
    }

    private bool Passes(TankRow row) => TankListModel.Passes(row, Scope, _query);

    private void Recalc()
    {
        // Clean the tank sums the ticked rows across every scope.
        TickedCount = _all.Count(row => row.Ticked);
        // TickedBytes sums Realistic without clamping. The display texts clamp it, and the map
        // total clamps each row at zero.
        TickedBytes = _all.Where(row => row.Ticked).Sum(row => row.Realistic);
        var total = _all.Sum(row => Math.Max(0L, row.Realistic));
        TallyText = "Clean the tank: " + TickedCount.ToString(CultureInfo.InvariantCulture) + " · " + FinderSize.Format(TickedBytes);
        // With 10,000 bytes free and 2,000 ticked, this reads free 10,000 then up to 12,000 after.
        FreshWaterText = FreeBytes is { } free
            ? "Free space " + FinderSize.Format(free) + " → up to " + FinderSize.Format(free + Math.Max(0L, TickedBytes)) + " after"
            : "Free space — → — after";
        Tide = TideParts.From(TotalBytes, FreeBytes, TickedBytes, total);
        Changed(nameof(TickedCount));
        Changed(nameof(TickedBytes));
        Changed(nameof(TallyText));
        Changed(nameof(FreshWaterText));
        Changed(nameof(Tide));
        // ConfirmToken is raised here because ticks change the count it shows.
        Changed(nameof(ConfirmCount));
        Changed(nameof(ConfirmToken));
        Changed(nameof(FreshNowText));
        Changed(nameof(AfterText));
        Changed(nameof(BackText));
        Changed(nameof(OfDiskText));
        Changed(nameof(VolumeLine));
    }

    /// <summary>
    /// A null separator splits on any whitespace, so "disk\n  busy\t" becomes "disk busy". Null
    /// gives "".
    /// </summary>
    private static string OneLine(string? text) =>
        string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private void Changed(string name)
    {
        if (_batching)
        {
            // Each name is queued once and keeps the order it was first raised in.
            if (!_batchedNames.Contains(name)) _batchedNames.Add(name);
            return;
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
