/*
 * Tests run the scan-and-clean flow against the mock engine. A scan stream is collected into a
 * TankSession, and rows are ticked or confirmed by safety tier. A confirmation then builds a clean
 * request, and an apply report read from engine output updates the session. Every async test
 * starts from its own fresh scan through the ScanAsync helper, so the tests share no session
 * state. The synchronous tests parse apply output lines directly and check which argument lists
 * DryRunGuard accepts or rejects.
 */
namespace TidyTank.Tests;

public class ScanAndCleanTests
{
    /// <summary>
    /// Drains the whole scan stream into a list first, then starts a scan on a new session and
    /// applies all events as one batch, in that order.
    /// </summary>
    internal static async Task<TankSession> ScanAsync(IEngineClient client)
    {
        var events = new List<EngineEvent>();
        await foreach (var ev in client.ScanAsync()) events.Add(ev);
        var session = new TankSession();
        session.BeginScan();
        session.ApplyBatch(events);
        return session;
    }

    /// <summary>
    /// Lets JSON fixtures be written with single quotes inside C# strings; every apostrophe becomes
    /// a double quote, so fixture text can't hold a literal apostrophe.
    /// </summary>
    static string Line(string json) => json.Replace('\'', '"');

    [Fact]
    public async Task MockScanFillsTheSessionFromTheFixtureBesideTheApp()
    {
        // The first argument is the program name and only --mock follows, unlike the
        // missing-fixture test, which adds --fixture.
        var client = EngineClients.Create(LaunchOptions.Parse(["TidyTank.exe", "--mock"]));
        var session = await ScanAsync(client);

        Assert.Equal("mock", client.BackendName);
        Assert.True(session.IsSample);
        Assert.Equal(ScanOutcome.Finished, session.Outcome);
        Assert.Equal(6, session.All.Count);
        Assert.Equal(48_000_000_000, session.FreeBytes);
        // The two pre-ticked rows are caches#1 and temp#2, which the later tests find ticked
        // without any toggling.
        Assert.Equal(2, session.TickedCount);
        Assert.Contains(session.All, row => row.GroupId == FilterGroups.Caches);
        // Order() sorts by enum value, so this expected array also pins the order Safe, Ask,
        // Report, Blocked.
        Assert.Equal([SafetyTier.Safe, SafetyTier.Ask, SafetyTier.Report, SafetyTier.Blocked],
            session.All.Select(row => row.Tier).Distinct().Order());
    }

    [Fact]
    public async Task MockScanOfAMissingFixtureEndsInOneError()
    {
        // A missing fixture does not throw out of the scan; it ends as a Failed outcome with the
        // file name in ErrorText.
        var session = await ScanAsync(EngineClients.Create(LaunchOptions.Parse(["--mock", "--fixture", "/nowhere/none.jsonl"])));
        Assert.Equal(ScanOutcome.Failed, session.Outcome);
        Assert.Contains("none.jsonl", session.ErrorText);
    }

    [Fact]
    public async Task TickingFollowsTheTiersAndAnAskRowNeedsItsCheck()
    {
        var session = await ScanAsync(EngineClients.Create(LaunchOptions.Parse(["--mock"])));

        // caches#1 starts ticked, so the first toggle unticks it and the second ticks it again.
        Assert.Equal(ToggleIntent.Unticked, session.TryToggle("caches#1"));
        Assert.Equal(ToggleIntent.Ticked, session.TryToggle("caches#1"));
        // An Ask row is not ticked by TryToggle; it stays unticked until ConfirmTick succeeds.
        Assert.Equal(ToggleIntent.NeedsCheck, session.TryToggle("devbuilds#4"));
        Assert.False(session.All.Single(row => row.Id == "devbuilds#4").Ticked);
        Assert.True(session.ConfirmTick("devbuilds#4"));
        Assert.Equal(ToggleIntent.Refused, session.TryToggle("downloads#5"));
        Assert.Equal(ToggleIntent.Refused, session.TryToggle("system#6"));
        Assert.False(session.ConfirmTick("system#6"));
        // 3 is caches#1 and temp#2 from the fixture plus devbuilds#4 after its check; the refused
        // rows add nothing.
        Assert.Equal(3, session.ConfirmCount);
    }

