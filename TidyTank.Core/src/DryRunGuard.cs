namespace TidyTank;

/// <summary>
/// The last look at an engine argv before it starts: nothing may turn deleting on behind the
/// user's back. Each check throws <see cref="InvalidOperationException"/> and starts nothing.
/// </summary>
public static class DryRunGuard
{
    /// <summary>The flags LaunchOptions rejects, because they would delete without the typed count.</summary>
    static readonly string[] LiveFlags = ["--yes", "--live", "--allow-delete"];

    public static void Ensure(IReadOnlyList<string> args)
    {
        var live = args.FirstOrDefault(arg => LiveFlags.Contains(arg.Trim(), StringComparer.OrdinalIgnoreCase));
        if (live is not null)
            throw new InvalidOperationException($"Refusing to start the engine with {live}.");
    }

    /// <summary>The one-shot report only ever runs as a dry run.</summary>
    public static void EnsurePython(IReadOnlyList<string> args)
    {
        Ensure(args);
        if (!args.Contains("--dry-run"))
            throw new InvalidOperationException("Refusing to run the one-shot report without --dry-run.");
    }

    /// <summary>An apply deletes only when the user asked for a real clean.</summary>
    public static void EnsureApply(IReadOnlyList<string> args, bool dryRun)
    {
        Ensure(args);
        if (args.Contains("--dry-run") != dryRun)
            throw new InvalidOperationException(dryRun
                ? "Refusing a dry-run clean without --dry-run."
                : "Refusing a clean whose --dry-run was not asked for.");
    }
}
