// Stand-in for the phone's device host: the platform UI thread and its message loop (Android's main
// Looper behind MAUI's IDispatcher/IDispatcherProvider). One dedicated "UI" thread runs a work queue.
using System.Collections.Concurrent;

namespace Freda_Maui.Stubs.Host;

public sealed class UiDispatcher : IDispatcher, IDisposable
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;
    readonly object _idleLock = new();
    int _pending;

    public UiDispatcher()
    {
        _thread = new Thread(Loop) { Name = "UI", IsBackground = true };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_idleLock) _pending++;
        try { _queue.Add(action); }
        catch (InvalidOperationException) { Done(); return false; }
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (delay <= TimeSpan.Zero) return Dispatch(action);
        Timer? timer = null;
        timer = new Timer(_ => { timer?.Dispose(); Dispatch(action); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiDispatcherTimer(this);

    /// <summary>Runs <paramref name="func"/> on the UI thread; runs inline when already on it.</summary>
    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        if (!IsDispatchRequired)
        {
            try { return Task.FromResult(func()); }
            catch (Exception e) { return Task.FromException<T>(e); }
        }
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Dispatch(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception e) { tcs.SetException(e); }
            }))
            tcs.SetException(new ObjectDisposedException(nameof(UiDispatcher)));
        return tcs.Task;
    }

    public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

    /// <summary>Runs <paramref name="func"/> on the UI thread and waits for it (exceptions are rethrown).</summary>
    public T Invoke<T>(Func<T> func) => InvokeAsync(func).GetAwaiter().GetResult();

    public void Invoke(Action action) => InvokeAsync(action).GetAwaiter().GetResult();

    /// <summary>Waits until the queue is empty and nothing is running. On the UI thread itself the queued work
    /// is run inline instead. Delayed work and timers that have not fired yet are not waited for.</summary>
    public bool WaitIdle(TimeSpan timeout)
    {
        if (!IsDispatchRequired)
        {
            // Called from a work item: the item itself counts as pending, so run the others inline.
            var until = DateTime.UtcNow + timeout;
            while (_queue.TryTake(out var a))
            {
                Run(a);
                if (DateTime.UtcNow > until) return false;
            }
            return true;
        }
        var deadline = DateTime.UtcNow + timeout;
        lock (_idleLock)
        {
            while (_pending > 0)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(_idleLock, left);
            }
        }
        return true;
    }

    /// <summary>Waits (up to 30 s) until the queue is empty; false on time-out.</summary>
    public bool Drain() => WaitIdle(TimeSpan.FromSeconds(30));

    public void Dispose() => _queue.CompleteAdding();

    void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
            Run(action);
    }

    void Run(Action action)
    {
        try { action(); }
        catch (Exception e) { DeviceHost.Log($"[UI] unhandled exception in dispatched work: {e}"); }
        finally { Done(); }
    }

    void Done()
    {
        lock (_idleLock)
        {
            _pending--;
            if (_pending <= 0) Monitor.PulseAll(_idleLock);
        }
    }

    // On a device, `await` in UI code resumes on the UI thread; this gives the same here.
    sealed class UiSynchronizationContext(UiDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => dispatcher.Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>Timer whose Tick runs on the UI thread.</summary>
public sealed class UiDispatcherTimer(UiDispatcher dispatcher) : IDispatcherTimer
{
    readonly object _lock = new();
    Timer? _timer;
    int _generation;
    TimeSpan _interval;

    public TimeSpan Interval
    {
        get => _interval;
        set { lock (_lock) { _interval = value; _timer?.Change(Due, Due); } }
    }

    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    TimeSpan Due => _interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : _interval;

    public void Start()
    {
        lock (_lock)
        {
            if (IsRunning) return;
            IsRunning = true;
            var gen = ++_generation;
            _timer = new Timer(_ => OnTimer(gen), null, Due, Due);
        }
    }

    public void Stop()
    {
        lock (_lock) { _generation++; Halt(); }
    }

    void Halt()
    {
        IsRunning = false;
        _timer?.Dispose();
        _timer = null;
    }

    void OnTimer(int gen)
    {
        lock (_lock)
        {
            if (gen != _generation) return;
            if (!IsRepeating) Halt();
        }
        dispatcher.Dispatch(() =>
        {
            if (gen == _generation) Tick?.Invoke(this, EventArgs.Empty);
        });
    }
}

/// <summary>Returns the one UI dispatcher for any thread (as MAUI apps see a single main dispatcher).</summary>
public sealed class UiDispatcherProvider(UiDispatcher dispatcher) : IDispatcherProvider
{
    public IDispatcher GetForCurrentThread() => dispatcher;
}
