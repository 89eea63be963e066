namespace TidyTank;

/// <summary>
/// Hover text that explains one live row: what it is, how big, and exactly
/// what Tidy allows before clean. Plain words; the path lives elsewhere.
/// </summary>
public static class Tooltips
{
    /// <summary>
    /// One-line story for a row stripe or map slice: label, the larger of
    /// listed and realistic size, and the safety word.
    /// </summary>
    public static string Row(TankRow row)
    {
        // Shows the larger size: listed 4,000 and realistic 3,000 bytes show 4,000.
        var size = FinderSize.Format(Math.Max(row.Listed, row.Realistic));
        var word = Word(row);
        return $"{row.DisplayLabel} · {size} · {word}";
    }

    /// <summary>Tick wording: refuse, look first, or go.</summary>
    public static string Tick(TankRow row)
    {
        // Blocked is checked before CanToggle and Ticked, so a blocked row always shows its
        // refusal.
        if (IsBlocked(row))
            return string.IsNullOrWhiteSpace(row.BlockedReason)
                ? "Blocked. Tidy never deletes this."
                : row.BlockedReason!;

        if (!row.CanToggle) return "Look only. It stays on disk.";
        // Ticked comes before the tier check, so a ticked Ask row offers unticking rather than the
        // warning.
        if (row.Ticked) return "Ticked. Click to keep it.";
        if (row.Tier != SafetyTier.Ask) return "Click to tick it for cleaning.";
        return "Look before deleting: may hold your own files. See the list before it is ticked.";
    }

    /// <summary>Safety line for a selected slice in the info panel.</summary>
    public static string Badge(TankRow row)
    {
        if (IsBlocked(row))
            return "Blocked: " + (string.IsNullOrWhiteSpace(row.BlockedReason)
                ? "Tidy never deletes this."
                : row.BlockedReason!);
        return row.Tier switch
        {
            SafetyTier.Safe => "Safe: it rebuilds itself. It may start ticked.",
            SafetyTier.Ask => "Look before deleting: may hold your own files. Tidy shows you the list before it is ticked.",
            _ => "Look only: Tidy reports it and leaves it on disk.",
        };
    }

    /// <summary>Right-click menu label: the all-at-once Safe move, never a delete.</summary>
    public static string GroupTick(bool anyTicked) =>
        anyTicked ? "Untick all" : "Tick the Safe ones";

    private static string Word(TankRow row)
    {
        if (IsBlocked(row))
            return string.IsNullOrWhiteSpace(row.BlockedReason)
                ? "Blocked"
                : "Blocked: " + row.BlockedReason!;
        // Any tier other than Safe and Ask reads as Look only.
        return row.Tier switch
        {
            SafetyTier.Safe => "Safe",
            SafetyTier.Ask => "Look before deleting",
            _ => "Look only",
        };
    }

    /// <summary>
    /// A non-blank reason marks a row blocked whatever its tier.
    /// </summary>
    private static bool IsBlocked(TankRow row) =>
        !string.IsNullOrWhiteSpace(row.BlockedReason) || row.Tier == SafetyTier.Blocked;
}
