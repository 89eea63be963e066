using System.Text.Json;

namespace TidyTank;

/// <summary>
/// The lines that tell where a slow scan is actually taking its time. Kept out of
/// the client, because the client is spawning a process and this is only deciding
/// what to print about one.
/// </summary>
public sealed class ScanTimings
{
    /// <summary>
    /// The flags are per instance, so each scan needs a fresh ScanTimings. Each flag is set in its
    /// switch arm by an assignment that evaluates to true, so the text is returned once and the
    /// when guard skips later events. Hello has no flag and is noted every time.
    /// </summary>
    bool _progress;
    bool _rows;

    /// <summary>
    /// The one line worth writing for this event, or <c>null</c> when the event is not a
    /// milestone. Milestones are the hello, the first progress and the first rows, so a
    /// thousand rows make a single note.
    /// </summary>
    public string? Line(string rawLine, string type, long elapsedMs) => type switch
    {
        "hello" => $"hello after {elapsedMs} ms{Scanner(rawLine)}",
        "progress" when !_progress => (_progress = true) ? $"first progress after {elapsedMs} ms" : null,
        "item" when !_rows => (_rows = true) ? $"first rows after {elapsedMs} ms" : null,
        _ => null,
    };

    /// <summary>
    /// Which directory scanner the engine reported, as <c>, scan_engine=…, lister=…</c>
    /// with empty keys left out, and <c>""</c> when the line did not parse.
    /// </summary>
    static string Scanner(string rawLine)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawLine);
            var scanner = "";
            foreach (var key in new[] { "scan_engine", "lister" })
            {
                var value = JsonRead.String(doc.RootElement, key);
                if (value is { Length: > 0 })
                {
                    scanner += $", {key}={value}";
                }
            }
            return scanner;
        }
        catch (JsonException)
        {
            // A line that is not JSON, including an empty one, only loses the scanner suffix. The
            // hello milestone is still written.
            return "";
        }
    }
}
