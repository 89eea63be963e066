namespace TidyTank.Tests;

public class EngineAndListTests
{
    static string Lines(params string[] lines) => string.Join("\n", lines).Replace('\'', '"');

    static CleanRequest Request(bool dryRun, bool confirmed) =>
        new("1", [new CleanTarget("caches#1", "Cache", "/home/cache", "caches", "caches", 100)], 100, dryRun, confirmed);

    [Fact]
    public async Task PythonEngineLinesAreTranslatedIntoTheSession()
    {
        var transport = new ScriptedTransport("")
        {
            StreamOutput = Lines(
                "{'event':'hello','version':'2.1','delete_enabled':false,'tool':'tidytank'}",
                "{'event':'volume','volume':'Disk','free_bytes':1000,'total_bytes':5000}",
                "{'event':'progress','pct':40,'place':'AppData'}",
                "{'event':'item','item':{'category':'caches','id':7,'label':'Cache','path':'/h/.cache','safety':'safe','action':'delete','size':300,'realistic_size':250,'ticked':true}}",
                "{'event':'item','item':{'category':'downloads','id':8,'label':'Downloads','path':'/h/Downloads','safety':'info','action':'info','size':900}}",
                "{'event':'done','engine_note':'fast'}"),
        };
        var session = await ScanAndCleanTests.ScanAsync(new PythonCliEngineClient(null, "/h", transport));

        Assert.Equal("engine", transport.Last!.Arguments[^1]);
        Assert.Contains("\"cmd\":\"scan\"", transport.Requests![1]);
        Assert.Equal(["caches#7", "downloads#8"], session.All.Select(row => row.Id).Order());
        var cache = session.All.Single(row => row.Id == "caches#7");
        Assert.Equal((SafetyTier.Safe, true, 250L), (cache.Tier, cache.Ticked, cache.Realistic));
        Assert.Equal(SafetyTier.Report, session.All.Single(row => row.Id == "downloads#8").Tier);
        Assert.Equal((1000L, 5000L), (session.FreeBytes!.Value, session.TotalBytes!.Value));
        Assert.EndsWith("fast", session.Status);
    }

    [Fact]
    public async Task AnEngineThatNeverSaysHelloFallsBackToTheOneShotReport()
    {
        var transport = new ScriptedTransport(Lines(
            "{'version':'1','tool':'tidytank','free_at_look':7000,'dry_run':true,'candidates':[",
            "{'category':'temp','index':0,'label':'Temp','path':'/h/tmp','risk':'safe','reclaim':400,'selected':true}]}"))
        {
            StreamOutput = "",
        };
        var session = await ScanAndCleanTests.ScanAsync(new PythonCliEngineClient(null, "/h", transport));

        Assert.Contains("--dry-run", transport.Last!.Arguments);
        var row = Assert.Single(session.All);
        Assert.Equal(("temp:0", true, 400L), (row.Id, row.Ticked, row.Realistic));
        Assert.Equal(7000, session.FreeBytes);
    }

    [Fact]
    public async Task PythonApplySendsTheRequestAndReportsEachStep()
    {
        var transport = new ScriptedTransport(Lines(
            "{'v':1,'event':'apply_progress','phase':'start','index':1,'total':1,'id':'caches#1','label':'Cache','bytes':100,'ok':null}",
            "{'v':1,'event':'apply_progress','phase':'done','index':1,'total':1,'id':'caches#1','label':'Cache','bytes':100,'ok':true}",
            "{'v':1,'event':'report','dry_run':true,'would_remove':[{'id':'caches#1','label':'Cache','path':'/home/cache','bytes':100}]}"));
        var client = new PythonCliEngineClient(null, "/home", transport);
        var steps = new List<ApplyProgress>();

        var report = await client.ApplyAsync(Request(dryRun: true, confirmed: true), default, steps.Add);

        Assert.Equal(["apply", "--json", "--progress", "--dry-run"], transport.Last!.Arguments.Skip(2));
        Assert.Contains("\"targets\":[{\"id\":\"caches#1\"", transport.StandardInput);
        Assert.Equal([ApplyPhase.Start, ApplyPhase.Done], steps.Select(step => step.Phase));
        Assert.Equal("caches#1", report.WouldRemove.Single().Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ApplyAsync(Request(dryRun: true, confirmed: false)));
        Assert.Equal("The Rust engine never deletes. Use the Python backend.",
            (await new RustEngineClient(null, null, transport).ApplyAsync(Request(false, true))).Errors.Single());
    }

