/*
 * Stand-in of the MAUI platform for Linux: the main thread. One thread runs every queued action in
 * order; it is the app's dispatcher (Dispatch, DispatchDelayed, timers) and the synchronization
 * context of that thread, so awaits in the app come back to it as they do on a real UI thread.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MIRALOR.OneStop.Host;

public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _pending;

    public MainLoop()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Main thread" };
        _thread.Start();
    }

    /// <summary>Raised (on the main thread) when an action throws, as a platform's crash handler would see it.</summary>
    public event Action<Exception>? Unhandled;

    /// <summary>Ticks of the last moment an action finished, used to tell when the app has settled.</summary>
    public long LastActivity { get; private set; } = Environment.TickCount64;

    public bool IsIdle => Volatile.Read(ref _pending) == 0;

    public bool IsMainThread => Thread.CurrentThread == _thread;

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Unhandled?.Invoke(ex); }
            finally
            {
                LastActivity = Environment.TickCount64;
                Interlocked.Decrement(ref _pending);
            }
        }
    }

    public void Enqueue(Action action)
    {
        Interlocked.Increment(ref _pending);
        _queue.Add(action);
    }

    /// <summary>Runs the function on the main thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (IsMainThread)
            return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    public override SynchronizationContext CreateCopy() => this;

    // ---- IDispatcher / IDispatcherProvider ----

    public bool IsDispatchRequired => !IsMainThread;

    public bool Dispatch(Action action)
    {
        Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        timer = new Timer(_ => { timer?.Dispose(); Enqueue(action); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    public IDispatcher? GetForCurrentThread() => IsMainThread ? this : null;

    private sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        private Timer? _timer;
        private int _generation;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            IsRunning = true;
            var generation = ++_generation;
            _timer = new Timer(_ => loop.Enqueue(() => OnTick(generation)), null, Interval,
                IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            IsRunning = false;
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick(int generation)
        {
            // A tick queued before Stop or a restart belongs to an older countdown and is dropped.
            if (generation != _generation || !IsRunning)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
