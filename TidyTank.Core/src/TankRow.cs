/*
 * Builds the rows of a tank grid from scan-engine JSON. FromItem decodes one item event and fills
 * each field through chains of fallback keys, while FromScan turns the top_files, top_dirs and
 * devbuilds arrays into measured, report-only rows. The text columns are computed on each read
 * from the stored numbers and tier. Only the tick state and the display label can change after
 * construction, and both raise PropertyChanged so a bound view refreshes the columns derived from
 * them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// One row in the Tanks table.
/// </summary>
public sealed class TankRow : INotifyPropertyChanged
{
    /// <summary>
    /// Holds either nothing or an explicit display text; when empty, DisplayLabel falls back to
    /// Label.
    /// </summary>
    private string _display = "";
    public string Id { get; init; } = "";
    // The engine's own name for the item, or the last segment of its path.
    public string Label { get; init; } = "";
    public string Category { get; init; } = "";
    public string GroupId { get; init; } = "files";
    public string Kind { get; init; } = "";
    public string Action { get; init; } = "";
    // Safe and ask rows can carry a checkbox; report rows and blocked rows are locked.
    public SafetyTier Tier { get; init; } = SafetyTier.Ask;
    public string BlockedReason { get; init; } = "";
    public string What { get; init; } = "";
    public string WhatHappens { get; init; } = "";
    public string HowBack { get; init; } = "";
    public bool Provisional { get; init; }
    public bool Estimating { get; init; }
    // "Nothing fits" stays on screen as an honest empty row.
    public bool Placeholder { get; init; }
    public string Reparse { get; init; } = "";
    public int Links { get; init; }
    public IReadOnlyList<TankMember> Members { get; init; } = Array.Empty<TankMember>();

    public event PropertyChangedEventHandler PropertyChanged;

    public string Path { get; init; }
    public long Realistic { get; init; }
    public long Listed { get; init; }
    public int Files { get; init; }
    public bool FilesCounted { get; init; }
    public double? IdleDays { get; init; }
    /// <summary>
    /// Raises a change for TickGlyph as well, because that column is derived from this value; the
    /// equality guard means setting the same value sends no notification.
    /// </summary>
    public bool Ticked
    {
        get => _ticked;
        set
        {
            if (_ticked == value) return;
            _ticked = value;
            Changed(nameof(Ticked));
            Changed(nameof(TickGlyph));
        }
    }
    private bool _ticked;

    /// <summary>What the list shows and speaks. Defaults to <see cref="Label"/>.</summary>
    public string DisplayLabel => string.IsNullOrEmpty(_display) ? Label : _display;

    /// <summary>
    /// Set the visible (and spoken) name; an empty text falls back to <see cref="Label"/>.
    /// </summary>
    public void SetDisplayLabel(string text)
    {
        // For example, with Label "cache" and text "", next becomes "cache"; if the row already
        // shows "cache", it returns without raising. AutomationName is notified too because it
        // embeds DisplayLabel.
        var next = string.IsNullOrEmpty(text) ? Label : text;
        if (next == DisplayLabel) return;
        _display = next;
        Changed(nameof(DisplayLabel));
        Changed(nameof(AutomationName));
    }

    /// <summary>
    /// These three are read through Safety and FilterGroups on each access, so they follow Tier and
    /// GroupId and never need a change notice.
    /// </summary>
    public bool CanToggle => Safety.CanToggle(Tier);
    public string Badge => Safety.Badge(Tier);
    public string GroupLabel => FilterGroups.Label(GroupId);
    public string TickGlyph => Ticked ? "✔" : ""; // check-mark, never a coloured cell

    /// <summary>
    /// Rows the engine marks as estimating show the size prefixed with "≥".
    /// </summary>
    public string RealisticText => (Estimating ? "≥" : "")
        + FinderSize.Format(Realistic);
    public string ListedText => FinderSize.Format(Listed);
    /// <summary>
    /// Uses invariant grouping, so 12345 shows as "12,345"; a count that was never taken shows a
    /// dash instead of a misleading 0.
    /// </summary>
    public string FilesText =>
        FilesCounted
            ? Files.ToString("N0", CultureInfo.InvariantCulture)
            : "—";
    /// <summary>
    /// Keeps at most one decimal place, so 2.74 idle days shows as "2.7 d"; a missing value shows a
    /// dash.
    /// </summary>
    public string IdleText => IdleDays is { } days
        ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} d", days)
        : "—";

    // The accessible name: label, badge and size, never the full path.
    public string AutomationName =>
        $"{DisplayLabel}, {Badge}, {RealisticText}" + (CanToggle ? ", can tick" : ", cannot tick");

    /// <summary>
    /// Decode one <c>item</c> event into a row.
    /// </summary>
    public static TankRow FromItem(EngineEvent ev)
    {
        var body = ev.Body;
        var cat = JsonRead.String(body, "category") ?? "";
        var blocked = JsonRead.String(body, "blocked") ?? "";
        // All four fields are handed to Safety.Classify, so a missing tier can still be decided
        // from risk, action or a block reason.
        var tier = Safety.Classify(
            JsonRead.String(body, "tier"),
            JsonRead.String(body, "risk"), JsonRead.String(body, "action"), blocked);
        // An explicit group on the event takes precedence; otherwise the group is looked up from
        // the category.
        var group = JsonRead.String(body, "group") ?? FilterGroups.GroupForCategory(cat);
        // The id falls back from id to path to category plus index, so an event with only category
        // "logs" and index 3 gets "logs:3".
        var id = JsonRead.String(body, "id")
            ?? JsonRead.String(body, "path")
            ?? $"{cat}:{JsonRead.Int64(body, "index", 0)}";
        // When "ticked" is present it decides, even if false; "selected" is read only when
        // "ticked" is absent.
        var wire = JsonRead.Has(body, "ticked")
            ? JsonRead.Bool(body, "ticked", false)
            : JsonRead.Bool(body, "selected", false);
        // A row the engine reports but does not command cannot be cleaned; it starts unticked.
        var actionable = RealisticBytes(body) > 0 || JsonRead.Has(body, "command");
        var files = ReportedSize.Files(body);

        // Each member is named by name, then label, then the last segment of its path, and sized
        // by allocated, then size, then 0.
        var members = JsonRead.Array(body, "members")
            .Select(m => new TankMember(
                JsonRead.String(m, "name")
                    ?? JsonRead.String(m, "label")
                    ?? NameOf(JsonRead.String(m, "path") ?? ""),
                JsonRead.String(m, "path") ?? "",
                JsonRead.Int64(m, "allocated", JsonRead.Int64(m, "size", 0))))
            .ToList();

        // Ticked needs both the tier's permission and an actionable row, so a wire tick on a
        // zero-size row with no command is dropped.
        return new TankRow
        {
            Id = id,
            Label = JsonRead.String(body, "label") ?? NameOf(ReportedSize.PathOf(body) ?? id),
            Path = ReportedSize.PathOf(body) ?? "",
            Category = cat,
            GroupId = group,
            Kind = JsonRead.String(body, "kind") ?? "",
            Action = JsonRead.String(body, "action") ?? "",
            Realistic = RealisticBytes(body),
            Listed = ReportedSize.Listed(body),
            Files = files.Value,
            FilesCounted = files.Known,
            IdleDays = ReportedSize.IdleDays(body),
            Tier = tier,
            BlockedReason = blocked,
            What = JsonRead.String(body, "why") ?? JsonRead.String(body, "what") ?? "",
            WhatHappens = JsonRead.String(body, "what_happens") ?? HappensFor(
                tier, JsonRead.String(body, "action"), blocked),
            HowBack = JsonRead.String(body, "how_back") ?? "",
            Ticked = Safety.MayStartTicked(tier, wire) && actionable,
            Estimating = JsonRead.Bool(body, "estimating", false),
            Placeholder = JsonRead.Bool(body, "placeholder", false),
            Reparse = JsonRead.String(body, "reparse") ?? "",
            Links = (int)JsonRead.Int64(body, "links", 0),
            Members = members,
        };
    }

    /// <summary>
    /// The realistic figure a grid row displays: <c>realistic</c>, then <c>reclaim</c>. A
    /// shared-blocks finding reads as 0 rather than falling back to the allocated size.
    /// </summary>
    private static long RealisticBytes(JsonElement body)
    {
        // The first readable key wins even when it is 0. For example, a body with no realistic or
        // reclaim key and shared_blocks true returns 0, even if allocated is 4096.
        if (JsonRead.TryInt64(body, "realistic", out var realistic))
            return realistic;
        if (JsonRead.TryInt64(body, "reclaim", out var reclaim))
            return reclaim;
        if (JsonRead.Bool(body, "shared_blocks", false))
            return 0;
        // Here allocated is read before alloc; MeasuredRow checks them in the opposite order.
        return JsonRead.Int64(body, "allocated", JsonRead.Int64(body, "alloc", 0));
    }

    /// <summary>
    /// Used only when the event carries no what_happens text. A non-blank block reason takes
    /// precedence over the tier, and report or blocked tiers get the fixed report text.
    /// </summary>
    static string HappensFor(SafetyTier tier, string action, string blocked)
    {
        if (!string.IsNullOrWhiteSpace(blocked))
            return blocked; // the engine's block reason is spoken as it stands
        if (tier is SafetyTier.Report or SafetyTier.Blocked)
            return ReportHappens;
        return string.Equals(action, "trash", StringComparison.OrdinalIgnoreCase)
            ? "Moved to the Recycle Bin, if you clean the tank. This build only dry-runs."
            : "Removed, if you clean the tank. This build only dry-runs.";
    }

    const string ReportHappens = "Nothing. Report-only rows cannot be cleaned.";
    const string Measured =
        "Measured by the scan engine. The rules layer has not classified this, so it stays report-only.";
    const string Stays = "It stays on disk.";

    /// <summary>
    /// Rows come out in array order, files first, then directories, then developer builds. Each
    /// becomes a Report-tier info row that carries the provisional flag.
    /// </summary>
    public static IReadOnlyList<TankRow> FromScan(JsonElement body, bool provisional)
    {
        var rows = new List<TankRow>();
        foreach (var file in JsonRead.Array(body, "top_files"))
            rows.Add(MeasuredRow(file, "file", "files", "file", provisional, true));
        foreach (var dir in JsonRead.Array(body, "top_dirs"))
            rows.Add(MeasuredRow(dir, "dir", "files", "dir", provisional, false));
        foreach (var dev in JsonRead.Array(body, "devbuilds"))
        {
            var devRow = MeasuredRow(dev, "devbuild", "developer", "devbuilds", provisional, false);
            var devLabel = JsonRead.String(dev, "name");
            // A developer build that has a non-blank name is relabelled with it, and its kind
            // defaults to "devbuild".
            if (!string.IsNullOrWhiteSpace(devLabel))
                devRow = Copy(devRow, devLabel, JsonRead.String(dev, "kind") ?? "devbuild");
            rows.Add(devRow);
        }
        return rows;
    }

    // The last segment of a path, ignoring trailing separators.
    public static string NameOf(string path)
    {
        // For example, "C:\Temp\logs\" trims to "C:\Temp\logs", the last separator is at index 7,
        // and the result is "logs". Text without any separator is returned whole after trimming.
        var trimmed = path.TrimEnd('\\', '/');
        var cut = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
        if (cut < 0 || cut >= trimmed.Length - 1)
            return trimmed;
        return trimmed.Substring(cut + 1);
    }

    private static TankRow MeasuredRow(
        JsonElement row, string prefix, string group, string category,
        bool provisional, bool oneFile)
    {
        var path = JsonRead.String(row, "path") ?? "";
        var allocated = JsonRead.Int64(row, "alloc", JsonRead.Int64(row, "allocated", 0));
        var listed = JsonRead.Int64(row, "logical", 0);
        // A logical size of 0 or below falls back to the allocated size, so Listed is never lower
        // than 0 when allocated is present.
        if (listed <= 0) listed = allocated;
        // Ticked stays at its default of false, and FilesCounted is true even when files
        // defaulted.
        return new TankRow
        {
            Id = prefix + ":" + path,
            Label = NameOf(path),
            Path = path,
            Category = category,
            GroupId = group,
            Kind = prefix,
            Action = "info",
            Realistic = allocated,
            Listed = listed,
            Files = (int)JsonRead.Int64(row, "files", oneFile ? 1 : 0),
            FilesCounted = true,
            Tier = SafetyTier.Report,
            What = Measured,
            WhatHappens = ReportHappens,
            HowBack = Stays,
            Provisional = provisional,
        };
    }

    /// <summary>
    /// Copies every field MeasuredRow sets but swaps in the new label and kind; fields MeasuredRow
    /// never sets stay at their defaults.
    /// </summary>
    private static TankRow Copy(TankRow row, string label, string kind) => new()
    {
        Id = row.Id,
        Label = label,
        Path = row.Path,
        Category = row.Category,
        GroupId = row.GroupId,
        Kind = kind,
        Action = row.Action,
        Realistic = row.Realistic,
        Listed = row.Listed,
        Files = row.Files,
        FilesCounted = row.FilesCounted,
        Tier = row.Tier,
        What = row.What,
        WhatHappens = row.WhatHappens,
        HowBack = row.HowBack,
        Provisional = row.Provisional,
    };

    /// <summary>
    /// The null-conditional call makes a change with no subscribers a no-op.
    /// </summary>
    private void Changed(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
