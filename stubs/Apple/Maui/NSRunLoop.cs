// Stands in for Foundation's NSRunLoop and the main dispatch queue: a thread's loop of posted work,
// MAUI's dispatcher for that thread (installed through DispatcherProvider.SetCurrent) and its
// SynchronizationContext, which also counts the async void methods still running.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;

namespace Foundation;

public sealed class NSDate
{
    private NSDate(DateTime utc) => Utc = utc;

    internal DateTime Utc { get; }

    public static NSDate FromTimeIntervalSinceNow(double seconds) => new(DateTime.UtcNow.AddSeconds(seconds));
}

public sealed class NSRunLoop
{
    [ThreadStatic]
    private static NSRunLoop? current;
    private static NSRunLoop? main;
    private readonly BlockingCollection<Action> queue = [];
    private readonly Thread thread = Thread.CurrentThread;
    private int runningAsyncVoidMethods;

    /// <summary>
    /// Also installs Essentials' MainThread, which plain net10.0 leaves throwing: the thread of the
    /// latest loop is the main thread.
    /// </summary>
    static NSRunLoop()
    {
        DispatcherProvider.SetCurrent(new RunLoopDispatcherProvider());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(
            null,
            [(Func<bool>)(() => main?.IsLoopThread == true), (Action<Action>)(action => main!.Post(action))]);
    }

    private NSRunLoop()
    {
        main = this;
        Dispatcher = new RunLoopDispatcher(this);
        SynchronizationContext.SetSynchronizationContext(new RunLoopSynchronizationContext(this));
    }

    /// <summary>The loop of the calling thread; the thread gets a MAUI dispatcher from then on.</summary>
    public static NSRunLoop Current => current ??= new NSRunLoop();

    internal IDispatcher Dispatcher { get; }

    internal bool IsLoopThread => Thread.CurrentThread == thread;

    internal bool HasRunningAsyncVoidMethods => Volatile.Read(ref runningAsyncVoidMethods) > 0;

    /// <summary>Runs posted work until the date has passed.</summary>
    public void RunUntil(NSDate date) => Run(() => DateTime.UtcNow < date.Utc, () => { });

    internal void Post(Action action) => queue.Add(action);

    /// <summary>
    /// Runs posted work while keepRunning holds. When the queue has drained, or at the latest every
    /// 50 ms, idle runs (the stand-in's layout pass). Exceptions escape, as they do on the platform.
    /// </summary>
    internal void Run(Func<bool> keepRunning, Action idle)
    {
        var lastIdle = DateTime.UtcNow;
        while (keepRunning())
        {
            if (queue.TryTake(out var action, 50))
            {
                action();
                if (queue.Count > 0 && DateTime.UtcNow - lastIdle < TimeSpan.FromMilliseconds(50))
                {
                    continue;
                }
            }

            idle();
            lastIdle = DateTime.UtcNow;
        }
    }

    private sealed class RunLoopDispatcherProvider : IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => current?.Dispatcher;
    }

    private sealed class RunLoopDispatcher(NSRunLoop loop) : IDispatcher
    {
        public bool IsDispatchRequired => !loop.IsLoopThread;

        public bool Dispatch(Action action)
        {
            loop.Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => loop.Post(action), TaskScheduler.Default);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new RunLoopTimer(loop);
    }

    private sealed class RunLoopTimer(NSRunLoop loop) : IDispatcherTimer
    {
        private Timer? timer;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var interval = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            timer = new Timer(_ => loop.Post(OnTick), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        private void OnTick()
        {
            if (timer is null)
            {
                return;
            }

            if (!IsRepeating)
            {
                Stop();
            }

            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    private sealed class RunLoopSynchronizationContext(NSRunLoop loop) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => loop.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (loop.IsLoopThread)
            {
                d(state);
                return;
            }

            using var done = new ManualResetEventSlim();
            loop.Post(() =>
            {
                try
                {
                    d(state);
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
        }

        public override void OperationStarted() => Interlocked.Increment(ref loop.runningAsyncVoidMethods);

        public override void OperationCompleted() => Interlocked.Decrement(ref loop.runningAsyncVoidMethods);

        public override SynchronizationContext CreateCopy() => this;
    }
}
