/*
 * Chooses the title, detail and optional action label shown when the list is empty. A search query
 * takes precedence, then a scope other than "all", and only then the scan outcome. A failure's
 * error text is cut down to one short sentence.
 */
namespace TidyTank;

/// <summary>
/// Action is null when the copy offers nothing to do.
/// </summary>
public sealed record EmptyCopy(string Title, string Detail, string? Action);

/// <summary>
/// The empty-state words under the tank. One board: fewer moving parts, not a second wall of copy.
/// Guide talk is out; short truthful words are in.
/// </summary>
public static class EmptyState
{
    public const string ReadyDetail = "Click Start scan when you are ready. Scanning only reads.";

    public static EmptyCopy For(ScanOutcome outcome, string query, string scope, string? error)
    {
        if (!string.IsNullOrWhiteSpace(query))
            return new EmptyCopy("No matches", "Try fewer words.", null);

        // Empty scope or "all" in any letter case counts as no filter.
        if (!string.IsNullOrWhiteSpace(scope) && !string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase))
            return new EmptyCopy("Nothing in " + FilterGroups.Label(scope), "Try Everything.", null);

        return outcome switch
        {
            ScanOutcome.NotStarted => new EmptyCopy("Ready to scan", ReadyDetail, "Start scan"),
            ScanOutcome.Scanning => new EmptyCopy("Scanning the tank", "Rows show up here as Tidy finds them.", null),
            ScanOutcome.Cancelled => new EmptyCopy("Scan cancelled. Nothing was deleted.", "Scan again when you are ready. Scanning only reads.", "Scan again"),
            ScanOutcome.Failed => new EmptyCopy(OneSentence(error), "Nothing was deleted.", "Try again"),
            _ => new EmptyCopy("Nothing in the tank", "Scan again to look once more. Scanning only reads.", "Scan again"),
        };
    }

    public static string OneSentence(string? text)
    {
        // Splitting on a null separator splits on any whitespace, so newlines and runs of spaces
        // collapse to single spaces.
        var line = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (line.Length == 0)
            return "The engine reported an error.";
        // Keeps up to the first period that is followed by a space.
        var stop = line.IndexOf(". ", StringComparison.Ordinal);
        if (stop >= 0)
            line = line[..(stop + 1)];
        // A 200-character line becomes its first 139 characters, trailing spaces trimmed, plus
        // "…", so the result is at most 140.
        return line.Length > 140 ? line[..139].TrimEnd() + "…" : line;
    }
}
