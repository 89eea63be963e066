/*
 * Converts one finished `scan --json` report into event lines in a fixed order: hello, volume, a
 * single progress summary, one item per candidate, and done. ToEvents then runs each line through
 * EngineEventParser. A root that is not an object throws ProtocolParseException. Each item gets
 * its tier from Safety, and its reclaim size is chosen from the explicit value, shared blocks or
 * allocated size.
 */
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// Turns `tidytank scan --json` into app JSONL lines. Keeps filter group ids
/// stable and never lets report-only or blocked rows become tickable.
/// </summary>
public static class PythonReportAdapter
{
	/// <summary>Raw JSONL lines ready for EngineEventParser.</summary>
	public static IReadOnlyList<string> ToLines(string reportJson)
	{
		// Malformed text throws a JsonException out of Parse; it is not caught here.
		using var doc = JsonDocument.Parse(reportJson);
		var root = doc.RootElement;
		if (root.ValueKind != JsonValueKind.Object)
			throw new ProtocolParseException("The Python report must be a JSON object.");

		var lines = new List<string>();
		lines.Add(Line(new Dictionary<string, object?>
		{
			["v"] = 1, ["type"] = "hello", ["engine"] = "tidytank", ["backend"] = "python",
			["version"] = JsonRead.String(root, "version") ?? "",
			["dry_run_default"] = true, ["delete_enabled"] = false,
			["lister"] = "python", ["tool"] = JsonRead.String(root, "tool") ?? "tidytank",
		}));

		var volume = new Dictionary<string, object?>
		{
			["v"] = 1, ["type"] = "volume", ["name"] = "This disk",
			["access"] = JsonRead.String(root, "fda") ?? "",
		};
		// Free space is written only when "free_at_look" reads as an integer.
		if (JsonRead.TryInt64(root, "free_at_look", out var free))
			volume["free"] = free;
		lines.Add(Line(volume));

		// Materialized so the candidates can be walked twice: once for totals, once for item
		// lines.
		var rows = JsonRead.Array(root, "candidates").ToList();
		// Missing sizes count as 0; two rows allocating 100 and 250 give bytes 350, and "dirs" is
		// the row count.
		long bytes = 0, files = 0;
		foreach (var row in rows)
		{
			bytes += JsonRead.Int64(row, "allocated", 0);
			files += JsonRead.Int64(row, "file_count", 0);
		}

		lines.Add(Line(new Dictionary<string, object?>
		{
			["v"] = 1, ["type"] = "progress",
			["elapsed_ms"] = 0, ["files"] = files, ["dirs"] = rows.Count, ["bytes"] = bytes,
		}));

		foreach (var row in rows)
			lines.Add(ItemLine(row));

		// dry_run defaults to true when the report omits it, and delete_enabled is always false.
		lines.Add(Line(new Dictionary<string, object?>
		{
			["v"] = 1, ["type"] = "done", ["engine"] = "tidytank", ["backend"] = "python",
			["dry_run"] = JsonRead.Bool(root, "dry_run", true),
			["deleted"] = JsonRead.Bool(root, "deleted", false),
			["delete_enabled"] = false,
		}));
		return lines;
	}

	/// <summary>Full adapter path when the caller wants ready EngineEvents.</summary>
	public static IReadOnlyList<EngineEvent> ToEvents(string reportJson) =>
		ToLines(reportJson).Select(EngineEventParser.Parse).ToList();

	private static string ItemLine(JsonElement row)
	{
		var category = JsonRead.String(row, "category") ?? "";
		var blocked = JsonRead.String(row, "blocked") ?? "";
		var action = JsonRead.String(row, "action") ?? "";
		var tier = Safety.Classify(null, JsonRead.String(row, "risk"), action, blocked);
		long reclaim;
		// An explicit "reclaim" wins; otherwise shared blocks mean nothing is freed, so a row
		// allocating 4096 with shared_blocks true reclaims 0 and cannot start ticked.
		if (JsonRead.TryInt64(row, "reclaim", out var explicitReclaim))
			reclaim = explicitReclaim;
		else if (JsonRead.Bool(row, "shared_blocks", false))
			reclaim = 0;
		else
			reclaim = JsonRead.Int64(row, "allocated", 0);

		var safeTick = Safety.MayStartTicked(tier, JsonRead.Bool(row, "selected", false));
		// An unknown file count is written as 0.
		var fileCount = ReportedSize.Files(row);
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
			["files"] = fileCount.Known ? fileCount.Value : 0L,
			["tier"] = TierName(tier),
			["ticked"] = safeTick && reclaim > 0,
			["why"] = JsonRead.String(row, "why") ?? "",
			["how_back"] = JsonRead.String(row, "how_back") ?? "",
			["note"] = JsonRead.String(row, "note") ?? "",
			["action"] = action,
			["blocked"] = blocked,
			["kind"] = JsonRead.String(row, "kind") ?? category,
			["estimating"] = JsonRead.Bool(row, "estimating", false),
		};

		var idle = ReportedSize.IdleDays(row);
		if (idle.HasValue)
			fields["idle_days"] = idle.Value;

		// Members prefer "name" over "label" and "allocated" over "size".
		var members = JsonRead.Array(row, "members")
			.Select(m => new Dictionary<string, object?>
			{
				["name"] = JsonRead.String(m, "name") ?? JsonRead.String(m, "label") ?? "",
				["path"] = JsonRead.String(m, "path"),
				["allocated"] = JsonRead.Int64(m, "allocated", JsonRead.Int64(m, "size", 0)),
			}).ToList();
		if (members.Count > 0)
			fields["members"] = members;

		return Line(fields);
	}

	private static string TierName(SafetyTier tier) => tier switch
	{
		SafetyTier.Safe => "safe",
		SafetyTier.Ask => "ask",
		SafetyTier.Blocked => "blocked",
		_ => "report",
	};

	private static string Line(Dictionary<string, object?> fields) =>
		JsonSerializer.Serialize(fields);
}
