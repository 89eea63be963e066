/*
 * Replays a recorded scan and fakes a clean for the mock backend. FindFixture finds the sample
 * file by walking up from the app's base folder, and FromFile wraps a path without checking it.
 * Each ScanAsync call reads and parses that whole file before yielding its events in order; a read
 * or parse failure becomes a single error event instead. ApplyAsync never touches the disk: it
 * raises a start and a done progress step for each target and returns a dry-run report listing
 * every target as a would-remove row.
 */
using System.Runtime.CompilerServices;

namespace TidyTank;

/// <summary>
/// The --mock backend: replays a recorded scan from a JSONL fixture and answers every clean with a
/// dry-run report. It deletes nothing.
/// </summary>
public sealed class MockEngineClient : IEngineClient
{
    const string FixtureName = "sample-scan.jsonl";
    readonly string _path;

    MockEngineClient(string path) => _path = path;

    public string BackendName => "mock";

    public static IEngineClient FromFile(string path) => new MockEngineClient(path);

    /// <summary>
    /// The sample beside the app, or the core's own Fixtures folder when the app runs from a
    /// source checkout; null when neither is found.
    /// </summary>
    public static string? FindFixture()
    {
        // Walks from the app's base folder up to the drive root, nearest first, and at each level
        // tries the Fixtures folder there before TidyTank.Core/Fixtures, so a build output folder
        // inside a source checkout finds the core's fixture once the walk reaches the folder
        // holding TidyTank.Core.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            foreach (var candidate in new[]
            {
                Path.Combine(folder.FullName, "Fixtures", FixtureName),
                Path.Combine(folder.FullName, "TidyTank.Core", "Fixtures", FixtureName),
            })
            {
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    public async IAsyncEnumerable<EngineEvent> ScanAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        IReadOnlyList<EngineEvent> events;
        string? failure = null;
        // The failure is kept and yielded after the try block, because C# forbids a yield return
        // inside a try that has a catch clause.
        try
        {
            // The whole file is parsed before anything is yielded, so a bad line anywhere gives
            // only the error event and no partial scan.
            events = EngineEventParser.ParseStream(await File.ReadAllTextAsync(_path, cancellationToken));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ProtocolParseException)
        {
            events = [];
            failure = $"Couldn't read the sample data at {_path}. {ex.Message}";
        }
        if (failure is not null)
        {
            yield return EngineEventParser.Error(failure);
            yield break;
        }
        foreach (var evt in events)
        {
            // Everything is already in memory, so cancelling here just stops the replay between
            // events.
            cancellationToken.ThrowIfCancellationRequested();
            yield return evt;
        }
    }

    public Task<CleanReport> ApplyAsync(
        CleanRequest request,
        CancellationToken cancellationToken = default,
        Action<ApplyProgress>? onProgress = null)
    {
        var rows = new List<CleanRow>();
        var total = request.Targets.Count;
        // Indexes are 1-based to match the engine's progress lines, so three targets report 1, 2
        // and 3 of 3.
        foreach (var (target, index) in request.Targets.Select((target, index) => (target, index + 1)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Ok is null on the start step and true on the done step, as in a real step that has
            // not yet finished.
            onProgress?.Invoke(new ApplyProgress(ApplyPhase.Start, index, total, target.Id, target.Label, target.Bytes, null, ""));
            rows.Add(new CleanRow(target.Id, target.Label, target.Path, "dry run", target.Bytes));
            onProgress?.Invoke(new ApplyProgress(ApplyPhase.Done, index, total, target.Id, target.Label, target.Bytes, true, "dry run"));
        }
        // Freed stays null, so the report's Headline sums the WouldRemove sizes: targets of 100
        // and 200 bytes read as "Would free" 300 bytes "from 2 items".
        return Task.FromResult(new CleanReport
        {
            DryRun = true,
            WouldRemove = rows,
            FreedNote = "Sample data: nothing was deleted.",
        });
    }
}
