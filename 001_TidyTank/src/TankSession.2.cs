using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TidyTank;

/// <summary>
/// Holds one clean-up session; every setter that changes a shown value raises PropertyChanged for
/// it and for each value derived from it.
/// </summary>
public sealed class TankSession : INotifyPropertyChanged
{
    /// <summary>
    /// All known rows, unfiltered; Rows is only the filtered and sorted view rebuilt from this
    /// list.
    /// </summary>
    private readonly List<TankRow> _all = [];
    private string _query = "";
    private string _status = "Dry run. Nothing is deleted.";
    private string? _warning;

    public string Scope { get; private set; } = "all";
    public string EngineName { get; private set; } = "";
    public string Subtitle { get; private set; } = "Dry run";
    public string EngineVersion { get; private set; } = "";
    public string Lister { get; private set; } = "";
    public string VolumeName { get; private set; } = "This disk";
    public bool DryRunDefault { get; private set; } = true;

    public string TallyText { get; private set; } = "Clean the tank: 0 · 0 B";
    public string FreshWaterText { get; private set; } = "Fresh water — → — after";
    public TideParts Tide { get; private set; } = TideParts.From(null, null, 0, 0);

    public TankSession()
    {
        Rows = [];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<TankRow> Rows { get; }
    public IReadOnlyList<TankRow> All => _all;

    public bool ShowVms { get; private set; }
    public bool IsSample { get; private set; }
    public long? FreeBytes { get; private set; }
    public long? TotalBytes { get; private set; }
    public bool DeleteEnabled { get; private set; }
    public int TickedCount { get; private set; }
    public long TickedBytes { get; private set; }
    public TankRow? Selected { get; private set; }
    public CleanRequest? LastClean { get; private set; }
    public string? Warning => _warning;

    public string FreshNowText => FreeBytes is { } free ? FinderSize.Format(free) : "—";

    /// <summary>
    /// Negative ticked totals count as zero, so the after figure never drops below the free figure.
    /// </summary>
    public string AfterText => FreeBytes is { } free
        ? FinderSize.Format(free + Math.Max(0L, TickedBytes))
        : "—";

    public string BackText => FinderSize.Format(Math.Max(0L, TickedBytes));

    public string OfDiskText => TotalBytes is { } total ? "of " + FinderSize.Format(total) : "";

    public string VolumeLine
    {
        get
        {
            var total = TotalBytes is { } amount ? " · " + FinderSize.Format(amount) : "";
            var free = FreeBytes is { } water ? " · fresh water " + FinderSize.Format(water) : "";
            return VolumeName + total + free;
        }
    }

    /// <summary>
    /// Scanning is read from the status text, so the progress wording must keep this exact prefix.
    /// </summary>
    public bool Scanning => Status.StartsWith("Tidy is looking", StringComparison.Ordinal);

    public string SafetyLine =>
        "Safe may start ticked. Ask never does. Report and Blocked stay on disk. Your files go to the Recycle Bin.";

    public string SelectedHappens => Selected?.WhatHappens ?? "";
    public string SelectedHowBack => Selected?.HowBack ?? "";
    public string SelectedPath => Selected?.Path ?? "";
    public string SelectedBadge => Selected?.Badge ?? "";
    public bool CanReveal => !string.IsNullOrWhiteSpace(Selected?.Path);

    public string Query
    {
        get => _query;
        set
        {
            var next = value ?? "";
            // Setting the same query again skips the rebuild; null is stored as an empty query.
            if (next == _query) return;
            _query = next;
            Rebuild();
            Changed(nameof(Query));
        }
    }

    public string Status
    {
        get => _status;
        private set
        {
            if (_status == value) return;
            _status = value;
            Changed(nameof(Status));
            // Scanning derives from Status, so both are raised together.
            Changed(nameof(Scanning));
        }
    }

    /// <summary>
    /// Counts rows CleanConfirmation.CanSend accepts, which may differ from TickedCount.
    /// </summary>
    public int ConfirmCount => _all.Count(CleanConfirmation.CanSend);
    public string ConfirmToken => ConfirmCount.ToString(CultureInfo.InvariantCulture);
    public string SelectedLabel => Selected?.DisplayLabel ?? "Select a row";

    public string SelectedWhat =>
        Selected is { } selected
            ? selected.What
            : "Select a row or a part of the disk map. Tidy explains what it is, what happens if it goes, and how it comes back.";

    public void SetStatus(string status) => Status = status;

    /// <summary>
    /// Returns the session to its empty dry-run state; scope, query, volume name and engine version
    /// are kept.
    /// </summary>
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
        Subtitle = "Dry run";
        Rebuild();
        // Select(null) raises every Selected-derived property; setting Selected alone would not.
        Select(null);
        Changed(nameof(Warning));
        Changed(nameof(FreeBytes));
        Changed(nameof(TotalBytes));
        Changed(nameof(LastClean));
        Changed(nameof(EngineName));
        Changed(nameof(Subtitle));
        Changed(nameof(IsSample));
        Status = "Dry run. Nothing is deleted.";
    }

