/*
 * Raises Elapsed once a set time passes without another Restart, which lets callers detect the end
 * of a burst. The first Restart launches a background poll that reads the stopwatch every 10 ms.
 * Later Restarts only reset the clock, which pushes the deadline back. Stop resets the stopwatch,
 * so the poll ends without raising the event.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ISerialMP
{
    public class EventStopwatch
    {
        public int Timeout { get; set; } = 100;
        private readonly Stopwatch sw = new();
        public event EventHandler? Elapsed;
        private readonly object sw_lock = new();

        //constructor
        public EventStopwatch() { }
        public EventStopwatch(int tout) { Timeout = tout; }

        //public methods
        public void Restart(int tout)
        {
            lock (sw_lock)
            {
                Timeout = tout;
                // A poll is started only when none is running, so repeated Restarts share one
                // background loop.
                if (!sw.IsRunning) checkSW();
                sw.Restart();
            }
        }

        public void Stop()
        {
            sw.Reset();
        }

        //event methods
        protected void OnElapsed(EventArgs args)
        {
            Elapsed?.Invoke(this, args);
        }

        //timeout detection
        protected async void checkSW()
        {
            sw.Restart();
            await Task.Run(() =>
            {
                long time = 0;
                bool locked_running = false;
                do
                {
                    Thread.Sleep(10);
                    lock (sw_lock)
                    {
                        time = sw.ElapsedMilliseconds;
                        locked_running= sw.IsRunning;
                    }
                } while (time < Timeout & locked_running);

                //we exited because sw was reset or the timeout occurred
                //if sw is reset we shouldn't save the result, we have to terminate silently
                lock (sw_lock)
                {
                    // A running stopwatch means the deadline passed rather than a Stop, so only
                    // then is Elapsed raised. Stopping it afterwards lets the next Restart launch
                    // a fresh poll.
                    if (sw.IsRunning)
                    {
                        OnElapsed(EventArgs.Empty);
                    }

                    sw.Stop();
                }
                
            });
            
            
        }
    }
}
