namespace TidyTank;

/// <summary>
/// The top-line filter bar: "All" plus six named scopes, each engine category
/// mapped to one of them.
/// </summary>
public static class FilterGroups
{
    /// <summary>
    /// Not in Bar: it has no key and Label returns the id itself.
    /// </summary>
    public const string All = "all";
    public const string Caches = "caches";
    public const string Developer = "developer";
    public const string System = "system";
    public const string Apps = "apps";
    public const string Files = "files";
    public const string Vms = "vms";
    public const string Biggest = "biggest";

    /// The ticked categories wherever they sit.
    public const string TickedView = "ticked";

    public readonly record struct ScopeGroup(string Id, string Label, char Key);

    /// The bar, in order. Keys 1–6 apply them.
    public static readonly IReadOnlyList<ScopeGroup> Bar =
    [
        new(Caches, "Caches & logs", '1'),
        new(Developer, "Developer tools", '2'),
        new(System, "System", '3'),
        new(Apps, "Apps", '4'),
        new(Files, "Your files", '5'),
        new(Vms, "Virtual machines", '6'),
    ];

    /// <summary>
    /// Case-insensitive, so "Caches" and "CACHES" both map to the caches scope.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryGroup =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["caches"] = Caches,
            ["temp"] = Caches,
            ["derived"] = Developer,
            ["builds"] = Developer,
            ["devbuilds"] = Developer,
            ["sims"] = Developer,
            ["runtimes"] = Developer,
            ["xctest"] = Developer,
            ["devsupport"] = Developer,
            ["android"] = Developer,
            ["docker"] = Developer,
            ["system"] = System,
            ["snapshots"] = System,
            ["logs"] = System,
            ["apps"] = Apps,
            ["downloads"] = Files,
            ["trash"] = Files,
            ["widen"] = Files,
            ["vms"] = Vms,
        };

    /// <summary>
    /// Null or unknown categories land in Files, so every category falls in some bar scope.
    /// </summary>
    public static string GroupForCategory(string category) =>
        category != null && CategoryGroup.TryGetValue(category, out var group) ? group : Files;

    public static string Label(string groupId)
    {
        foreach (var candidate in Bar)
        {
            if (string.Equals(candidate.Id, groupId, StringComparison.OrdinalIgnoreCase))
            {
                return candidate.Label;
            }
        }

        // Ids not in the bar, such as all, biggest or ticked, come back as given.
        return groupId;
    }
}