    /// <summary>
    /// Events arrive by type name; an unknown type is ignored without changing state.
    /// </summary>
    public void Apply(EngineEvent ev)
    {
        switch (ev.Type)
        {
            case "hello":
                EngineName = JsonRead.String(ev.Body, "engine") ?? "";
                EngineVersion = JsonRead.String(ev.Body, "version") ?? "";
                Lister = JsonRead.String(ev.Body, "lister") ?? "";
                var backend = JsonRead.String(ev.Body, "backend") ?? "";
                IsSample = backend.Equals("mock", StringComparison.OrdinalIgnoreCase);
                Subtitle = IsSample
                    ? "Sample data · dry run"
                    : string.IsNullOrEmpty(EngineName) ? "Dry run" : EngineName + " · dry run";
                // A backend claiming delete support only raises a warning; DeleteEnabled is forced
                // false below either way.
                var canDelete = JsonRead.Bool(ev.Body, "delete_enabled", false);
                if (canDelete)
                {
                    _warning = "The backend said deletes are enabled. This shell will not delete.";
                }

                DeleteEnabled = false;
                DryRunDefault = true;
                Status = IsSample
                    ? "Sample data. Dry run. Nothing is deleted."
                    : string.IsNullOrEmpty(EngineName)
                        ? "Dry run.": "Tidy is using " + EngineName + ". Dry run.";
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
                VolumeName = JsonRead.String(ev.Body, "name") ?? VolumeName;
                // Free and total change only when the key is present, so a partial volume event
                // keeps the earlier figure, while an explicit null clears it.
                if (JsonRead.Has(ev.Body, "free")) FreeBytes = JsonRead.NullableInt64(ev.Body, "free");
                if (JsonRead.Has(ev.Body, "total")) TotalBytes = JsonRead.NullableInt64(ev.Body, "total");
                Recalc();
                Changed(nameof(VolumeName));
                Changed(nameof(FreeBytes));
                Changed(nameof(TotalBytes));
                break;

            case "progress":
                var files = JsonRead.Int64(ev.Body, "files", 0L);
                var dirs = JsonRead.Int64(ev.Body, "dirs", 0L);
                Status = "Tidy is looking… " + files.ToString("N0", CultureInfo.InvariantCulture)
                    + " files, " + dirs.ToString("N0", CultureInfo.InvariantCulture) + " folders";
                break;

            case "first":
                // A provisional "first" list is shown only while no real item has arrived; once
                // one has, later "first" events are dropped.
                if (_all.Exists(r => !r.Provisional)) break;
                Replace(TankRow.FromScan(ev.Body, true));
                break;

            case "item":
                // The first real item clears every provisional row, so provisional and real rows
                // never mix.
                _all.RemoveAll(r => r.Provisional);
                var item = TankRow.FromItem(ev);
                var index = _all.FindIndex(r => r.Id == item.Id);
                // An item with an existing Id replaces that row in place instead of adding a
                // duplicate.
                if (index >= 0) _all[index] = item;
                else _all.Add(item);
                Rebuild();
                break;

            case "ready":
            case "done":
                if (JsonRead.Bool(ev.Body, "deleted", false))
                {
                    _warning = "The report says something was deleted. This shell did not request a delete.";
                }
                // With no real items the final event's own list replaces whatever is shown;
                // otherwise only the totals are refreshed.
                if (!_all.Exists(r => !r.Provisional))
                {
                    Replace(TankRow.FromScan(ev.Body, false));
                }
                else
                {
                    Recalc();
                }

                // A warning, from this event or an earlier one, takes over the status line instead
                // of the finished message.
                Status = string.IsNullOrEmpty(_warning) ? "Dry run finished. Nothing was deleted." : _warning;
                Changed(nameof(Warning));
                break;

            case "error":
                Status = JsonRead.String(ev.Body, "error") ?? "The backend reported an error.";
                break;
        }
    }

    public void ApplyAll(IEnumerable<EngineEvent> events)
    {
        foreach (var ev in events) Apply(ev);
    }

    public void SetScope(string scope)
    {
        // Blank scope falls back to "all"; ShowVms turns on only when the scope itself is "vms",
        // which hides vms rows under "all".
        Scope = string.IsNullOrWhiteSpace(scope) ? "all" : scope;
        ShowVms = string.Equals(Scope, "vms", StringComparison.OrdinalIgnoreCase);
        Rebuild();
        Changed(nameof(Scope));
        Changed(nameof(ShowVms));
    }

    public bool ApplyKey(char key)
    {
        // Key 0 always means all; other keys come from the filter bar, and an unmatched key
        // returns false.
        if (key == '0')
        {
            SetScope("all");
            return true;
        }

        foreach (var group in FilterGroups.Bar)
            if (group.Key == key)
            {
                SetScope(group.Id);
                return true;
            }

        return false;
    }

