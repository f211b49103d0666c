/*
 * Stand-in for Windows.Devices.Bluetooth and its GenericAttributeProfile namespace, for the net10.0
 * target: BluetoothLEDevice and the GATT service / characteristic calls that ISerialMP's BLEStream
 * makes. A device is a connection to a peripheral of the simulated radio (Radio.cs): writes reach
 * the peripheral, its notifications arrive as ValueChanged.
 */
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using WinRTStub;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success = 0,
        RadioNotAvailable = 1,
        ResourceInUse = 2,
        DeviceNotConnected = 3,
        OtherError = 4,
        DisabledByPolicy = 5,
        NotSupported = 6,
        DisabledByUser = 7,
        ConsentRequired = 8,
        TransportNotSupported = 9,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1,
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimulatedPeripheral peripheral;

        private BluetoothLEDevice(SimulatedPeripheral peripheral_)
        {
            peripheral = peripheral_;
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var p = SimulatedRadio.Find(bluetoothAddress);
            return new AsyncOperation<BluetoothLEDevice>(Task.FromResult(p == null ? null! : new BluetoothLEDevice(p)));
        }

        public ulong BluetoothAddress => peripheral.Address;
        public string Name => peripheral.Name;
        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return new AsyncOperation<GattDeviceServicesResult>(Task.Run(() =>
            {
                if (!peripheral.Connect(this)) return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>());
                ConnectionStatus = BluetoothConnectionStatus.Connected;
                return new GattDeviceServicesResult(GattCommunicationStatus.Success, new List<GattDeviceService> { new GattDeviceService(this) });
            }));
        }

        internal void OnDisconnected()
        {
            if (ConnectionStatus == BluetoothConnectionStatus.Disconnected) return;
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            ConnectionStatusChanged?.Invoke(this, null!);
        }

        public void Dispose()
        {
            peripheral.Disconnect(this);
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3,
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
        WriteWithoutResponse = 1,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2,
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device_)
        {
            device = device_;
        }

        public Guid Uuid => device.peripheral.ServiceUuid;

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            var p = device.peripheral;
            var list = new List<GattCharacteristic> { new GattCharacteristic(device, p.WriteUuid), new GattCharacteristic(device, p.NotifyUuid) };
            return new AsyncOperation<GattCharacteristicsResult>(Task.FromResult(new GattCharacteristicsResult(
                p.IsConnectedTo(device) ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable, list)));
        }

        public void Dispose() { }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
            Timestamp = DateTimeOffset.Now;
        }

        public IBuffer CharacteristicValue { get; }
        public DateTimeOffset Timestamp { get; }
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device_, Guid uuid)
        {
            device = device_;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            var p = device.peripheral;
            var ok = Uuid == p.NotifyUuid && p.IsConnectedTo(device);
            if (ok)
            {
                p.SetNotifier(clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.None ? null
                    : data => ValueChanged?.Invoke(this, new GattValueChangedEventArgs(CryptographicBuffer.CreateFromByteArray(data))));
            }
            return new AsyncOperation<GattCommunicationStatus>(Task.FromResult(ok ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            var p = device.peripheral;
            if (Uuid != p.WriteUuid) return new AsyncOperation<GattCommunicationStatus>(Task.FromResult(GattCommunicationStatus.ProtocolError));
            CryptographicBuffer.CopyToByteArray(value, out byte[] data);
            var ok = p.Write(device, data);
            return new AsyncOperation<GattCommunicationStatus>(Task.FromResult(ok ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));
        }
    }
}
