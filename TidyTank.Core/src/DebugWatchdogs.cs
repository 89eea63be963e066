using System.Globalization;

namespace TidyTank;

/// <summary>
/// A false return is taken to mean the action will never run.
/// </summary>
public interface IUiDispatcher
{
    bool TryEnqueue(Action action);
}

public interface ITickSource
{
    TimeSpan Interval { get; set; }

    event EventHandler? Tick;

    void Start();

    void Stop();
}

// The UI thread's own watchdog: a heartbeat every 20 ms posted to the UI
// thread and answered from it, so a turn that goes past 50 ms is named in
// the log instead of being felt as a frozen window; and a Paint timer
// wrapped round each paint handler. Off means off, not low-volume: both
// instruments log nothing when the log is off, so a user who never asked
// for numbers gets none.
public sealed class UiStallWatchdog : IDisposable
{
    private static readonly TimeSpan StallOver = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan PaintOver = TimeSpan.FromMilliseconds(16); // one frame
    private static readonly TimeSpan ProbeEvery = TimeSpan.FromMilliseconds(20);

    private readonly IUiDispatcher _ui;
    private readonly Func<TimeSpan> _clock;
    private readonly Func<bool> _debugOn;
    private readonly Action<string, string> _log;
    /// <summary>
    /// This is 1 while a probe is queued on the UI thread and 0 otherwise.
    /// </summary>
    private int _inFlight;
    private Timer? _timer;
    /// <summary>
    /// The phase is set on the UI thread and read from the timer thread.
    /// </summary>
    private volatile string _phase = "idle";

    public UiStallWatchdog(IUiDispatcher ui, Func<TimeSpan> clock, Func<bool> debugOn, Action<string, string> log)
    {
        _ui = ui;
        _clock = clock;
        _debugOn = debugOn;
        _log = log;
    }

    // What the watchdog names with its numbers.
    public string Phase { get => _phase; set => _phase = value; }

    public void Probe()
    {
        if (!_debugOn()) return;
        // One probe in flight at a time: if the last one never came back the
        // dog barks once for the stall, not once a probe for the rest of it.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return;
        // The time is taken before queueing, so the lag includes the whole wait in the queue.
        var posted = _clock();
        if (!_ui.TryEnqueue(() => Landed(posted)))
        {
            // The dispatcher was already gone: free the probe rather than
            // hold it in flight until the process ends.
            Volatile.Write(ref _inFlight, 0);
        }
    }

    // Wrapped round a paint handler: a paint that takes longer than one
    // frame is logged with the part it painted.
    public IDisposable Paint(string part)
    {
        // When the log is off, every caller shares one do-nothing timer and nothing is measured.
        if (!_debugOn()) return NoPaint.Instance;
        return new PaintTimer(this, part, _clock());
    }

    public void Start()
    {
        // the timer's callback does Probe's work and Probe's first word is
        // the same switch check
        if (_timer == null) _timer = new Timer(_ => Probe(), null, ProbeEvery, ProbeEvery);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Landed(TimeSpan posted)
    {
        var lag = _clock() - posted;
        // The lag is measured before the flag is freed, so a probe that follows cannot overlap
        // this reading.
        Volatile.Write(ref _inFlight, 0);
        if (lag > StallOver)
        {
            _log("stall", "UI thread " + Ms(lag) + " ms late, phase " + Phase);
        }
    }

    /// <summary>
    /// Invariant culture always writes a dot as the decimal point, for example "52.3", whatever the
    /// user's locale.
    /// </summary>
    private static string Ms(TimeSpan span) => span.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture);

    private sealed class PaintTimer : IDisposable
    {
        private readonly UiStallWatchdog _dog;
        private readonly string _part;
        private readonly TimeSpan _started;
        private bool _done;

        public PaintTimer(UiStallWatchdog dog, string part, TimeSpan started)
        {
            _dog = dog;
            _part = part;
            _started = started;
        }

        public void Dispose()
        {
            // A second dispose neither measures nor logs again.
            if (_done) return;
            _done = true;
            var took = _dog._clock() - _started;
            if (took > PaintOver) _dog._log("stall", $"paint {_part} {UiStallWatchdog.Ms(took)} ms, phase {_dog.Phase}");
        }
    }

    private sealed class NoPaint : IDisposable
    {
        public static readonly NoPaint Instance = new();

        public void Dispose()
        {
        }
    }
}
