/*
 * Maps report strings to a SafetyTier and holds the rules that depend on that tier. Classify
 * checks in a fixed order: blocked text or a "blocked" tier wins, then an explicit tier name, then
 * info risk or action, then safe risk, and otherwise Ask. Only Safe and Ask rows can be toggled,
 * and only a selected Safe row may start ticked.
 */
namespace TidyTank;

/// <summary>
/// The safety policy: maps reported tier, risk and action to a flat tier.
/// </summary>
public static class Safety
{
    public static bool CanToggle(SafetyTier tier) =>
        tier == SafetyTier.Safe || tier == SafetyTier.Ask;

    public static string Badge(SafetyTier tier)
    {
        // Report and any value other than the three named cases show "Report".
        return tier switch
        {
            SafetyTier.Safe => "Safe",
            SafetyTier.Ask => "Ask",
            SafetyTier.Blocked => "Blocked",
            _ => "Report",
        };
    }

    public static SafetyTier Classify(string? tier, string? risk, string? action, string? blocked)
    {
        if (!string.IsNullOrWhiteSpace(blocked) || Equals(tier, "blocked")) return SafetyTier.Blocked;
        // A non-blank tier decides alone, so risk and action are ignored. For example, tier "
        // Review " maps to Ask after trimming.
        if (!string.IsNullOrWhiteSpace(tier)) return FromName(tier);
        if (Equals(risk, "info") || Equals(action, "info")) return SafetyTier.Report;
        if (Equals(risk, "safe")) return SafetyTier.Safe;
        return SafetyTier.Ask;
    }

    public static bool MayStartTicked(SafetyTier tier, bool selected) =>
        tier == SafetyTier.Safe && selected;

    private static SafetyTier FromName(string tier)
    {
        // Unknown tier names map to Ask, not Report.
        return tier.Trim().ToLowerInvariant() switch
        {
            "safe" => SafetyTier.Safe,
            "ask" or "review" => SafetyTier.Ask,
            "report" or "info" => SafetyTier.Report,
            "blocked" => SafetyTier.Blocked,
            _ => SafetyTier.Ask,
        };
    }

    private static bool Equals(string? text, string expected) =>
        string.Equals(text, expected, StringComparison.OrdinalIgnoreCase);
}
