using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

// The ports, the radio and the app share static state (ISerial.UIContext, Application.Current).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransportApp.Tests
{
    static class TestSetup
    {
        /// <summary>
        /// The ports' read loops and stopwatches block pool threads while they wait; with the
        /// pool's default minimum on a two-core machine a new thread takes about half a second to
        /// come, longer than the timings the tests check.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() => ThreadPool.SetMinThreads(32, 32);
    }

    /// <summary>Runs posted callbacks one after another on one thread, as a UI thread does.</summary>
    public sealed class OrderedContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> queue = new();

        public OrderedContext()
        {
            new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (d, s) in queue.GetConsumingEnumerable()) d(s);
            }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));
    }

    public static class Wait
    {
        public static async Task Until(Func<bool> condition, int timeoutMs = 5000, string what = "condition")
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what);
                await Task.Delay(20);
            }
        }

        public static ushort FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return (ushort)port;
        }
    }
}
