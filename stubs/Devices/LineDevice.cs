/*
 * Base of the simulated gauges (device stand-ins): a device that takes command lines ending in
 * '\r' and answers each with at most one line, over the simulated BLE radio (as a peripheral that
 * advertises a name and manufacturer data) or over a serial pseudo-terminal. Commands are handled
 * one at a time, in the order they arrive; every command line is kept in Commands.
 */
using System.Collections.Concurrent;
using System.Text;
using WinRTStub;

namespace Devices
{
    public abstract class LineDevice : IDisposable
    {
        private readonly StringBuilder pending = new();
        private readonly object sync = new();
        private Action<byte[]>? send;
        private FileStream? serial;

        public SimulatedPeripheral? Peripheral { get; private set; }

        /// <summary>Every command line received, in order, without its terminator.</summary>
        public ConcurrentQueue<string> Commands { get; } = new();

        /// <summary>When false the device takes commands but answers none (a dead device).</summary>
        public bool Responsive { get; set; } = true;

        /// <summary>The answer to one command line, without the terminator; null sends nothing.</summary>
        protected abstract string? Answer(string line);

        /// <summary>Puts the device on the simulated radio, advertising name and data.</summary>
        public SimulatedPeripheral PutOnRadio(string name, byte[] manufacturerData)
        {
            Peripheral = SimulatedRadio.Add(name, manufacturerData);
            Peripheral.Received += data => receive(data, Peripheral.Notify);
            Peripheral.ConnectionChanged += connected => { if (!connected) lock (sync) pending.Clear(); };
            return Peripheral;
        }

        /// <summary>Takes the device off the radio: it stops advertising and drops its link.</summary>
        public void TakeOffRadio()
        {
            if (Peripheral != null) SimulatedRadio.Remove(Peripheral);
        }

        /// <summary>Serves the device side of a serial pseudo-terminal.</summary>
        public void ServeSerial(string path)
        {
            serial = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
            var stream = serial;
            new Thread(() =>
            {
                var buffer = new byte[256];
                try
                {
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        receive(buffer.Take(n).ToArray(), data => { stream.Write(data); stream.Flush(); });
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true, Name = "Simulated device serial" }.Start();
        }

        private void receive(byte[] data, Action<byte[]> reply)
        {
            lock (sync)
            {
                send = reply;
                foreach (var b in data)
                {
                    if (b != '\r')
                    {
                        pending.Append((char)b);
                        continue;
                    }
                    var line = pending.ToString().TrimStart('\n');
                    pending.Clear();
                    Commands.Enqueue(line);
                    var answer = Answer(line);
                    if (answer != null && Responsive) reply(Encoding.ASCII.GetBytes(answer + "\r"));
                }
            }
        }

        /// <summary>Sends raw bytes on the link the last command came from.</summary>
        protected void Send(byte[] data)
        {
            send?.Invoke(data);
        }

        public virtual void Dispose()
        {
            TakeOffRadio();
            serial?.Dispose();
        }
    }
}
