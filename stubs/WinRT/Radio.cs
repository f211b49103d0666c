/*
 * The simulated Bluetooth LE radio behind the WinRT stand-in. Peripherals put on it advertise their
 * name and manufacturer data to every started watcher, every AdvertisementInterval ms, until they
 * are removed (a connected peripheral does not advertise). A central connects through
 * BluetoothLEDevice and exchanges bytes with the peripheral through a UART-like GATT service: what
 * the central writes to the write characteristic arrives, in order, as Received; what the
 * peripheral sends with Notify arrives at the central as ValueChanged of the notify characteristic.
 */
using System.Threading.Channels;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Security.Cryptography;

namespace WinRTStub
{
    /// <summary>
    /// Keeps peripherals and watchers in lists shared under one lock, and gives addresses from a
    /// counter that only grows, so a removed peripheral's address is not handed out again. The
    /// advertising thread starts on the first Add or AddWatcher and then runs for the life of the
    /// process. Each tick copies the lists under the lock and raises every callback outside it, on
    /// the radio thread.
    /// </summary>
    public static class SimulatedRadio
    {
        public static int AdvertisementInterval { get; set; } = 200;

        private static readonly object sync = new();
        private static readonly List<SimulatedPeripheral> peripherals = new();
        private static readonly List<BluetoothLEAdvertisementWatcher> watchers = new();
        private static ulong nextAddress = 0xC0DE00000001;
        private static Thread? loop;

        public static SimulatedPeripheral Add(string name, byte[] manufacturerData)
        {
            var p = new SimulatedPeripheral(name, manufacturerData);
            lock (sync)
            {
                p.Address = nextAddress++;
                peripherals.Add(p);
                ensureRunning();
            }
            return p;
        }

        public static void Remove(SimulatedPeripheral p)
        {
            lock (sync) peripherals.Remove(p);
            p.Disconnect();
        }

        public static bool Contains(SimulatedPeripheral p)
        {
            lock (sync) return peripherals.Contains(p);
        }

        internal static SimulatedPeripheral? Find(ulong address)
        {
            lock (sync) return peripherals.FirstOrDefault(p => p.Address == address);
        }

        internal static void AddWatcher(BluetoothLEAdvertisementWatcher w)
        {
            lock (sync)
            {
                watchers.Add(w);
                ensureRunning();
            }
        }

        internal static void RemoveWatcher(BluetoothLEAdvertisementWatcher w)
        {
            lock (sync) watchers.Remove(w);
        }

        private static void ensureRunning()
        {
            if (loop != null) return;
            loop = new Thread(run) { IsBackground = true, Name = "Simulated BLE radio" };
            loop.Start();
        }

        private static void run()
        {
            while (true)
            {
                Thread.Sleep(AdvertisementInterval);
                BluetoothLEAdvertisementWatcher[] ws;
                SimulatedPeripheral[] ps;
                lock (sync)
                {
                    ws = watchers.ToArray();
                    ps = peripherals.Where(p => !p.Connected).ToArray();
                }
                foreach (var p in ps)
                {
                    p.Advertising?.Invoke();
                    var adv = new BluetoothLEAdvertisement { LocalName = p.Name };
                    adv.ManufacturerData.Add(new BluetoothLEManufacturerData(p.CompanyId, CryptographicBuffer.CreateFromByteArray(p.ManufacturerData)));
                    foreach (var w in ws)
                    {
                        try
                        {
                            w.OnReceived(new BluetoothLEAdvertisementReceivedEventArgs(p.Address, adv, true));
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("Simulated radio: a watcher handler threw: " + ex);
                        }
                    }
                }
            }
        }
    }

    public class SimulatedPeripheral
    {
        public static readonly Guid UartService = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid UartWrite = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid UartNotify = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        private readonly object sync = new();
        private BluetoothLEDevice? central;
        private Action<byte[]>? notifier;
        private Channel<byte[]>? inbox;

        internal SimulatedPeripheral(string name, byte[] manufacturerData)
        {
            Name = name;
            ManufacturerData = manufacturerData;
        }

        public ulong Address { get; internal set; }
        public string Name { get; set; }
        public byte[] ManufacturerData { get; set; }
        public ushort CompanyId { get; set; } = 0xFFFF;
        public Guid ServiceUuid { get; set; } = UartService;
        public Guid WriteUuid { get; set; } = UartWrite;
        public Guid NotifyUuid { get; set; } = UartNotify;

        public bool Connected { get { lock (sync) return central != null; } }

        /// <summary>Raised before each advertisement, so a peripheral can change its name or data.</summary>
        public Action? Advertising { get; set; }

        /// <summary>Bytes written by the central, in order, on one delivery task per connection.</summary>
        public event Action<byte[]>? Received;

        /// <summary>Raised with true when a central connects and false when the link drops.</summary>
        public event Action<bool>? ConnectionChanged;

        /// <summary>Sends bytes to the central, when it has turned notifications on.</summary>
        public void Notify(byte[] data)
        {
            Action<byte[]>? n;
            lock (sync) n = notifier;
            n?.Invoke(data);
        }

        /// <summary>Drops the link from the peripheral's side.</summary>
        public void Disconnect()
        {
            BluetoothLEDevice? c;
            lock (sync) c = central;
            if (c != null) Disconnect(c);
        }

        internal bool Connect(BluetoothLEDevice device)
        {
            lock (sync)
            {
                // Connecting the same device again returns true without making a new channel or
                // raising ConnectionChanged a second time; another central, or a peripheral no
                // longer on the radio, is refused.
                if (central == device) return true;
                if (central != null || !SimulatedRadio.Contains(this)) return false;
                central = device;
                var channel = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
                inbox = channel;
                Task.Run(async () =>
                {
                    await foreach (var data in channel.Reader.ReadAllAsync())
                    {
                        try
                        {
                            Received?.Invoke(data);
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("Simulated peripheral " + Name + ": " + ex);
                        }
                    }
                });
            }
            ConnectionChanged?.Invoke(true);
            return true;
        }

        internal bool IsConnectedTo(BluetoothLEDevice device)
        {
            lock (sync) return central == device;
        }

        internal void SetNotifier(Action<byte[]>? n)
        {
            lock (sync) notifier = n;
        }

        internal bool Write(BluetoothLEDevice device, byte[] data)
        {
            lock (sync)
            {
                if (central != device || inbox == null) return false;
                return inbox.Writer.TryWrite(data);
            }
        }

        internal void Disconnect(BluetoothLEDevice device)
        {
            lock (sync)
            {
                if (central != device) return;
                central = null;
                notifier = null;
                // Completing the channel lets the delivery task hand over what is already queued
                // and then end; with inbox null, later writes return false.
                inbox?.Writer.TryComplete();
                inbox = null;
            }
            device.OnDisconnected();
            ConnectionChanged?.Invoke(false);
        }
    }
}
