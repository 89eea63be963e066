namespace TidyTank;

public enum SafetyTier
{
    Safe,
    Ask,
    Report,
    Blocked,
}

/// <summary>
/// Protocol version verified against the bundled CLI before any user action is enabled.
/// </summary>
public static class ProtocolVersion
{
    /// <summary>
    /// Raise this whenever the message format exchanged with the CLI changes.
    /// </summary>
    public const int Current = 1;
}
