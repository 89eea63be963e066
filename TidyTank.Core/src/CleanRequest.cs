/*
 * Describes one clean run: its targets with sizes, a token, a realistic byte total, and dry-run
 * and confirmation flags.
 */
namespace TidyTank;

public sealed record CleanTarget(string Id, string Label, string Path, string Category, string Kind, long Bytes);
public sealed record CleanRequest(string Token, IReadOnlyList<CleanTarget> Targets, long RealisticBytes, bool DryRun, bool ConfirmedByUser)
{
    public bool DeleteEnabled => !DryRun;
    /// <summary>
    /// Builds a new list on every read, keeping target order and any duplicate ids.
    /// </summary>
    public IReadOnlyList<string> Ids => Targets.Select(target => target.Id).ToList();
}
