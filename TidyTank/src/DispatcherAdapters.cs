/*
 * Adapts a DispatcherQueue to two interfaces: a repeating queue timer whose ticks are re-raised
 * from the adapter, and a dispatcher that forwards actions to the queue.
 */
using System;
using Microsoft.UI.Dispatching;

namespace TidyTank;

internal sealed class DispatcherTickSource : ITickSource
{
   readonly DispatcherQueueTimer _timer;

   public DispatcherTickSource(DispatcherQueue queue)
   {
      _timer = queue.CreateTimer();
      _timer.IsRepeating = true;
      // The adapter, not the timer, is the sender of each re-raised tick.
      _timer.Tick += (_, _) => Tick?.Invoke(this, EventArgs.Empty);
   }

   public TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }
   public event EventHandler? Tick;
   public void Start() => _timer.Start();
   public void Stop() => _timer.Stop();
}

internal sealed class DispatcherUi : IUiDispatcher
{
   DispatcherQueue _queue;
   public DispatcherUi(DispatcherQueue queue) => _queue = queue;
   public bool TryEnqueue(Action action) => _queue.TryEnqueue(() => action());
}
