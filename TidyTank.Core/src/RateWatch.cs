namespace TidyTank;

/// <summary>
/// Per-second counter for the log: Tick once per event, and a second that crosses the limit is flagged.
/// </summary>
public sealed class RateWatch(int limitPerSecond)
{
    private readonly int _limitPerSecond = limitPerSecond;
    /// <summary>
    /// MinValue makes the first Tick open a fresh window.
    /// </summary>
    private DateTime _windowStart = DateTime.MinValue;
    private int _count;
    private bool _flagged;

    /// <summary>True once for each second that crosses the limit.</summary>
    public bool Tick(DateTime now)
    {
        // A window starts at the first event after a gap, not on whole-second boundaries.
        if (now - _windowStart >= TimeSpan.FromSeconds(1))
        {
            _windowStart = now;
            _count = 0;
            _flagged = false;
        }
        _count++;
        // With a limit of 100, the 101st event in a window returns true and the rest return false.
        if (_count > _limitPerSecond && !_flagged)
        {
            _flagged = true;
            return true;
        }
        return false;
    }

    public int LastCount => _count;
}
