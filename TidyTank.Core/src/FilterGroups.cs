using System.Globalization;

namespace TidyTank;

/// <summary>
/// The scope groups the filter bar shows. Every category maps to exactly one group;
/// unknown categories fall under the user's files.
/// </summary>
public static class FilterGroups {
    public const string All = "all", Caches = "caches", Developer = "developer", System = "system",
        Apps = "apps", Files = "files", Vms = "vms", Biggest = "biggest", TickedView = "ticked";

    /// <summary>A scope key, its bar label, and its 1-6 shortcut.</summary>
    public readonly record struct ScopeGroup(string Id, string Label, char Key);

    /// <summary>
    /// List order is bar order, and the shortcut keys '1' to '6' follow it.
    /// </summary>
    public static readonly IReadOnlyList<ScopeGroup> Bar = [
        new(Caches, "Caches & logs", '1'),
        new(Developer, "Developer tools", '2'),
        new(System, "System", '3'),
        new(Apps, "Apps", '4'),
        new(Files, "Your files", '5'),
        new(Vms, "Virtual machines", '6'),
    ];

    /// <summary>Map a populated bucket's category back to the group the bar shows it under.</summary>
    public static string GroupForCategory(string? category) =>
        category is not null && CategoryGroup.TryGetValue(category, out string? group) ? group : Files;

    public static string Label(string groupId) {
        foreach (ScopeGroup group in Bar) {
            if (string.Equals(group.Id, groupId, StringComparison.OrdinalIgnoreCase)) {
                return group.Label;
            }
        }
        // Ids not on the bar, including All, Biggest and TickedView, come back as the raw id.
        return groupId;
    }

    /// <summary>
    /// Lookups ignore case, so "Caches" and "caches" land together. Category keys are not group
    /// ids: "logs" goes to System, and "temp" joins Caches.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryGroup = new(StringComparer.OrdinalIgnoreCase) {
        ["caches"] = Caches, ["temp"] = Caches,
        ["derived"] = Developer, ["builds"] = Developer, ["devbuilds"] = Developer,
        ["sims"] = Developer, ["runtimes"] = Developer, ["xctest"] = Developer,
        ["devsupport"] = Developer, ["android"] = Developer, ["docker"] = Developer,
        ["system"] = System, ["snapshots"] = System, ["logs"] = System,
        ["apps"] = Apps,
        ["downloads"] = Files, ["trash"] = Files, ["widen"] = Files,
        ["vms"] = Vms,
    };
}

/// <summary>How big a thing is on a disk map and in the sheet — decimal units, what Finder shows.</summary>
public static class FinderSize {
    public static string Format(long bytes) {
        // Negative sizes show as "0 B".
        double value = bytes < 0 ? 0 : bytes;
        if (value < 1000) {
            return $"{(long)value} B";
        }
        foreach (string unit in new[] { "KB", "MB", "GB", "TB" }) {
            value /= 1000;
            // TB is the last unit, so anything larger stays in TB, e.g. 5,000,000,000,000,000
            // bytes gives "5000.0 TB".
            if (value < 1000 || unit == "TB") {
                // GB and TB always keep one decimal, while KB and MB drop it from 100 up:
                // 1,500,000 bytes gives "1.5 MB", 250,000,000 gives "250 MB", 250,000,000,000
                // gives "250.0 GB".
                string format = unit is "GB" or "TB" || value < 100 ? "{0:0.0} {1}" : "{0:0} {1}";
                // Invariant culture keeps the decimal point a dot whatever the user's locale.
                return string.Format(CultureInfo.InvariantCulture, format, value, unit);
            }
        }
        return string.Format(CultureInfo.InvariantCulture, "{0:0.0} TB", value);
    }
}