    [Fact]
    public async Task ARealCleanWithAnAskRowNeedsTheTypedCount()
    {
        var session = await ScanAsync(EngineClients.Create(LaunchOptions.Parse(["--mock"])));
        session.ConfirmTick("devbuilds#4");
        // With an Ask row among the sendable rows, a real clean needs the count typed while a dry
        // run does not.
        var sendable = session.All.Where(CleanConfirmation.CanSend).ToList();
        Assert.True(CleanConfirmation.NeedsTypedCount(sendable, dryRun: false));
        Assert.False(CleanConfirmation.NeedsTypedCount(sendable, dryRun: true));

        // The typed count must equal the 3 sendable rows and confirmedByUser must be set; "2"
        // fails on the count, "3" without the flag also fails, and neither attempt records a
        // LastClean.
        Assert.Equal(ConfirmResult.Mismatch, session.TryConfirm("2", dryRun: false, confirmedByUser: true));
        Assert.Equal(ConfirmResult.Mismatch, session.TryConfirm("3", dryRun: false, confirmedByUser: false));
        Assert.Null(session.LastClean);
        Assert.Equal(ConfirmResult.Accepted, session.TryConfirm("3", dryRun: false, confirmedByUser: true));
        // The ids are sorted before comparing, and Token keeps the typed text as given.
        Assert.Equal(["caches#1", "devbuilds#4", "temp#2"], session.LastClean!.Ids.Order());
        Assert.True(session.LastClean.ConfirmedByUser);
        Assert.Equal("3", session.LastClean.Token);

        // ToList takes the ticked rows first, so toggling does not change the sequence being
        // walked; with none left, NothingTicked wins even over a matching "0".
        foreach (var row in session.All.Where(row => row.Ticked).ToList()) session.TryToggle(row.Id);
        Assert.Equal(ConfirmResult.NothingTicked, session.TryConfirm("0", dryRun: false, confirmedByUser: true));
    }

    [Fact]
    public async Task AnApplyReportIsReadBackAndDropsTheRemovedRows()
    {
        var session = await ScanAsync(EngineClients.Create(LaunchOptions.Parse(["--mock"])));
        // The output mixes progress lines, a non-JSON line and the final report, so each parser
        // has to pick out its own lines.
        var stdout = string.Join("\n",
            Line("{'v':1,'event':'apply_progress','phase':'start','index':1,'total':2,'id':'caches#1','label':'Browser cache','bytes':1800000000,'ok':null,'message':''}"),
            Line("{'v':1,'event':'apply_progress','phase':'done','index':1,'total':2,'id':'caches#1','label':'Browser cache','bytes':1800000000,'ok':true,'message':''}"),
            Line("{'v':1,'event':'apply_progress','phase':'done','index':2,'total':2,'id':'temp#2','label':'Temporary files','bytes':950000000,'ok':false,'message':'in use'}"),
            "not json",
            Line("{'v':1,'event':'report','dry_run':false,'deleted':true,'free_before':48000000000,'free_after':49800000000,'freed':1800000000,"
                + "'removed':[{'id':'caches#1','label':'Browser cache','path':'C:/c','bytes':1800000000}],"
                + "'skipped':[{'id':'temp#2','label':'Temporary files','reason':'in use','bytes':950000000}],'errors':[],'freed_note':''}"));

        // Two items totalling 1,800,000,000 + 950,000,000 = 2,750,000,000 bytes.
        var progress = new CleanProgress(2, 2_750_000_000, dryRun: false);
        // TryParse yields null for the "not json" line and the report line, so only the three
        // progress steps are applied.
        foreach (var line in stdout.Split('\n'))
            if (ApplyProgress.TryParse(line) is { } step) progress.Apply(step);
        // Progress lines alone leave the phase at Deleting; ok true counts one deletion and ok
        // false records the one failure.
        Assert.Equal(CleanPhase.Deleting, progress.Phase);
        Assert.Equal(1, progress.DeletedCount);
        Assert.Single(progress.Failures);

        var report = CleanReport.Parse(stdout);
        // Finish moves the phase to Finished; FreedBytes then matches the report's freed value,
        // which the headline shows as 1.8 GB.
        progress.Finish(report);
        Assert.Equal(CleanPhase.Finished, progress.Phase);
        Assert.Equal(1_800_000_000, progress.FreedBytes);
        Assert.Equal("in use", report.Skipped.Single().Reason);
        Assert.Equal("Freed 1.8 GB from 1 items.", report.Headline);

        // Only caches#1 is removed because temp#2 was skipped, and FreeBytes takes the report's
        // free_after value.
        Assert.Equal(1, session.ApplyClean(report));
        Assert.DoesNotContain(session.All, row => row.Id == "caches#1");
        Assert.Equal(49_800_000_000, session.FreeBytes);
    }

