namespace TidyTank;

/// <summary>
/// How a reported item may be acted on: safe and ask rows may carry a checkbox, report-only and
/// blocked rows are locked, and only safe rows may start out ticked.
/// </summary>
public static class Safety
{
    /// <summary>Only safe and ask rows may be toggled.</summary>
    public static bool CanToggle(SafetyTier tier) => tier is SafetyTier.Safe or SafetyTier.Ask;

    /// <summary>One word beside the size, never colour alone.</summary>
    public static string Badge(SafetyTier tier) => tier switch
    {
        SafetyTier.Safe => "Safe",
        SafetyTier.Ask => "Ask",
        SafetyTier.Blocked => "Blocked",
        _ => "Report",
    };

    /// <summary>
    /// Read the engine's rule tier when the item carries one; fall back to the old risk/action
    /// flags otherwise. Kept next to Badge/CanToggle so the three rules can never drift apart.
    /// </summary>
    public static SafetyTier Classify(string tier, string risk, string action, string blocked)
    {
        // A block reason overrides every other flag, including an explicit "safe" tier.
        if (!string.IsNullOrWhiteSpace(blocked) || Equals(tier, "blocked"))
            return SafetyTier.Blocked;
        // An explicit tier wins over the legacy risk and action flags whenever it is non-blank.
        if (!string.IsNullOrWhiteSpace(tier))
            return TierFromName(tier);
        // "info" on either risk or action locks the row before any "safe" risk is considered.
        if (Equals(risk, "info") || Equals(action, "info"))
            return SafetyTier.Report;
        if (Equals(risk, "safe"))
            return SafetyTier.Safe;
        if (Equals(risk, "review") || Equals(risk, "ask"))
            return SafetyTier.Ask;
        return SafetyTier.Ask; // unknown reads as the middle tier, never as invitation
    }

    /// <summary>
    /// Only safe is startable: ask rows can be displayed and checked, but a start or
    /// already-selected session must not clean them.
    /// </summary>
    public static bool MayStartTicked(SafetyTier tier, bool selected) =>
        tier == SafetyTier.Safe && selected;

    /// <summary>
    /// Names are trimmed and lower-cased, so " Safe " parses as safe; unrecognised names fall to
    /// Ask, never to Safe.
    /// </summary>
    private static SafetyTier TierFromName(string tier) => tier.Trim().ToLowerInvariant() switch
    {
        "safe" => SafetyTier.Safe,
        "ask" or "review" => SafetyTier.Ask,
        "report" or "info" => SafetyTier.Report,
        "blocked" => SafetyTier.Blocked,
        _ => SafetyTier.Ask,
    };

    private static bool Equals(string text, string expected) =>
        string.Equals(text, expected, StringComparison.OrdinalIgnoreCase);
}