    [Fact]
    public void LaunchOptionsReadFlagsValuesAndTheAutoscanRule()
    {
        var options = LaunchOptions.Parse(["TidyTank.exe", "--engine=rust", "--root", "/h", "--yes", "--dry-run"], _ => null);
        Assert.Equal(("rust", "/h", true, true, false), (options.Engine, options.Root, options.RejectedLiveFlag, options.DryRun, options.Mock));
        Assert.False(options.Autoscan);

        Assert.True(LaunchOptions.Parse(["--autoscan"], _ => "0").Autoscan);
        Assert.True(LaunchOptions.Parse([], _ => "true").Autoscan);
        Assert.False(LaunchOptions.Parse(["--no-autoscan"], _ => "1").Autoscan);
        Assert.True(LaunchOptions.Parse(["--mock", "--snapshot", "/shots"], _ => null).Autoscan);
        Assert.Equal("python", LaunchOptions.Parse(["--engine"], _ => null).Engine);
    }

    [Theory]
    [InlineData("cache", true)]
    [InlineData("size:>1G", true)]
    [InlineData("size:>=3G", false)]
    [InlineData("age:>30d ext:log", true)]
    [InlineData("age:<30", false)]
    [InlineData("group:system path:Logs", true)]
    [InlineData("size:>lots", false)]
    public void QueryTermsMustAllMatch(string query, bool matches)
    {
        var row = new TankRow { Id = "1", Label = "crash cache", Path = "/var/Logs/app.log", Category = "logs", GroupId = "system", Realistic = 2_000_000_000, IdleDays = 45 };
        Assert.Equal(matches, QueryGrammar.Matches(row, query));
    }

    [Fact]
    public void ListDiffKeepsSurvivingEntriesAndReplacesOnlyBigChanges()
    {
        var model = new TankListModel();
        model.OpenGroups.Add("caches");
        TankRow Row(string id, long bytes) => new() { Id = id, Label = id, GroupId = "caches", Realistic = bytes };
        var live = new ListEntries();
        ListDiff.Apply(live, model.Flatten([Row("a", 300), Row("b", 200)]));
        var keptA = live.Single(entry => entry.Row?.Id == "a");

        var result = ListDiff.Apply(live, model.Flatten([Row("a", 300), Row("c", 100)]));

        Assert.False(result.Replaced);
        Assert.Equal((1, 1), (result.Inserted, result.Removed));
        Assert.Same(keptA, live.Single(entry => entry.Row?.Id == "a"));
        Assert.Equal(["a", "c"], live.Where(entry => !entry.IsHeader).Select(entry => entry.Row!.Id));

        var many = Enumerable.Range(0, ListDiff.MaxOps + 5).Select(i => Row("n" + i, i + 1)).ToList();
        Assert.True(ListDiff.Apply(live, model.Flatten(many)).Replaced);
        Assert.Equal(many.Count + 1, live.Count);
    }

    [Fact]
    public void ALocationScanFindsEveryFileAndTellsOlderBuildFiles()
    {
        var root = Directory.CreateTempSubdirectory("tidytank-location").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "app", "target", "debug"));
            var old = Path.Combine(root, "app", "target", "debug", "app.bin");
            File.WriteAllBytes(old, new byte[4096]);
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-60));
            File.WriteAllText(Path.Combine(root, "notes.txt"), "hello");

            var rows = new List<TankRow>();
            var unreadable = LocationFileScan.Read(root, CancellationToken.None, rows.AddRange);

            Assert.Equal(0, unreadable);
            Assert.Equal(["app.bin", "notes.txt"], rows.Select(row => row.Label).Order());
            Assert.Equal("TXT files", rows.Single(row => row.Label == "notes.txt").GroupId);
            Assert.Equal(["app.bin"], rows.Where(LocationFileScan.IsOlderBuildFile).Select(row => row.Label));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void DiskSearchStateShowsOnlyTheLatestRequestsResults()
    {
        var state = new DiskSearchState();
        Assert.Null(state.Begin("x"));
        var first = state.Begin("tax");
        var second = state.Begin("taxes");
        Assert.Equal(DiskSearchPhase.Indexing, state.Phase);

        Assert.True(state.Apply(DiskSearch.Parse(Lines("{'event':'disk_index','state':'ready','files':10}"))!));
        Assert.False(state.Apply(DiskSearch.Parse(Lines($"{{'event':'disk_results','id':'{first}','results':[{{'path':'/h/tax.pdf','logical':5}}]}}"))!));
        Assert.True(state.Apply(DiskSearch.Parse(Lines(
            $"{{'event':'disk_results','id':'{second}','q':'taxes','matched':1,'results':[{{'path':'/h/taxes','type':'folder','alloc':900}},{{'name':'none'}}]}}"))!));

        Assert.Equal(DiskSearchPhase.Results, state.Phase);
        Assert.Equal("taxes", state.Hits.Single().Name);
        Assert.Equal("1 match. Click it to show it in Explorer.", state.StatusText);
        Assert.Null(DiskSearch.Parse(Lines("{'event':'error','cmd':'scan','message':'no'}")));
        Assert.True(state.Apply(DiskSearch.Parse(Lines("{'event':'error','cmd':'disk_search','message':'Disk busy','locked':true}"))!));
        Assert.Equal((DiskSearchPhase.Error, "Disk busy", true), (state.Phase, state.StatusText, state.Locked));
    }
}
