using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TidyTank;

/// <summary>
/// "Search your whole disk": filter the mounted disk's completed metadata index by name.
/// Read-only end to end: the sidecar only ever reads the Master File Table through rustscan's own
/// reader (NTFS) or walks directories (other filesystems). It never writes, deletes, re-indexes, or
/// touches what it found, and matches that are cloud-only or inside Tidy Tank's own files are
/// returned with flags the UI renders, so nothing here can trigger a hydration or a cleanup.
///
/// Contract (JSONL on the existing engine stdio protocol, documented in the README):
///   request   {"v":1,"id":"ds-3","cmd":"disk_search","q":"tax","limit":50,"scope":{"folder":"C:\\Users\\me\\Projects"}}  (scope optional; the folder is the location scope)
///   progress  {"event":"disk_index","state":"building","root":"C:\\","files":12345,"folders":2345,"bytes":987654321,"place":"Parsing metadata"}
///   ready     {"event":"disk_index","state":"ready","root":"C:\\","files":137245,"folders":9821,"partial":false,"elapsed_s":31.4}
///   error     {"event":"disk_index","state":"failed","root":"C:\\","error":"…"}
///   result    {"event":"disk_results","id":"ds-3","q":"tax","results":[{"path":"C:\\…","name":"tax.pdf","type":"file","logical":1234,"alloc":4096,"files":1,"mtime":1700000000,"file_kind":"pdf","ext":"pdf"}],"matched":137245,"partial":false,"stale":false,"too_short":false}
///   error     {"event":"error","id":"ds-3","cmd":"disk_search","message":"…","locked":false}
/// </summary>
public static class DiskSearch
{
    /// <summary>
    /// ShouldSearch compares the trimmed length, so " a " counts as one character and sends
    /// nothing.
    /// </summary>
    public const int MinQuery = 2;
    public const int DefaultLimit = 50;
    /// <summary>Typing settles for this long before a search goes out.</summary>
    public const int DebounceMs = 300;
    /// <summary>Amber header for results outside This Computer. A label never decides an action.</summary>
    public const string Header = "On your disk";

    /// <summary>One-letter searches are not searches (they match nearly everything).</summary>
    public static bool ShouldSearch(string query) => (query ?? "").Trim().Length >= MinQuery;

