using System.Collections.Concurrent;

namespace TidyTank;

/// <summary>
/// Coalesces high-rate engine events before the UI thread sees them: producers
/// enqueue from any thread; each tick drains the current backlog to one consumer action.
/// </summary>
public sealed class ScanBatcher<T> : IDisposable
{
    private readonly ConcurrentQueue<T> _queue = new();
    private readonly ITickSource _ticks;
    private readonly Action<IReadOnlyList<T>> _apply;
    private bool _disposed;

    public ScanBatcher(ITickSource ticks, Action<IReadOnlyList<T>> apply)
    {
        _ticks = ticks;
        _apply = apply;
        // With a 250 ms interval, the consumer gets at most about four batches a second.
        _ticks.Interval = TimeSpan.FromMilliseconds(250);
        _ticks.Tick += OnTick;
        _ticks.Start();
    }

    public void Post(T item) => _queue.Enqueue(item);

    /// Drains the current backlog now.
    public void Flush()
    {
        // The count is taken first, so items posted during the drain wait for the next tick and
        // each batch stays bounded.
        int count = _queue.Count;
        if (count == 0) return;
        var batch = new List<T>(capacity: count);
        while (batch.Count < count && _queue.TryDequeue(out var item)) batch.Add(item);
        if (batch.Count > 0) _apply(batch);
    }

    public void Dispose()
    {
        // Dispose only unsubscribes and stops the ticks; items still queued are not flushed.
        if (_disposed) return;
        _disposed = true;
        _ticks.Tick -= OnTick;
        _ticks.Stop();
    }

    private void OnTick(object? sender, EventArgs e) => Flush();
}
