using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace BellaNiaHost;

/// <summary>
/// The headless UI thread: one work queue drained by one thread, exposed both as the thread's
/// SynchronizationContext (so awaits in the app come back here) and as MAUI's IDispatcher.
/// </summary>
public sealed class UiLoop : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();
    private Thread _thread;

    /// <summary>Raised on the UI thread when a queued item throws (an async void command, say).</summary>
    public event Action<Exception> UnhandledException;

    public Thread Thread => _thread;

    public bool IsOnLoopThread => _thread == Thread.CurrentThread;

    public HeadlessDispatcher Dispatcher { get; }

    public UiLoop()
    {
        Dispatcher = new HeadlessDispatcher(this);
    }

    /// <summary>Makes the calling thread the UI thread; call before anything MAUI is created.</summary>
    public void BindToCurrentThread()
    {
        _thread = Thread.CurrentThread;
        SetSynchronizationContext(this);
    }

    /// <summary>Drains the queue on the calling (UI) thread until Complete is called.</summary>
    public void Run()
    {
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            Execute(callback, state);
        }
    }

    public void Complete()
    {
        _queue.CompleteAdding();
    }

    public bool IsCompleted => _queue.IsAddingCompleted;

    public override void Post(SendOrPostCallback d, object state)
    {
        try
        {
            _queue.Add((d, state));
        }
        catch (InvalidOperationException)
        {
            // The loop has stopped; late work is dropped as a closed app would drop it.
        }
    }

    public override void Send(SendOrPostCallback d, object state)
    {
        if (IsOnLoopThread)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception error = null;
        Post(_ =>
        {
            try
            {
                d(state);
            }
            catch (Exception e)
            {
                error = e;
            }
            finally
            {
                done.Set();
            }
        }, null);
        done.Wait();
        if (error != null)
        {
            throw new AggregateException(error);
        }
    }

    public override SynchronizationContext CreateCopy()
    {
        return this;
    }

    private void Execute(SendOrPostCallback callback, object state)
    {
        try
        {
            callback(state);
        }
        catch (Exception e)
        {
            UnhandledException?.Invoke(e);
        }
    }
}

/// <summary>MAUI's view of the UI loop.</summary>
public sealed class HeadlessDispatcher : IDispatcher
{
    private readonly UiLoop _loop;

    internal HeadlessDispatcher(UiLoop loop)
    {
        _loop = loop;
    }

    public bool IsDispatchRequired => !_loop.IsOnLoopThread;

    public bool Dispatch(Action action)
    {
        _loop.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer()
    {
        return new HeadlessDispatcherTimer(this);
    }
}

/// <summary>Answers the UI loop's dispatcher on the UI thread and none elsewhere, as MAUI's platforms do.</summary>
public sealed class HeadlessDispatcherProvider : IDispatcherProvider
{
    private readonly UiLoop _loop;

    public HeadlessDispatcherProvider(UiLoop loop)
    {
        _loop = loop;
    }

    public IDispatcher GetForCurrentThread()
    {
        return _loop.IsOnLoopThread ? _loop.Dispatcher : null;
    }
}

public sealed class HeadlessDispatcherTimer : IDispatcherTimer
{
    private readonly HeadlessDispatcher _dispatcher;
    private readonly object _gate = new();
    private Timer _timer;

    public HeadlessDispatcherTimer(HeadlessDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public TimeSpan Interval { get; set; }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning { get; private set; }

    public event EventHandler Tick;

    public void Start()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            IsRunning = true;
            var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
            _timer = new Timer(_ => _dispatcher.Dispatch(OnTick), null, Interval, period);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            IsRunning = false;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void OnTick()
    {
        if (!IsRunning)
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
