/*
 * Stand-in for Windows.Devices.Bluetooth.Advertisement, for the net10.0 target: the watcher and the
 * advertisement types that ISerialMP's BLE scanner uses. A started watcher receives what the
 * simulated radio (Radio.cs) advertises.
 */
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEAdvertisementType
    {
        ConnectableUndirected = 0,
        ConnectableDirected = 1,
        ScannableUndirected = 2,
        NonConnectableUndirected = 3,
        ScanResponse = 4,
        Extended = 5,
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Aborted = 4,
    }

    public sealed class BluetoothLEManufacturerData
    {
        public BluetoothLEManufacturerData(ushort companyId, IBuffer data)
        {
            CompanyId = companyId;
            Data = data;
        }

        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = string.Empty;
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothLEAdvertisement advertisement, bool connectable)
        {
            BluetoothAddress = address;
            Advertisement = advertisement;
            IsConnectable = connectable;
            AdvertisementType = connectable ? BluetoothLEAdvertisementType.ConnectableUndirected : BluetoothLEAdvertisementType.NonConnectableUndirected;
            Timestamp = DateTimeOffset.Now;
        }

        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
        public BluetoothLEAdvertisementType AdvertisementType { get; }
        public bool IsConnectable { get; }
        public bool IsScanResponse => false;
        public short RawSignalStrengthInDBm => -60;
        public DateTimeOffset Timestamp { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        public BluetoothError Error => BluetoothError.Success;
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            WinRTStub.SimulatedRadio.AddWatcher(this);
        }

        public void Stop()
        {
            if (Status != BluetoothLEAdvertisementWatcherStatus.Started) return;
            Status = BluetoothLEAdvertisementWatcherStatus.Stopping;
            WinRTStub.SimulatedRadio.RemoveWatcher(this);
            Task.Run(() =>
            {
                Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
                Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
            });
        }

        internal void OnReceived(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            if (Status == BluetoothLEAdvertisementWatcherStatus.Started) Received?.Invoke(this, args);
        }
    }
}
