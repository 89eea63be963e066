using System.Globalization;
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// What a clean did, or would do. The apply wire format (`tidytank apply --json --progress [--dry-run]`):
/// <list type="bullet">
/// <item>stdin, one JSON object (<see cref="RequestJson"/>):
/// <c>{"v":1,"token":"3","dry_run":true,"confirmed":true,"realistic_bytes":600,
/// "targets":[{"id","label","path","category","kind","bytes"}]}</c>.</item>
/// <item>stdout, one line per step (<see cref="ApplyProgress.TryParse"/>):
/// <c>{"v":1,"event":"apply_progress","phase":"check"|"start"|"done","index":1,"total":3,
/// "id","label","bytes":100,"ok":true|false|null,"message":""}</c>.</item>
/// <item>stdout, last, the report (<see cref="Parse"/>): <c>{"v":1,"event":"report","dry_run","deleted",
/// "free_before","free_after","freed","would_remove":[row],"removed":[row],"skipped":[row],"errors":["…"],
/// "headline","estimate_line","freed_note"}</c>, where a row is <c>{"id","label","path","reason","bytes"}</c>.</item>
/// </list>
/// </summary>
public sealed class CleanReport
{
    string? _headline;

    public bool DryRun { get; init; }
    public bool Deleted { get; init; }
    public long? FreeBefore { get; init; }
    public long? FreeAfter { get; init; }
    public long? Freed { get; init; }
    public IReadOnlyList<CleanRow> WouldRemove { get; init; } = [];
    public IReadOnlyList<CleanRow> Removed { get; init; } = [];
    public IReadOnlyList<CleanRow> Skipped { get; init; } = [];
    public IReadOnlyList<string> Errors { get; init; } = [];
    public string? EstimateLine { get; init; }
    public string FreedNote { get; init; } = "";

    /// <summary>The engine's own sentence, else one told from the rows.</summary>
    public string Headline
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_headline)) return _headline;
            var rows = DryRun ? WouldRemove : Removed;
            var bytes = (DryRun ? null : Freed) ?? rows.Sum(row => Math.Max(0L, row.Bytes));
            var count = rows.Count.ToString(CultureInfo.InvariantCulture);
            return DryRun ? $"Would free {FinderSize.Format(bytes)} from {count} items." : $"Freed {FinderSize.Format(bytes)} from {count} items.";
        }
        init => _headline = value;
    }

    public static string RequestJson(CleanRequest request) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["token"] = request.Token,
            ["dry_run"] = request.DryRun,
            ["confirmed"] = request.ConfirmedByUser,
            ["realistic_bytes"] = request.RealisticBytes,
            ["targets"] = request.Targets.Select(target => new Dictionary<string, object?>
            {
                ["id"] = target.Id,
                ["label"] = target.Label,
                ["path"] = target.Path,
                ["category"] = target.Category,
                ["kind"] = target.Kind,
                ["bytes"] = target.Bytes,
            }).ToList(),
        });

    /// <summary>Reads the whole apply stdout: the last <c>report</c> line wins, progress lines are passed over.</summary>
    /// <exception cref="ProtocolParseException">No report in the output.</exception>
    public static CleanReport Parse(string stdout)
    {
        foreach (var line in stdout.Split('\n').Reverse())
        {
            EngineEvent parsed;
            try
            {
                if (line.Trim().Length == 0) continue;
                parsed = EngineEventParser.Parse(line.Trim());
            }
            catch (ProtocolParseException)
            {
                continue;
            }
            if (parsed.Type == "report") return FromJson(parsed.Body);
        }
        throw new ProtocolParseException("The engine's clean gave no report.");
    }

    /// <summary>A clean the engine would not run: a dry report that removed nothing, with the reason as its error.</summary>
    public static CleanReport Refused(string message) => new() { DryRun = true, Errors = [message], Headline = message };

    static CleanReport FromJson(JsonElement body) => new()
    {
        DryRun = JsonRead.Bool(body, "dry_run", true),
        Deleted = JsonRead.Bool(body, "deleted", false),
        FreeBefore = JsonRead.NullableInt64(body, "free_before"),
        FreeAfter = JsonRead.NullableInt64(body, "free_after"),
        Freed = JsonRead.NullableInt64(body, "freed"),
        WouldRemove = Rows(body, "would_remove"),
        Removed = Rows(body, "removed"),
        Skipped = Rows(body, "skipped"),
        Errors = JsonRead.Array(body, "errors").Select(error => error.ValueKind == JsonValueKind.String ? error.GetString() ?? "" : error.ToString()).ToList(),
        Headline = JsonRead.String(body, "headline") ?? "",
        EstimateLine = JsonRead.String(body, "estimate_line"),
        FreedNote = JsonRead.String(body, "freed_note") ?? "",
    };

    static List<CleanRow> Rows(JsonElement body, string name) =>
        JsonRead.Array(body, name)
            .Select(row => new CleanRow(
                JsonRead.String(row, "id") ?? "",
                JsonRead.String(row, "label") ?? "",
                JsonRead.String(row, "path") ?? "",
                JsonRead.String(row, "reason") ?? "",
                JsonRead.Int64(row, "bytes")))
            .ToList();
}

/// <summary>One row of a clean report; <see cref="Reason"/> says why a skipped row stayed.</summary>
public sealed record CleanRow(string Id, string Label, string Path, string Reason, long Bytes);

public sealed record CleanFailure(string Label, string? Message);

/// <summary>One step of a running clean, as the engine prints it (see <see cref="CleanReport"/>).</summary>
public sealed record ApplyProgress(ApplyPhase Phase, int Index, int Total, string Id, string Label, long Bytes, bool? Ok, string Message)
{
    /// <summary>Null for any line that is not an <c>apply_progress</c> line with a known phase.</summary>
    public static ApplyProgress? TryParse(string line)
    {
        EngineEvent parsed;
        try
        {
            parsed = EngineEventParser.Parse(line.Trim());
        }
        catch (ProtocolParseException)
        {
            return null;
        }
        if (parsed.Type != "apply_progress") return null;
        var body = parsed.Body;
        ApplyPhase? phase = JsonRead.String(body, "phase") switch
        {
            "check" => ApplyPhase.Check,
            "start" => ApplyPhase.Start,
            "done" => ApplyPhase.Done,
            _ => null,
        };
        if (phase is null) return null;
        return new ApplyProgress(
            phase.Value,
            (int)JsonRead.Int64(body, "index"),
            (int)JsonRead.Int64(body, "total"),
            JsonRead.String(body, "id") ?? "",
            JsonRead.String(body, "label") ?? "",
            JsonRead.Int64(body, "bytes"),
            body.TryGetProperty("ok", out var ok) && ok.ValueKind is JsonValueKind.True or JsonValueKind.False ? ok.GetBoolean() : null,
            JsonRead.String(body, "message") ?? "");
    }
}
