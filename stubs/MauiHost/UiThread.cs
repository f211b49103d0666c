/*
 * Part of the MAUI platform stand-in: the UI thread. One thread runs the callbacks posted to it in
 * order; it is the app's dispatcher (IDispatcher, with timers) and its SynchronizationContext, and
 * MainThread answers from it. An exception thrown by a callback is reported and the thread carries
 * on, as a platform's unhandled-exception report would.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost
{
    public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        private readonly BlockingCollection<Action> queue = new();
        private readonly Thread thread;

        public UiThread()
        {
            thread = new Thread(run) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        /// <summary>Exceptions the app let escape on the UI thread.</summary>
        public ConcurrentQueue<Exception> Unhandled { get; } = new();

        private void run()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Unhandled.Enqueue(ex);
                    Console.Error.WriteLine("Unhandled on the UI thread: " + ex);
                }
            }
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object? state) => queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (IsCurrent) d(state);
            else InvokeAsync(() => { d(state); return true; }).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs func on the UI thread and hands back its result.</summary>
        public Task<T> InvokeAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

        public Task<T> InvokeAsync<T>(Func<Task<T>> func) => InvokeAsync<Task<T>>(func).Unwrap();

        public Task InvokeAsync(Func<Task> func) => InvokeAsync<Task>(func).Unwrap();

        // IDispatcher
        public bool IsDispatchRequired => !IsCurrent;

        public bool Dispatch(Action action)
        {
            queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => queue.Add(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer(this);

        // IDispatcherProvider: the app has one UI thread, whatever thread asks.
        public IDispatcher? GetForCurrentThread() => this;

        sealed class Timer(UiThread ui) : IDispatcherTimer
        {
            private System.Threading.Timer? timer;

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => timer != null;
            public event EventHandler? Tick;

            public void Start()
            {
                Stop();
                timer = new System.Threading.Timer(_ => ui.Dispatch(() =>
                {
                    if (!IsRunning) return;
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop()
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
