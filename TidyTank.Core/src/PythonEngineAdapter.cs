/*
 * Converts the Python engine's request-response JSON lines into the app's own JSON event lines.
 * ScanRequests gives the two lines to send to the engine: a hello request and then a scan request.
 * Each reply line is parsed by EventName, which reads "event" and falls back to "type". IsTerminal
 * tells the reader when to stop, and Translate rebuilds the known event kinds as new objects
 * through Line. Anything unreadable or unknown becomes null. Item rows get a safety tier from
 * Safety, and a row starts ticked only when that tier allows it and it frees more than zero bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TidyTank;

/// <summary>Turns Python's request-response JSON into the shared EngineEvent language.</summary>
public static class PythonEngineAdapter
{
    /// <summary>
    /// Id stamped on the scan request; the hello request carries "h" instead.
    /// </summary>
    public const string ScanId = "s";

    /// <summary>
    /// Hello comes first, then scan; each entry is one serialized JSON object at protocol version
    /// 1, with includePrivate written as a JSON boolean.
    /// </summary>
    public static IReadOnlyList<string> ScanRequests(bool includePrivate) =>
    [
        Line(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["id"] = "h",
            ["cmd"] = "hello",
        }),
        Line(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["id"] = ScanId,
            ["cmd"] = "scan",
            ["include_private"] = includePrivate,
        }),
    ];

    public static bool IsTerminal(string line)
    {
        // A blank, malformed or non-object line yields a null name, so it never ends the stream.
        var type = EventName(line, out _);
        // "cancelled" counts as terminal even though Translate returns null for it, so reading
        // stops without any event being shown.
        return type is "done" or "cancelled" or "error";
    }

    /// <summary>Returns null for responses the visible UI deliberately ignores.</summary>
    public static string? Translate(string line)
    {
        var type = EventName(line, out var root);
        // Covers blank lines, invalid JSON, non-object roots and objects with neither "event" nor
        // "type".
        if (type is null)
        {
            return null;
        }

        // Missing fields fall back to fixed defaults; for example, a progress reply with no pct
        // stays null while done and total become 0. An "item" reply without a nested object is
        // dropped. "done" always reports a dry run with nothing deleted, whatever the engine sent.
        // For "error", the text comes from "message", then "error", then a fixed sentence.
        return type switch
        {
            "hello" => Line(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["type"] = "hello",
                ["engine"] = "tidytank",
                ["backend"] = "python",
                ["version"] = JsonRead.String(root, "version") ?? "",
                ["dry_run_default"] = true,
                ["delete_enabled"] = JsonRead.Bool(root, "delete_enabled", false),
                ["lister"] = "python engine",
                ["tool"] = JsonRead.String(root, "tool") ?? "tidytank",
            }),
            "progress" => Line(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["type"] = "progress",
                ["pct"] = JsonRead.NullableDouble(root, "pct"),
                ["eta_s"] = JsonRead.NullableDouble(root, "eta_s"),
                ["place"] = JsonRead.String(root, "place") ?? "",
                ["category"] = JsonRead.String(root, "category"),
                ["done"] = JsonRead.Int64(root, "done", 0),
                ["total"] = JsonRead.Int64(root, "total", 0),
            }),
            "volume" => Volume(root),
            "item" => root.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.Object
                ? Item(item)
                : null,
            "done" => Line(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["type"] = "done",
                ["engine"] = "tidytank",
                ["backend"] = "python",
                ["dry_run"] = true,
                ["deleted"] = false,
                ["delete_enabled"] = false,
                ["scan_engine"] = JsonRead.String(root, "scan_engine") ?? "",
                ["lister"] = JsonRead.String(root, "lister") ?? "",
                ["engine_note"] = JsonRead.String(root, "engine_note") ?? "",
            }),
            "error" => Line(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["type"] = "error",
                ["error"] = JsonRead.String(root, "message") ?? JsonRead.String(root, "error") ?? "The Python engine reported an error.",
            }),
            _ => null,
        };
    }

    static string Volume(JsonElement root)
    {
        var fields = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = "volume",
            ["name"] = JsonRead.String(root, "volume") ?? "This disk",
            ["access"] = JsonRead.String(root, "access") ?? "",
        };
        // Free and total bytes are added only when they read as integers, so an absent size is
        // left out rather than shown as 0.
        if (JsonRead.TryInt64(root, "free_bytes", out var free))
        {
            fields["free"] = free;
        }
        if (JsonRead.TryInt64(root, "total_bytes", out var total))
        {
            fields["total"] = total;
        }
        return Line(fields);
    }

    static string Item(JsonElement item)
    {
        var category = JsonRead.String(item, "category") ?? "";
        var blocked = JsonRead.String(item, "blocked") ?? "";
        var action = JsonRead.String(item, "action") ?? "";
        // The reply's "safety" value is passed as the risk, together with the action and blocked
        // text.
        var tier = Safety.Classify(null, risk: JsonRead.String(item, "safety"), action: action, blocked: blocked);
        var listed = JsonRead.Int64(item, "size", 0);
        // Prefers realistic_size over the listed size; a row with size 5000 and no realistic_size
        // reclaims 5000.
        var reclaim = JsonRead.TryInt64(item, "realistic_size", out var realistic) ? realistic : listed;
        // A row whose reclaimable size is 0 never starts ticked, even if the tier and the engine
        // both allow it.
        var ticked = Safety.MayStartTicked(tier, JsonRead.Bool(item, "ticked", false)) && reclaim > 0;
        var fields = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["type"] = "item",
            ["id"] = $"{category}#{JsonRead.String(item, "id") ?? JsonRead.Int64(item, "index", 0).ToString(CultureInfo.InvariantCulture)}",
            ["category"] = category,
            ["group"] = FilterGroups.GroupForCategory(category),
            ["label"] = JsonRead.String(item, "label") ?? "",
            ["path"] = JsonRead.String(item, "path"),
            ["realistic"] = reclaim,
            ["listed"] = listed,
            ["files"] = JsonRead.Int64(item, "file_count", 0),
            ["tier"] = TierName(tier),
            ["ticked"] = ticked,
            ["why"] = JsonRead.String(item, "why") ?? "",
            ["note"] = JsonRead.String(item, "note") ?? "",
            ["action"] = action,
            ["blocked"] = blocked,
            ["kind"] = JsonRead.String(item, "kind") ?? category,
            ["estimating"] = JsonRead.Bool(item, "estimating", false),
        };
        // "modified" is Unix seconds; a time 864000 seconds ago gives 10.0 idle days, and future
        // times clamp to 0. A missing or non-positive value leaves idle_days out.
        if (JsonRead.NullableDouble(item, "modified") is { } seconds && seconds > 0)
        {
            fields["idle_days"] = Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) / 86400.0);
        }
        // Members prefer "label" over "name" and "size" over "allocated"; the list is attached
        // only when it is non-empty.
        var members = JsonRead.Array(item, "members").Select(m => new Dictionary<string, object?>
        {
            ["name"] = JsonRead.String(m, "label") ?? JsonRead.String(m, "name") ?? "",
            ["path"] = JsonRead.String(m, "path"),
            ["allocated"] = JsonRead.Int64(m, "size", JsonRead.Int64(m, "allocated", 0)),
        }).ToList();
        if (members.Count > 0)
        {
            fields["members"] = members;
        }
        return Line(fields);
    }

    static string? EventName(string line, out JsonElement root)
    {
        // Gives the out value a default so every early return leaves it assigned.
        root = default;
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(line);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // Cloned because the document is disposed when the using scope ends, and the root
            // element would otherwise point into released memory.
            root = document.RootElement.Clone();
            return JsonRead.String(root, "event") ?? JsonRead.String(root, "type");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Any tier outside the three named ones is shown as "report".
    /// </summary>
    static string TierName(SafetyTier tier) => tier switch
    {
        SafetyTier.Safe => "safe",
        SafetyTier.Ask => "ask",
        SafetyTier.Blocked => "blocked",
        _ => "report",
    };

    static string Line(Dictionary<string, object?> fields) => JsonSerializer.Serialize(fields);
}
