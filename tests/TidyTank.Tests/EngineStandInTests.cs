namespace TidyTank.Tests;

/// <summary>End to end through ProcessEngineTransport and the engine stand-in in stubs/.</summary>
public sealed class EngineStandInTests : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder to the first ancestor holding stubs; if none has one,
    /// Parent runs out to null and the static initializer throws.
    /// </summary>
    static readonly string Stubs = FindStubs();
    readonly string _home = Directory.CreateTempSubdirectory("tidytank-home").FullName;

    public EngineStandInTests()
    {
        // This setting is process-wide, so every Python engine started by any test here resolves
        // modules from stubs first.
        Environment.SetEnvironmentVariable("PYTHONPATH", Stubs);
        // Each file has its own size so the asserts can tell rows apart. The three cleanable
        // folders add up to 5000 + 1000 + 3000 = 9000 freed, and the 700-byte download stays
        // behind.
        Write(".cache/web/a.bin", 5000);
        Write("AppData/Local/Temp/t.tmp", 1000);
        Write("code/app/target/b.o", 3000);
        Write("Downloads/tax-2025.pdf", 700);
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    static string FindStubs()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder!.FullName, "stubs"))) folder = folder.Parent;
        return Path.Combine(folder.FullName, "stubs");
    }

    void Write(string relative, int bytes)
    {
        var path = Path.Combine(_home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    string At(string relative) => Path.Combine(_home, relative);

    [Fact]
    public async Task APythonScanFillsTheSessionFromTheHome()
    {
        var session = await ScanAndCleanTests.ScanAsync(EngineClients.Create(LaunchOptions.Parse(["--root", _home])));

        Assert.Equal(ScanOutcome.Finished, session.Outcome);
        // Ordinal order puts uppercase before lowercase, so "Temp" sorts ahead of "target".
        Assert.Equal([".cache", "Downloads", "Temp", "target"], session.All.Select(row => row.Label).Order(StringComparer.Ordinal));
        var cache = session.All.Single(row => row.Label == ".cache");
        Assert.Equal((FilterGroups.Caches, 5000L, true, SafetyTier.Safe), (cache.GroupId, cache.Realistic, cache.Ticked, cache.Tier));
        Assert.Equal(SafetyTier.Ask, session.All.Single(row => row.Label == "target").Tier);
        Assert.Equal(SafetyTier.Report, session.All.Single(row => row.Label == "Downloads").Tier);
        Assert.True(session.TotalBytes > 0 && session.FreeBytes > 0);
    }

    [Fact]
    public async Task TheOneShotReportIsReadThroughTheReportAdapter()
    {
        var raw = await new ProcessEngineTransport().ReadAllAsync(PythonLaunch.Create(null, _home), CancellationToken.None);
        var session = new TankSession();
        session.ApplyBatch(PythonReportAdapter.ToEvents(raw));

        Assert.Equal(4, session.All.Count);
        // target is Ask and Downloads is Report, so neither starts ticked, which leaves two of the
        // four rows ticked.
        Assert.Equal(2, session.TickedCount);
        Assert.Equal(3000, session.All.Single(row => row.Label == "target").Realistic);
    }

    [Fact]
    public async Task TheRustScannerStreamsTheSameHome()
    {
        var options = LaunchOptions.Parse(["--engine", "rust", "--engine-path", Path.Combine(Stubs, "tidytank-engine"), "--root", _home]);
        var session = await ScanAndCleanTests.ScanAsync(EngineClients.Create(options));

        Assert.Equal(ScanOutcome.Finished, session.Outcome);
        Assert.Contains(session.All, row => row.Path == At(".cache") && row.Ticked);
        Assert.Equal(4, session.All.Count);
    }

    [Fact]
    public async Task CancellingARustScanStopsTheEngine()
    {
        var engine = At("slow-engine");
        // The script writes its pid into the folder given as its fourth argument, then renames the
        // file so the poll never reads a half-written one. exec makes sleep keep that same pid.
        File.WriteAllText(engine, "#!/bin/sh\necho $$ > \"$4/pid.tmp\" && mv \"$4/pid.tmp\" \"$4/engine.pid\"\nexec sleep 60\n");
        // Works only on Unix; the /proc check below further assumes Linux.
        File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var client = EngineClients.Create(LaunchOptions.Parse(["--engine", "rust", "--engine-path", engine, "--root", _home]));
        using var cancel = new CancellationTokenSource();
        var scan = Task.Run(async () => { await foreach (var ev in client.ScanAsync(cancel.Token)) { } });
        while (!File.Exists(At("engine.pid")) && !scan.IsCompleted) await Task.Delay(20);

        // Cancel only once the pid file exists, so the check below watches a process that really
        // started.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);
        var running = "/proc/" + File.ReadAllText(At("engine.pid")).Trim();
        // Waits up to 50 × 100 ms = 5 s for the engine process to disappear.
        for (var wait = 0; wait < 50 && Directory.Exists(running); wait++) await Task.Delay(100);
        Assert.False(Directory.Exists(running));
    }

    [Fact]
    public async Task ACleanRunsDryThenForRealAndSkipsWhatIsOutsideTheHome()
    {
        var options = LaunchOptions.Parse(["--root", _home]);
        var session = await ScanAndCleanTests.ScanAsync(EngineClients.Create(options));
        // target is Ask and must be confirmed by hand, which makes three ticked rows and the typed
        // count "3".
        session.ConfirmTick(session.All.Single(row => row.Label == "target").Id);
        Assert.Equal(ConfirmResult.Accepted, session.TryConfirm("3", dryRun: false, confirmedByUser: true));
        // This folder lives outside the home, so Dispose does not remove it; it is deleted at the
        // end of the test instead.
        var outside = Directory.CreateTempSubdirectory("tidytank-outside").FullName;
        var request = session.LastClean! with
        {
            Targets = [.. session.LastClean!.Targets, new CleanTarget("x", "Outside", outside, "temp", "temp", 1)],
        };
        var client = EngineClients.Create(options);

        // The dry run lists only the three home targets and leaves the files in place.
        var dry = await client.ApplyAsync(request with { DryRun = true });
        Assert.True(dry.DryRun);
        Assert.Equal(3, dry.WouldRemove.Count);
        Assert.True(File.Exists(At(".cache/web/a.bin")));

        var steps = new List<ApplyProgress>();
        var real = await client.ApplyAsync(request, default, steps.Add);
        // Two steps per target, and four targets counting the outside one.
        Assert.Equal(8, steps.Count);
        Assert.Equal(9000, real.Freed);
        Assert.Equal("Outside", real.Skipped.Single().Label);
        Assert.True(Directory.Exists(outside));
        Assert.False(Directory.Exists(At(".cache")) || Directory.Exists(At("AppData/Local/Temp")) || Directory.Exists(At("code/app/target")));
        Assert.Single(Directory.GetDirectories(At(".tidytank-trash")));

        Assert.Equal(3, session.ApplyClean(real));
        Assert.Equal(["Downloads"], session.All.Select(row => row.Label));
        Directory.Delete(outside);
    }

    [Fact]
    public async Task ADiskSearchAnswersTheLatestQueryBiggestFirst()
    {
        var options = LaunchOptions.Parse(["--root", _home]);
        var state = new DiskSearchState();
        var done = new TaskCompletionSource();
        using var client = new DiskSearchClient(
            (onLine, onExit) => new ProcessEngineSession(DiskSearch.Launch(options)!, onLine, onExit),
            ev =>
            {
                // The callback may run on another thread, so state is touched only under its lock,
                // here and in the test body.
                lock (state) if (state.Apply(ev) && state.Phase is DiskSearchPhase.Results or DiskSearchPhase.Error) done.TrySetResult();
            });

        string id;
        // A one-character query yields no id, so nothing is sent for it.
        lock (state) id = state.Begin("a")!;
        Assert.Null(id);
        lock (state) id = state.Begin("ta")!;
        client.Search(id, "ta", fresh: state.TakeFresh());
        // Throws TimeoutException if neither results nor an error arrive within 30 s.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(DiskSearchPhase.Results, state.Phase);
        // Folders count their contents, biggest first: target 3000, AppData 1000 through
        // Temp/t.tmp, then tax-2025.pdf 700.
        Assert.Equal(["target", "AppData", "tax-2025.pdf"], state.Hits.Select(hit => hit.Name));
        Assert.True(state.Hits[0].IsFolder);
    }
}
