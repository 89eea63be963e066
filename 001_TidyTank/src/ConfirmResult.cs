namespace TidyTank;

/// <summary>
/// Outcome of confirming a destructive cleaning action.
/// </summary>
public enum ConfirmResult
{
    /// <summary>
    /// Only this result lets the destructive action proceed.
    /// </summary>
    Accepted,
    Mismatch,
    NothingTicked,
}