    public bool TryToggle(string id)
    {
        var row = _all.Find(candidate => candidate.Id == id);
        // Rows that cannot be toggled are left alone and false is returned, as for an unknown Id.
        if (row is null || !row.CanToggle) return false;
        row.Ticked = !row.Ticked;
        Rebuild();
        return true;
    }

    public void Select(string? id)
    {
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

    public ConfirmResult TryConfirm(string typed, bool dryRun = true, bool confirmedByUser = false)
    {
        // The count the user must type is the number of sendable rows, so Matches compares against
        // that.
        var ticked = _all.Where(CleanConfirmation.CanSend).ToList();
        if (ticked.Count == 0)
        {
            Status = "Nothing ticked yet. The tank stays as it is.";
            return ConfirmResult.NothingTicked;
        }

        // Without the user's own confirmation the request is treated as a mismatch even when the
        // typed text is right.
        if (!confirmedByUser || !CleanConfirmation.Matches(typed, ticked.Count))
        {
            Status = "Cancelled. Nothing deleted.";
            return ConfirmResult.Mismatch;
        }

        // The token is the current confirm count as invariant text, e.g. "3" for three sendable
        // rows.
        LastClean = new CleanRequest(
            ConfirmToken,
            ticked.Select(row => new CleanTarget(row.Id, row.DisplayLabel, row.Path, row.Category, row.Kind, row.Realistic)).ToList(),
            ticked.Sum(row => row.Realistic),
            dryRun,
            true);

        Status = dryRun ? "Dry run confirmed. Nothing was deleted." : "Confirmed. The backend will clean only this list.";
        Changed(nameof(LastClean));
        return ConfirmResult.Accepted;
    }

    /// <summary>
    /// Lists every ticked row whatever the current filter, biggest first, ties ordered by label
    /// ignoring case.
    /// </summary>
    public IReadOnlyList<string> TickedLines() =>
        _all.Where(row => row.Ticked)
            .OrderByDescending(row => row.Realistic)
            .ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .Select(row => row.Label + " — " + FinderSize.Format(row.Realistic))
            .ToList();

    private void Replace(IReadOnlyList<TankRow> rows)
    {
        _all.Clear();
        _all.AddRange(rows);
        Rebuild();
    }

    private void Rebuild()
    {
        // Labels are made distinct across all rows before filtering, so a label stays the same
        // when the filter changes.
        RowLabels.Disambiguate(_all);
        var visible = _all.Where(Passes)
            .OrderByDescending(row => row.Realistic)
            .ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        Rows.Clear();
        foreach (var row in visible) Rows.Add(row);
        Recalc();
    }

    private bool Passes(TankRow row)
    {
        if (string.Equals(Scope, "biggest", StringComparison.OrdinalIgnoreCase))
        {
            // "biggest" shows only rows whose files were counted and hold at most one file.
            if (!row.FilesCounted || row.Files > 1) return false;
        }
        else if (string.Equals(Scope, "ticked", StringComparison.OrdinalIgnoreCase))
        {
            if (!row.Ticked) return false;
        }
        else if (string.Equals(Scope, "all", StringComparison.OrdinalIgnoreCase))
        {
            if (row.GroupId == "vms" && !ShowVms) return false;
        }
        else if (!string.Equals(row.GroupId, Scope, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The query is applied after the scope test, so both must pass.
        return QueryGrammar.Matches(row, _query);
    }

    private void Recalc()
    {
        TickedCount = _all.Count(row => row.Ticked);
        // TickedBytes sums the raw values; only the displayed figures clamp negatives to zero.
        TickedBytes = _all.Where(row => row.Ticked).Sum(row => row.Realistic);
        // The map total clamps each row at zero, so one negative row cannot shrink it.
        var spoken = _all.Sum(row => Math.Max(0L, row.Realistic));

        TallyText = "Clean the tank: " + TickedCount.ToString(CultureInfo.InvariantCulture) + " · "
            + FinderSize.Format(TickedBytes);
        FreshWaterText = FreeBytes is { } free
            ? $"Fresh water {FinderSize.Format(free)} → {FinderSize.Format(free + Math.Max(0L, TickedBytes))} after"
            : "Fresh water — → — after";

        // Free and total may still be null here; TideParts.From receives them as they are.
        Tide = TideParts.From(TotalBytes, FreeBytes, TickedBytes, spoken);

        Changed(nameof(TickedCount));
        Changed(nameof(TickedBytes));
        Changed(nameof(TallyText));
        Changed(nameof(FreshWaterText));
        Changed(nameof(Tide));
        // Every value computed from rows or volume is raised here, since no property tracks its
        // own inputs.
        Changed(nameof(ConfirmToken));
        Changed(nameof(FreshNowText));
        Changed(nameof(AfterText));
        Changed(nameof(BackText));
        Changed(nameof(OfDiskText));
        Changed(nameof(VolumeLine));
    }

    private void Changed([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
