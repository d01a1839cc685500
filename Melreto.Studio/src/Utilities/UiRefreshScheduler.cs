/*
 * Coalesces refresh requests. Schedule starts a one-shot dispatcher timer on the main thread, and
 * when it fires flushAction runs once, however many Schedule calls arrived in between. The next
 * Schedule after a tick starts a new timer. A lock guards the shared state, and isStartPending
 * covers the gap before the timer is created on the UI thread. Dispose stops a running timer and
 * turns later Schedule calls into no-ops.
 */
namespace Melreto.Studio.Utilities;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

internal sealed class UiRefreshScheduler : IDisposable
{
  private readonly TimeSpan interval;
  private readonly Action flushAction;
  private readonly object gate = new();
  private IDispatcherTimer? timer;
  private bool isStartPending;
  private bool disposed;

  public UiRefreshScheduler(TimeSpan interval, Action flushAction)
  {
    this.interval = interval;
    this.flushAction = flushAction ?? throw new ArgumentNullException(nameof(flushAction));
  }

  public void Schedule()
  {
    lock (this.gate)
    {
      // Returns while a timer is running or about to start, so ten calls within one interval
      // produce a single flush.
      if (this.disposed || this.timer != null || this.isStartPending)
      {
        return;
      }

      this.isStartPending = true;
    }

    _ = UiDispatcher.RunAsync(EnsureTimerStarted);
  }

  public void Dispose()
  {
    lock (this.gate)
    {
      if (this.disposed)
      {
        return;
      }

      this.disposed = true;
      // Clearing the pending flag means a start already queued finds disposed set and creates no
      // timer.
      this.isStartPending = false;
    }

    _ = UiDispatcher.RunAsync(StopTimer);
  }

  private void EnsureTimerStarted()
  {
    lock (this.gate)
    {
      this.isStartPending = false;
      if (this.disposed || this.timer != null)
      {
        return;
      }

      // Without an application dispatcher the flush runs at once, with no delay.
      var dispatcher = Application.Current?.Dispatcher;
      if (dispatcher == null)
      {
        UiDispatcher.Run(this.flushAction);
        return;
      }

      this.timer = dispatcher.CreateTimer();
      this.timer.IsRepeating = false;
      this.timer.Interval = this.interval;
      this.timer.Tick += HandleTimerTick;
      this.timer.Start();
    }
  }

  private void HandleTimerTick(object? sender, EventArgs e)
  {
    // The timer is cleared before flushing, so a Schedule made from inside flushAction starts a
    // fresh interval.
    StopTimer();
    this.flushAction();
  }

  private void StopTimer()
  {
    IDispatcherTimer? existingTimer;

    lock (this.gate)
    {
      // The timer is taken under the lock and stopped outside it, so the tick and Dispose cannot
      // both stop and unsubscribe the same timer.
      existingTimer = this.timer;
      this.timer = null;
    }

    if (existingTimer == null)
    {
      return;
    }

    existingTimer.Stop();
    existingTimer.Tick -= HandleTimerTick;
  }
}