    /// <summary>One disk_search request line; the folder, when given, scopes the search.</summary>
    public static string RequestJson(string id, string query, int limit = DefaultLimit, bool fresh = false, string location = null)
    {
        // A dictionary rather than an anonymous object, so "scope" can be added only when a
        // location is given. Without a location the key is left out instead of being sent as null.
        // The query goes out trimmed, so "  tax " is sent as "tax".
        var request = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["id"] = id,
            ["cmd"] = "disk_search",
            ["q"] = query.Trim(),
            ["limit"] = limit,
            ["fresh"] = fresh
        };
        // Only null leaves the scope out. An empty string still goes out as a folder scope.
        if (location != null) request["scope"] = new { folder = location };
        return JsonSerializer.Serialize(request);
    }

    /// <summary>
    /// Null means "not for us". Blank lines, invalid JSON, non-object roots, unknown events or
    /// states, and errors from other commands are all dropped without throwing.
    /// </summary>
    public static DiskSearchEvent? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        JsonDocument document;
        try { document = JsonDocument.Parse(line); }
        catch (JsonException) { return null; }
        // Every field is read while the document is still open. It is disposed only after the
        // event record has been built.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var eventName = JsonRead.String(root, "event");
            var id = JsonRead.String(root, "id");
            switch (eventName)
            {
                case "disk_index":
                    var diskRoot = JsonRead.String(root, "root") ?? "";
                    switch (JsonRead.String(root, "state"))
                    {
                        case "building":
                            return new DiskIndexProgress(diskRoot, JsonRead.Int64(root, "files"),
                                JsonRead.Int64(root, "folders"), JsonRead.Int64(root, "bytes"),
                                JsonRead.String(root, "place"));
                        case "ready":
                            return new DiskIndexReady(diskRoot, JsonRead.Int64(root, "files"),
                                JsonRead.Int64(root, "folders"), JsonRead.Bool(root, "partial"),
                                JsonRead.NullableDouble(root, "elapsed_s") ?? 0);
                        case "failed":
                            return new DiskIndexFailed(diskRoot,
                                JsonRead.String(root, "error") ?? "The disk couldn't be read.");
                        default:
                            return null;
                    }
                case "disk_results":
                    // Rows without a usable path are skipped one by one, so one bad row never
                    // loses the rest of the reply.
                    var hits = JsonRead.Array(root, "results").Select(Hit).Where(hit => hit != null).Select(hit => hit!).ToList();
                    return new DiskResults(id, JsonRead.String(root, "q") ?? "", hits,
                        JsonRead.Int64(root, "matched"), JsonRead.Bool(root, "partial"),
                        JsonRead.Bool(root, "stale"), JsonRead.Bool(root, "too_short"));
                // Error lines whose cmd is anything other than disk_search fall through to the
                // default and are ignored here.
                case "error" when JsonRead.String(root, "cmd") == "disk_search":
                    return new DiskSearchError(id,
                        JsonRead.String(root, "message") ?? "Search on your disk failed.",
                        JsonRead.Bool(root, "locked"));
                default:
                    return null;
            }
        }
    }

    private static DiskHit? Hit(JsonElement row)
    {
        var path = JsonRead.String(row, "path");
        if (string.IsNullOrWhiteSpace(path)) return null;
        var name = JsonRead.String(row, "name");
        if (string.IsNullOrEmpty(name))
        {
            // When the name is missing, it is taken from the last path segment.
            // "C:\Users\me\Projects\" trims to "…\Projects" and gives "Projects". With no
            // separator, LastIndexOfAny returns -1, so +1 gives 0 and the whole string is used.
            var trimmed = path.TrimEnd('\\', '/');
            name = trimmed[(trimmed.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
        }
        var folder = JsonRead.String(row, "type") == "folder";
        // The allocated size is preferred and the logical size is the fallback. A negative value
        // is clamped to 0 below.
        var allocated = JsonRead.TryInt64(row, "alloc", out var alloc) ? alloc : JsonRead.Int64(row, "logical");
        // An mtime of 0 or less means unknown (null), rather than the 1970 epoch.
        DateTimeOffset? modified = JsonRead.TryInt64(row, "mtime", out var mtime) && mtime > 0
            ? DateTimeOffset.FromUnixTimeSeconds(mtime)
            : null;
        // When "files" is absent, a folder counts 0 and a file counts 1.
        return new DiskHit(path, name, folder, Math.Max(0, allocated),
            JsonRead.Int64(row, "files", folder ? 0 : 1), modified,
            JsonRead.String(row, "file_kind") ?? (folder ? "folder" : "other"),
            JsonRead.String(row, "ext") ?? "");
    }

    /// <summary>
    /// The Windows shell argument that selects one file in Explorer: select only,
    /// nothing opened, moved, or hydrated. Null when the path is too unsafe to hand to explorer.exe
    /// as that single argument (quotes or line breaks in a file name would add shell syntax).
    /// </summary>
    public static string? RevealArguments(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (path.Contains('"') || path.Contains('\n') || path.Contains('\r')) return null;
        // Relative paths give null. A path starting with two backslashes passes even when
        // Path.IsPathRooted says it is not rooted.
        if (!Path.IsPathRooted(path) && !path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        // For example, C:\a b\tax.pdf becomes /select,"C:\a b\tax.pdf".
        return "/select,\"" + path + "\"";
    }

    /// <summary>The engine launch for the disk-search session; null in mock mode.</summary>
    public static ProcessLaunch? Launch(LaunchOptions options)
    {
        if (options.Mock) return null;
        // For engine "rust" or "jsonl" (any case), no engine path is passed. Any other name passes
        // options.EnginePath.
        var engine = options.Engine.Equals("rust", StringComparison.OrdinalIgnoreCase)
                     || options.Engine.Equals("jsonl", StringComparison.OrdinalIgnoreCase)
            ? null
            : options.EnginePath;
        var launch = PythonLaunch.Engine(engine, options.Root, null);
        DryRunGuard.Ensure(launch.Arguments);
        return launch;
    }
}

/// <summary>
/// Pure presentation state for the workspace: which browser the main window shows right now.
/// The per-request ids and the latest-id-wins rule live here too, locked by
/// fake-client tests without running the engine. Review state is untouched: the detached search
/// is navigation inside Browse, and leaving it returns to the existing workspace exactly as it was.
/// </summary>
public sealed class DiskSearchState
{
    /// <summary>
    /// Only ever increments and Clear never resets it, so ids run disk-1, disk-2, … and a late
    /// reply from before a Clear can't match a newer id.
    /// </summary>
    private int _seq;
    /// <summary>
    /// Survives Clear. Once the index is ready, later queries start in Searching rather than
    /// Indexing.
    /// </summary>
    private bool _indexReady;
    private bool _fresh;

    public string Query { get; private set; } = "";
    public string? LatestId { get; private set; }
    public DiskSearchPhase Phase { get; private set; }
    public IReadOnlyList<DiskHit> Hits { get; private set; } = Array.Empty<DiskHit>();
    public long Matched { get; private set; }
    public bool Partial { get; private set; }
    public string? Error { get; private set; }
    public bool Locked { get; private set; }
    public DiskIndexProgress? Progress { get; private set; }

    public bool Visible => Phase != DiskSearchPhase.Idle;

    /// <summary>Settled text (after the debounce). Empty or sub-threshold text clears back to the
    /// review workspace.</summary>
    public string? Begin(string query)
    {
        var trimmed = (query ?? "").Trim();
        if (!DiskSearch.ShouldSearch(trimmed))
        {
            Clear();
            return null;
        }
        // Repeating the same query in Idle or Error issues a new id. That is how "Type again to
        // retry" gets a fresh request.
        if (string.Equals(trimmed, Query, StringComparison.Ordinal)
            && (Phase == DiskSearchPhase.Indexing || Phase == DiskSearchPhase.Searching || Phase == DiskSearchPhase.Results))
        {
            return null; // the same settled query: keep what is shown, ask nothing again
        }
        Query = trimmed;
        LatestId = "disk-" + (++_seq).ToString(CultureInfo.InvariantCulture);
        Phase = _indexReady ? DiskSearchPhase.Searching : DiskSearchPhase.Indexing;
        Error = null;
        Locked = false;
        return LatestId;
    }

    /// <summary>Refresh: the next request carries fresh=true, so the server rebuilds the
    /// index and drops its cached matchers before filtering. The index Ready state is stale too.</summary>
    public void Invalidate()
    {
        // Phase and Query stay as they are. The flag stays set until TakeFresh reads it.
        _fresh = true;
        _indexReady = false;
    }

    /// <summary>Consume the one-shot refresh flag for the next request's payload.</summary>
    public bool TakeFresh()
    {
        // One-shot: a second call without another Invalidate returns false.
        var fresh = _fresh;
        _fresh = false;
        return fresh;
    }

    /// <summary>
    /// _seq, _indexReady, _fresh and Progress are deliberately left as they are.
    /// </summary>
    public void Clear()
    {
        Query = "";
        LatestId = null;
        Phase = DiskSearchPhase.Idle;
        Hits = Array.Empty<DiskHit>();
        Matched = 0;
        Partial = false;
        Error = null;
        Locked = false;
    }

    /// <summary>Returns true when the visible state changed.</summary>
    public bool Apply(DiskSearchEvent ev)
    {
        switch (ev)
        {
            // Any progress marks the index as not ready, even after an earlier Ready. The change
            // is visible only while Indexing shows the count.
            case DiskIndexProgress progress:
                Progress = progress;
                _indexReady = false;
                return Phase == DiskSearchPhase.Indexing;
            // Ready arriving during Searching or Results only records readiness.
            case DiskIndexReady:
                _indexReady = true;
                Progress = null;
                if (Phase == DiskSearchPhase.Indexing)
                {
                    Phase = DiskSearchPhase.Searching;
                    return true;
                }
                return false;
            // A failure while Results or Error is shown leaves that screen alone.
            case DiskIndexFailed failed:
                _indexReady = false;
                Progress = null;
                if (Phase == DiskSearchPhase.Indexing || Phase == DiskSearchPhase.Searching)
                {
                    Phase = DiskSearchPhase.Error;
                    Error = "Couldn't read your disk: " + failed.Error;
                    return true;
                }
                return false;
            case DiskResults results:
                // A reply is dropped if it is stale, too short, arrives with no current request,
                // or belongs to an older id. For example, a reply to disk-3 that arrives after
                // disk-4 was issued.
                if (results.Stale || results.TooShort || LatestId == null
                    || !string.Equals(results.Id, LatestId, StringComparison.Ordinal))
                {
                    return false;
                }
                Hits = results.Hits;
                Matched = results.Matched;
                Partial = results.Partial;
                Phase = DiskSearchPhase.Results;
                return true;
            case DiskSearchError error:
                // Correlated request error → error state; an error without an id stays global (disk
                // unreadable, server busy). A reply for a superseded request is ignored.
                if (error.Id != null && !string.Equals(error.Id, LatestId, StringComparison.Ordinal)) return false;
                // Errors with no id (such as the session exiting) reach the screen only while the
                // search view is showing.
                if (Phase == DiskSearchPhase.Idle) return false;
                Phase = DiskSearchPhase.Error;
                Error = error.Message;
                Locked = error.Locked;
                // Hits are emptied so the Error text is what the status shows.
                Hits = Array.Empty<DiskHit>();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Status text for the workspace (what counting up / scanning / done looks like).</summary>
    public string? StatusText => Phase switch
    {
        DiskSearchPhase.Idle => null,
        DiskSearchPhase.Indexing => Progress is { Files: > 0 } progress
            ? string.Format(CultureInfo.InvariantCulture, "Reading your disk for the first search… {0:N0} files so far", progress.Files)
            : "Reading your disk for the first search…",
        DiskSearchPhase.Searching => "Searching your disk…",
        DiskSearchPhase.Error => Error ?? "Search on your disk failed.",
        DiskSearchPhase.Results => Hits.Count == 0
            ? "Nothing on your disk matches “" + Query + "”."
            : CountText(),
        _ => null
    };

    private string CountText()
    {
        // For example, 50 hits of 137245 matched gives "Biggest 50 of 137,245 matches." When
        // Matched is not larger than the hit count, the count comes from Hits.
        var matches = Matched > Hits.Count
            ? string.Format(CultureInfo.InvariantCulture, "Biggest {0:N0} of {1:N0} matches. Click one to show it in Explorer.", Hits.Count, Matched)
            : Hits.Count == 1
                ? "1 match. Click it to show it in Explorer."
                : string.Format(CultureInfo.InvariantCulture, "{0:N0} matches. Click one to show it in Explorer.", Hits.Count);
        return Partial ? matches + " Part of the disk took too long to read, so some may be missing." : matches;
    }
}

/// <summary>One long-lived disk-search session plus latest-id-wins bookkeeping: Begin makes a new
/// id current, and only replies carrying the current id reach the UI. Testability seam: tests pass
/// fake sessions to start; the app starts a ProcessEngineSession.</summary>
public sealed class DiskSearchClient : IDisposable
{
    /// <summary>
    /// The factory receives OnLine and OnExit as the session's line and exit callbacks.
    /// </summary>
    private readonly Func<Action<string>, Action<string>, IEngineSession> _start;
    private readonly Action<DiskSearchEvent> _onEvent;
    private readonly object _gate = new();
    private IEngineSession? _session;
    private bool _disposed;

    public DiskSearchClient(Func<Action<string>, Action<string>, IEngineSession> start, Action<DiskSearchEvent> onEvent)
    {
        _start = start;
        _onEvent = onEvent;
    }

    public bool Started { get { lock (_gate) return _session != null; } }

    /// <summary>Fire and forget. The session starts lazily on first use and is reused; a send that
    /// fails takes the session down and answers the caller with an error so the UI can retry.</summary>
    public void Search(string id, string query, int limit = DiskSearch.DefaultLimit, bool fresh = false, string? location = null)
    {
        IEngineSession session;
        lock (_gate)
        {
            if (_disposed) return;
            if (_session == null)
            {
                // If start throws, _session stays null, so the next Search tries to start again.
                try { _session = _start(OnLine, OnExit); }
                catch (Exception ex)
                {
                    DebugLog.Error("disk-search", ex);
                    _onEvent(new DiskSearchError(id, "Search on your disk couldn't start: " + ex.Message, false));
                    return;
                }
            }
            session = _session!;
        }
        // Send runs outside _gate. The captured session may already be gone, which lands in the
        // catch below.
        try { session.Send(DiskSearch.RequestJson(id, query, limit, fresh, location)); }
        catch (Exception ex)
        {
            DebugLog.Error("disk-search", ex);
            // Drop clears _session only if it still holds this session, so one started meanwhile
            // by another call is kept.
            Drop(session);
            _onEvent(new DiskSearchError(id, "Search on your disk stopped. Type again to retry.", false));
        }
    }

    private void OnLine(string line)
    {
        DiskSearchEvent? ev;
        // Parse failures are logged and the line is skipped. An exception escaping here would end
        // the session's stdout read loop.
        try
        {
            ev = DiskSearch.Parse(line);
        }
        catch (Exception ex)
        {
            DebugLog.Error("disk-search", ex);
            return;
        }
        if (ev != null) _onEvent(ev);
    }

    /// <summary>
    /// The error carries no id, so DiskSearchState accepts it whenever the search view is showing.
    /// After Dispose, no event is raised.
    /// </summary>
    private void OnExit(string reason)
    {
        IEngineSession? session;
        lock (_gate)
        {
            session = _session;
            _session = null;
            if (_disposed) return;
        }
        session?.Dispose();
        _onEvent(new DiskSearchError(null,
            "Search on your disk stopped" + (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason.Trim()) + " Type again to retry.", false));
    }

    private void Drop(IEngineSession session)
    {
        lock (_gate) { if (ReferenceEquals(_session, session)) _session = null; }
        try { session.Dispose(); } catch { }
    }

    public void Dispose()
    {
        IEngineSession? session;
        // _disposed is set under the lock, so a concurrent Search returns early and a late OnExit
        // stays silent.
        lock (_gate) { _disposed = true; session = _session; _session = null; }
        try { session?.Dispose(); } catch { }
    }
}

/// <summary>
/// Production transport for the disk-search workspace: one long-lived sidecar session (JSON lines
/// over stdio), stderr collected so that an unexpected stdout EOF is surfaced as plain text.
/// </summary>
public sealed class ProcessEngineSession : IEngineSession
{
    private readonly Process _process;
    private readonly StreamWriter _stdin;
    private readonly object _write = new();
    private int _closed;

    public ProcessEngineSession(ProcessLaunch launch, Action<string> onLine, Action<string> onExit)
    {
        DryRunGuard.Ensure(launch.Arguments);
        _process = new Process();
        _process.StartInfo.FileName = launch.FileName;
        // ArgumentList passes each argument as-is, so no quoting is built by hand.
        foreach (var argument in launch.Arguments) _process.StartInfo.ArgumentList.Add(argument);
        _process.StartInfo.RedirectStandardOutput = true;
        _process.StartInfo.RedirectStandardError = true;
        _process.StartInfo.RedirectStandardInput = true;
        // Must be false for the redirected streams to work.
        _process.StartInfo.UseShellExecute = false;
        _process.StartInfo.CreateNoWindow = true;
        _process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
        _process.StartInfo.StandardErrorEncoding = Encoding.UTF8;
        foreach (var pair in launch.Environment) _process.StartInfo.Environment[pair.Key] = pair.Value;

        var stderr = new StringBuilder();
        // Buffered only to supply the exit reason. It is locked because this handler and the
        // reader task run on different threads. Null Data marks the end of stderr.
        _process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (stderr) stderr.AppendLine(e.Data);
        };
        DebugLog.Write("disk-search", "start " + launch.FileName + " " + string.Join(' ', launch.Arguments));
        if (!_process.Start()) throw new InvalidOperationException("Couldn't start " + launch.FileName + ".");
        // Draining stderr in the background keeps a full stderr pipe from stalling the sidecar
        // while stdout is being read.
        _process.BeginErrorReadLine();
        // No BOM before the first JSON line, LF-only line ends, and each request is flushed as
        // soon as it is written.
        _stdin = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false))
        {
            AutoFlush = true,
            NewLine = "\n"
        };
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var line = await _process.StandardOutput.ReadLineAsync();
                    if (line == null) break; // EOF: the sidecar is gone
                    if (line.Length > 0) onLine(line);
                }
            }
            catch (Exception ex) { DebugLog.Error("disk-search", ex); }
            // _closed is 1 once Dispose has begun, so EOF caused by our own shutdown is not
            // reported as an exit.
            if (Volatile.Read(ref _closed) == 0)
            {
                string detail;
                lock (stderr) detail = stderr.ToString().Trim();
                // The reason is the last non-blank stderr line. For example,
                // "Traceback…\nValueError: x" gives "ValueError: x", and no stderr gives "".
                var last = detail.Split('\n').LastOrDefault(line => line.Trim().Length > 0)?.Trim() ?? "";
                onExit(last);
            }
        });
    }

    public void Send(string line)
    {
        lock (_write)
        {
            DebugLog.Write("disk-search", ">> " + line);
            // The _write lock keeps lines from concurrent Sends from interleaving, and keeps them
            // from racing the close in Dispose.
            _stdin.WriteLine(line);
        }
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes Dispose run only once, even when called from several threads.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        // Closing stdin gives the sidecar EOF. It then has 1.5 s to exit before its whole process
        // tree is killed.
        try { lock (_write) _stdin.Close(); } catch { /* exiting anyway */ }
        try { if (!_process.WaitForExit(1500)) _process.Kill(entireProcessTree: true); }
        catch { /* exiting anyway */ }
        _process.Dispose();
    }
}
