namespace TidyTank;

/// <summary>
/// The Tanks results-table vocabulary, shared so the shells cannot drift apart.
/// </summary>
public static class TankColumns
{
    /// <summary>Header order, one source for the table columns and the spoken header.</summary>
    public static readonly IReadOnlyList<string> Headers =
        ["Name", "Realistic", "Listed", "Files", "Idle", "Tier"];

    /// <summary>
    /// These constants must stay in step with Headers, which fixes the column order.
    /// </summary>
    public const string Name = "Name";
    public const string Realistic = "Realistic";
    public const string Listed = "Listed";
    public const string Files = "Files";
    public const string Idle = "Idle";
    public const string Tier = "Tier";

    /// <summary>Accessible Name of every tank's query box.</summary>
    public const string SearchHeader = "Search";

    /// <summary>The query's hint text.</summary>
    public const string SearchPlaceholder = "for example, size:>1G";

    /// <summary>Subtitle for sample data: a sample must never read as a machine scan.</summary>
    public const string SampleSubtitle = "Sample data · dry run";
}
