using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// Converts one Python dry-run report into the same JSONL language ordinary
/// scans use. The Python CLI cannot stream candidates the way the fast scanner
/// can, so all public rows are emitted after it finishes and before terminal
/// done; the UI still receives a normal jsonl_stream.
/// </summary>
public static class PythonReportAdapter
{
    /// <summary>
    /// Lines always come in this order: hello, volume, one progress, every item, then done. A
    /// non-object report throws ProtocolParseException.
    /// </summary>
    public static IReadOnlyList<string> ToLines(string reportJson)
    {
        using var document = JsonDocument.Parse(reportJson);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ProtocolParseException("The Python report must be a JSON object.");
        }

        var lines = new List<string>();
        lines.Add(Line(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = "hello",
            ["engine"] = "tidytank",
            ["backend"] = "python",
            ["version"] = JsonRead.String(root, "version") ?? "",
            ["dry_run_default"] = true,
            ["delete_enabled"] = false,
            ["lister"] = "python",
            ["tool"] = JsonRead.String(root, "tool") ?? "tidytank",
        }));

        // The volume name is always "This disk". Access comes from the report's "fda" field.
        var volume = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = "volume",
            ["name"] = "This disk",
            ["access"] = JsonRead.String(root, "fda") ?? "",
        };
        if (JsonRead.TryInt64(root, "free_at_look", out var free))
        {
            volume["free"] = free;
        }
        lines.Add(Line(volume));

        // Materialized because the rows are enumerated twice, once for the totals and once for the
        // items.
        var rows = JsonRead.Array(root, "candidates").ToList();
        long bytes = 0;
        long files = 0;
        foreach (var row in rows)
        {
            // For example, two rows of 100 and 250 allocated bytes give bytes 350 and dirs 2.
            bytes += JsonRead.Int64(row, "allocated", 0);
            files += JsonRead.Int64(row, "file_count", 0);
        }
        // elapsed_ms is 0 because the report arrives already complete.
        lines.Add(Line(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = "progress",
            ["elapsed_ms"] = 0,
            ["files"] = files,
            ["dirs"] = rows.Count,
            ["bytes"] = bytes,
        }));

        foreach (var row in rows)
        {
            lines.Add(ItemLine(row));
        }

        // dry_run defaults to true when the report omits it. delete_enabled is always false.
        lines.Add(Line(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = "done",
            ["engine"] = "tidytank",
            ["backend"] = "python",
            ["dry_run"] = JsonRead.Bool(root, "dry_run", true),
            ["deleted"] = JsonRead.Bool(root, "deleted", false),
            ["delete_enabled"] = false,
        }));
        return lines;
    }

    /// <summary>
    /// Each line is parsed back, so callers get the same events a streamed scan produces.
    /// </summary>
    public static IReadOnlyList<EngineEvent> ToEvents(string reportJson) =>
        ToLines(reportJson).Select(EngineEventParser.Parse).ToList();

    static string ItemLine(JsonElement row)
    {
        var category = JsonRead.String(row, "category") ?? "";
        var blocked = JsonRead.String(row, "blocked") ?? "";
        var action = JsonRead.String(row, "action") ?? "";
        // This report names the field "risk", where the engine protocol uses "safety".
        var tier = Safety.Classify(risk: JsonRead.String(row, "risk"), action: action, blocked: blocked);
        long reclaim;
        // An explicit reclaim wins. Otherwise shared blocks count as 0, e.g. allocated 500 with
        // shared_blocks true gives 0, and such a row never starts ticked.
        if (JsonRead.TryInt64(row, "reclaim", out var recognized))
        {
            reclaim = recognized;
        }
        else
        {
            reclaim = JsonRead.Bool(row, "shared_blocks", false)
                ? 0
                : JsonRead.Int64(row, "allocated", 0);
        }
        var ticked = Safety.MayStartTicked(tier, JsonRead.Bool(row, "selected", false)) && reclaim > 0;
        var files = ReportedSize.Files(row);
        // The id here is "category:index", e.g. "cache:3". An unknown file count becomes 0.
        var fields = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = "item",
            ["id"] = $"{category}:{JsonRead.Int64(row, "index", 0)}",
            ["category"] = category,
            ["group"] = FilterGroups.GroupForCategory(category),
            ["label"] = JsonRead.String(row, "label") ?? "",
            ["path"] = ReportedSize.PathOf(row),
            ["realistic"] = reclaim,
            ["listed"] = ReportedSize.Listed(row),
            ["files"] = files.Known ? files.Value : 0,
            ["tier"] = TierName(tier),
            ["ticked"] = ticked,
            ["why"] = JsonRead.String(row, "why") ?? "",
            ["how_back"] = JsonRead.String(row, "how_back") ?? "",
            ["note"] = JsonRead.String(row, "note") ?? "",
            ["action"] = action,
            ["blocked"] = blocked,
            ["kind"] = JsonRead.String(row, "kind") ?? category,
            ["estimating"] = JsonRead.Bool(row, "estimating", false),
        };
        if (ReportedSize.IdleDays(row) is { } idle)
        {
            fields["idle_days"] = idle;
        }
        // Here the member name prefers "name" over "label", and the size prefers "allocated" over
        // "size".
        var members = JsonRead.Array(row, "members").Select(m => new Dictionary<string, object?>
        {
            ["name"] = JsonRead.String(m, "name") ?? JsonRead.String(m, "label") ?? "",
            ["path"] = JsonRead.String(m, "path"),
            ["allocated"] = JsonRead.Int64(m, "allocated", JsonRead.Int64(m, "size", 0)),
        }).ToList();
        if (members.Count > 0)
        {
            fields["members"] = members;
        }
        return Line(fields);
    }

    static string TierName(SafetyTier tier) => tier switch
    {
        SafetyTier.Safe => "safe",
        SafetyTier.Ask => "ask",
        SafetyTier.Blocked => "blocked",
        _ => "report",
    };

    static string Line(Dictionary<string, object?> fields) => JsonSerializer.Serialize(fields);
}
