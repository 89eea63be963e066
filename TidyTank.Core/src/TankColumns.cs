namespace TidyTank;

/// <summary>
/// The tank's column identity, header text, and reading order.
/// </summary>
public static class TankColumns
{
    /// <summary>
    /// Each constant is both the column's identity and its visible header text, so renaming one
    /// changes what the user sees.
    /// </summary>
    public const string Name = "Name";
    public const string Realistic = "Realistic";
    public const string Listed = "Listed";
    public const string Files = "Files";
    public const string Idle = "Idle";
    public const string Tier = "Tier";
    public const string SearchHeader = "Search";
    public const string SearchPlaceholder = "for example, size:>1G";
    public const string SampleSubtitle = "Sample data · nothing is deleted";

    /// <summary>
    /// Reading order for the six tank columns, left to right.
    /// </summary>
    public static readonly IReadOnlyList<string> Headers = new[]
    {
        Name, Realistic, Listed, Files, Idle, Tier,
    };
}
