using System.Globalization;

namespace TidyTank;

/// <summary>What must be typed before a file goes for good, and which rows
/// may be sent at all.</summary>
public static class CleanConfirmation
{
    /// <summary>
    /// Both limits are decimal bytes and are compared with a strict greater-than, so exactly 5 GB
    /// does not force the count.
    /// </summary>
    public const long TotalLimit = 5_000_000_000; // 5 GB
    public const long ItemLimit = 2_000_000_000;  // 2 GB

    /// <summary>The typed number must be the count being sent.</summary>
    public static bool Matches(string? typed, int count)
        => count > 0 && string.Equals(typed?.Trim(), count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>A row that may be sent: ticked, can be toggled, its tier is
    /// Safe or Ask and nothing blocks it.</summary>
    public static bool CanSend(TankRow row)
        => row.Ticked && row.CanToggle
            && row.Tier is SafetyTier.Safe or SafetyTier.Ask
            && string.IsNullOrWhiteSpace(row.BlockedReason);

    /// <summary>Whether anything in the send forces the typed count at all.</summary>
    public static bool NeedsTypedCount(IReadOnlyCollection<TankRow> rows, bool dryRun, bool quickDelete = false)
    {
        // A dry run never needs the typed count, even with quick delete.
        if (dryRun) return false;
        if (quickDelete) return true;
        if (rows.Any(row => row.Tier == SafetyTier.Ask)) return true;
        // Negative sizes count as zero so they cannot offset other rows; 3 GB plus 2.5 GB gives
        // 5.5 GB and forces it.
        if (rows.Sum(row => Math.Max(0L, row.Realistic)) > TotalLimit) return true;
        // One row over 2 GB forces the count even when the total stays under 5 GB.
        return rows.Any(row => row.Realistic > ItemLimit);
    }

    /// <summary>True when this row goes to the Recycle Bin rather than
    /// straight away: a trash action, or the files group.</summary>
    public static bool GoesToBin(TankRow row)
        => string.Equals(row.Action, "trash", StringComparison.OrdinalIgnoreCase)
            || row.GroupId == "files";

    /// <summary>How many of these land in the Recycle Bin, and how many do
    /// not.</summary>
    public static string SplitLine(IReadOnlyCollection<TankRow> rows)
    {
        // Any row that is neither a trash action nor in the files group counts as deleted for
        // good.
        var bin = rows.Count(GoesToBin);
        return $"{bin} to the Recycle Bin · {rows.Count - bin} deleted for good";
    }
}