    [Fact]
    public void ApplyOutputWithoutAReportIsAnErrorAndOnlyProgressLinesParse()
    {
        // Parse throws when no report event is present, while TryParse returns null for a report
        // event, an unknown phase or broken JSON.
        Assert.Throws<ProtocolParseException>(() => CleanReport.Parse(Line("{'v':1,'event':'apply_progress','phase':'done'}")));
        Assert.Null(ApplyProgress.TryParse(Line("{'v':1,'event':'report'}")));
        Assert.Null(ApplyProgress.TryParse(Line("{'v':1,'event':'apply_progress','phase':'later'}")));
        Assert.Null(ApplyProgress.TryParse("{"));
    }

    [Fact]
    public async Task AMockCleanIsADryRunReportWithProgress()
    {
        var session = await ScanAsync(EngineClients.Create(LaunchOptions.Parse(["--mock"])));
        // A dry run is accepted with an empty token.
        Assert.Equal(ConfirmResult.Accepted, session.TryConfirm("", dryRun: true, confirmedByUser: true));
        var steps = new List<ApplyProgress>();
        // A second mock client applies the request, and steps.Add collects each progress callback:
        // 4 steps for the 2 would-remove items.
        var report = await EngineClients.Create(LaunchOptions.Parse(["--mock"])).ApplyAsync(session.LastClean!, default, steps.Add);

        Assert.True(report.DryRun);
        Assert.Equal(2, report.WouldRemove.Count);
        Assert.Equal(4, steps.Count);
        // A dry-run report removes no rows, so all six stay.
        Assert.Equal(0, session.ApplyClean(report));
        Assert.Equal(6, session.All.Count);
    }

    [Fact]
    public async Task TheRustEngineRefusesACleanAndTheTankKeepsItsRows()
    {
        var session = await ScanAsync(EngineClients.Create(LaunchOptions.Parse(["--mock"])));
        // devbuilds#4 is not ticked here, so only caches#1 and temp#2 are sendable and "2" is the
        // matching count.
        Assert.Equal(ConfirmResult.Accepted, session.TryConfirm("2", dryRun: false, confirmedByUser: true));
        // Although a real clean was confirmed, the rust engine returns a dry-run report with a
        // single error, which also serves as the headline.
        var report = await EngineClients.Create(LaunchOptions.Parse(["--engine", "rust"])).ApplyAsync(session.LastClean!);

        Assert.True(report.DryRun);
        Assert.Equal(0, session.ApplyClean(report));
        Assert.Equal(6, session.All.Count);
        Assert.Equal(report.Errors.Single(), report.Headline);
    }

    [Fact]
    public void TheGuardRefusesLiveFlagsAndMismatchedDryRuns()
    {
        // Ensure rejects --yes, EnsurePython rejects this bare --json list, and EnsureApply
        // rejects lists whose --dry-run flag disagrees with the dryRun argument.
        Assert.Throws<InvalidOperationException>(() => DryRunGuard.Ensure(["-m", "tidytank", "engine", "--yes"]));
        Assert.Throws<InvalidOperationException>(() => DryRunGuard.EnsurePython(["-m", "tidytank", "--json"]));
        Assert.Throws<InvalidOperationException>(() => DryRunGuard.EnsureApply(["-m", "tidytank", "apply", "--json"], dryRun: true));
        Assert.Throws<InvalidOperationException>(() => DryRunGuard.EnsureApply(["-m", "tidytank", "apply", "--dry-run"], dryRun: false));

        // Every launch built here, including a live apply, must pass the general Ensure check
        // without throwing.
        var launches = new[]
        {
            PythonLaunch.Create(null, null), PythonLaunch.Engine(null, null), PythonLaunch.Apply(null, null, dryRun: false),
            PythonLaunch.Apply(null, null, dryRun: true), RustLaunch.ScanJsonl(null, "/home"),
        };
        foreach (var launch in launches) DryRunGuard.Ensure(launch.Arguments);
    }
}
