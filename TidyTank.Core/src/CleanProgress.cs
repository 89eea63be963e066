/*
 * Tracks one Clean run's progress for a banner and turns it into the bar fraction and text lines.
 * Live ApplyProgress events arrive through Apply, then Finish or Fail closes the run. Finish
 * replaces the live tallies with the report's totals; Fail keeps them and records an error. After
 * either one, every mutator returns at once, so later events cannot change the result.
 */
namespace TidyTank;

/// <summary>
/// Running Clean counters for the banner. <see cref="Apply(ApplyProgress)"/> must run on the UI thread.
/// </summary>
public sealed class CleanProgress
{
    /// <summary>
    /// Grows during Apply; Finish clears it and rebuilds it from the report's skipped rows and
    /// errors.
    /// </summary>
    private readonly List<CleanFailure> _failures = new();

    public CleanProgress(int totalCount, long totalBytes, bool dryRun)
    {
        DryRun = dryRun;
        // Negative totals clamp to zero, so the divisions in Fraction and the caps below never see
        // a negative bound.
        TotalCount = Math.Max(0, totalCount);
        TotalBytes = Math.Max(0, totalBytes);
    }

    public CleanPhase Phase { get; private set; }
    public bool DryRun { get; }
    public int TotalCount { get; }
    public long TotalBytes { get; }
    public int DoneCount { get; private set; }
    public long DoneBytes { get; private set; }
    public long FreedBytes { get; private set; }
    public int DeletedCount { get; private set; }
    public string? Current { get; private set; }
    public IReadOnlyList<CleanFailure> Failures => _failures;
    public int NotTried { get; private set; }
    public string? Error { get; private set; }

    public bool IsRunning => Phase != CleanPhase.Finished;

    /// <summary>Bytes move the bar, else the item count. 1 on Finished, so a stopped run still ends full.</summary>
    public double Fraction
    {
        get
        {
            if (Phase == CleanPhase.Finished) return 1;
            if (TotalBytes > 0) return Math.Min(1.0, (double)DoneBytes / TotalBytes);
            // With both totals zero, the bar stays empty until the run finishes.
            if (TotalCount <= 0) return 0;
            return Math.Min(1.0, (double)DoneCount / TotalCount);
        }
    }

    public string Title
        => Phase switch
        {
            CleanPhase.Checking => "Checking…",
            CleanPhase.Deleting => DryRun ? "Dry run…" : "Deleting…",
            _ => Error != null ? "Stopped" : DryRun ? "Dry run done" : "Done",
        };

    public string CountLine
        => $"{Math.Min(TotalCount, DoneCount + (Current != null ? 1 : 0)).ToString(System.Globalization.CultureInfo.InvariantCulture)} of {TotalCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} · {FinderSize.Format(DoneBytes)} of {FinderSize.Format(TotalBytes)}";

    public string CurrentLine => Current ?? (Phase == CleanPhase.Checking ? "Re-checking each item" : " ");

    public string ResultLine
        => DryRun
            ? $"Would free {FinderSize.Format(FreedBytes)} · {DeletedCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} items"
            : $"Freed {FinderSize.Format(FreedBytes)} · {DeletedCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} deleted · {_failures.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} failed";

    public void Apply(ApplyProgress progress)
    {
        if (Phase == CleanPhase.Finished) return;
        switch (progress.Phase)
        {
            // Check only updates the label and leaves Phase unchanged.
            case ApplyPhase.Check:
                Current = progress.Label;
                return;
            case ApplyPhase.Start:
                Phase = CleanPhase.Deleting;
                Current = progress.Label;
                return;
            case ApplyPhase.Done:
                Phase = CleanPhase.Deleting;
                Current = null;
                DoneCount = Math.Min(TotalCount, DoneCount + 1);
                DoneBytes += progress.Bytes;
                // An Ok of false or null both count as a failure, recorded with the event's label
                // and message.
                if (progress.Ok == true)
                {
                    DeletedCount++;
                    FreedBytes += progress.Bytes;
                }
                else
                {
                    _failures.Add(new CleanFailure(progress.Label, progress.Message));
                }
                return;
        }
    }

    public void Finish(CleanReport report)
    {
        if (Phase == CleanPhase.Finished) return;
        // Dry runs report rows they would remove rather than rows removed, and their freed size is
        // always summed from those rows.
        var rows = report.DryRun ? report.WouldRemove : report.Removed;
        DeletedCount = rows.Count;
        FreedBytes = report.DryRun
            ? rows.Sum(row => Math.Max(0L, row.Bytes))
            : report.Freed ?? rows.Sum(row => Math.Max(0L, row.Bytes));
        _failures.Clear();
        _failures.AddRange(report.Skipped.Select(row => new CleanFailure(row.Label, row.Reason)));
        _failures.AddRange(report.Errors.Select(message => new CleanFailure("", message)));
        // For example, TotalCount 10 with 6 removed, 2 skipped and 1 error gives DoneCount 9 and
        // NotTried 1.
        DoneCount = Math.Min(TotalCount, DeletedCount + _failures.Count);
        NotTried = Math.Max(0, TotalCount - DoneCount);
        Current = null;
        Phase = CleanPhase.Finished;
    }

    public void Fail(string message)
    {
        if (Phase == CleanPhase.Finished) return;
        // A set Error makes Title read "Stopped", while the partial counters from Apply stay as
        // they were.
        Error = message;
        Current = null;
        NotTried = Math.Max(0, TotalCount - DoneCount);
        Phase = CleanPhase.Finished;
    }
}
