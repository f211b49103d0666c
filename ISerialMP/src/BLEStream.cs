/*
 * A Stream over a connected BluetoothLEDevice: Open looks for a UART-like GATT service listed in
 * KnownServices and turns on notifications of its read characteristic. Notified bytes are buffered
 * for ReadAsync, which returns 0 once the device disconnects or the stream is closed. Writes go to
 * the write characteristic in chunks of the link's payload size.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace ISerialMP
{
    /// <summary>
    /// Construct with a connected device and call Open, checking its result, before reading or
    /// writing; Write throws until Open has found a write characteristic. Close disposes the device
    /// as well as the service, so the stream owns the BluetoothLEDevice it was given and cannot be
    /// reopened.
    /// </summary>
    public class BLEStream : Stream
    {
        /// <summary>
        /// Open compares each device service's UUID with an entry's Service, then looks up that
        /// service's characteristics by the entry's Write and Read UUIDs. Entries added to this
        /// static list are tried by every later Open.
        /// </summary>
        public static List<WBLEDevRecord> KnownServices { get; } = new List<WBLEDevRecord>
        {
            new WBLEDevRecord("Nordic UART",
                new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e"),
                new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e"),
                new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e")),
        };

        /// <summary>
        /// Raised from Open and from the connection-status callback, so handlers may run off the UI
        /// thread.
        /// </summary>
        public event EventHandler<string>? LogEvent;

        /// <summary>
        /// Write sends Mtu - MtuOverhead bytes per GATT write; with the defaults that is 17, so 45
        /// bytes go out as 17, 17 and 11.
        /// </summary>
        public int Mtu { get; set; } = 20;
        public int MtuOverhead { get; set; } = 3;

        protected BluetoothLEDevice device;
        protected GattDeviceService? service;
        protected GattCharacteristic? writeCharacteristic;
        protected GattCharacteristic? readCharacteristic;
        protected WBLEDevRecord? record;
        /// <summary>
        /// Filled by the notification callback and drained by ReadAsync, which can run on other
        /// threads.
        /// </summary>
        protected ThreadSafeBuffer received = new ThreadSafeBuffer();
        /// <summary>
        /// Released once per non-empty notification and once on disconnect or Close, so it counts
        /// wake-ups, not bytes. ReadAsync re-checks the buffer after each wake-up, so a spare
        /// release only costs one extra pass of its loop.
        /// </summary>
        protected SemaphoreSlim dataSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Volatile because the connection callback and Close set it while ReadAsync and Write read
        /// it on other threads.
        /// </summary>
        private volatile bool closed = false;

        public BLEStream(BluetoothLEDevice device_)
        {
            device = device_;
        }

        public async Task<bool> Open()
        {
            // Uncached makes Windows query the device itself rather than use its stored copy of
            // the GATT database.
            var services = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            if (services.Status != GattCommunicationStatus.Success)
            {
                onLogEvent("GATT services not available: " + services.Status.ToString());
                return false;
            }
            foreach (var s in services.Services)
            {
                // The first service, in the device's order, that is listed, has both
                // characteristics and accepts notifications is used; any later match is ignored.
                var known = KnownServices.FirstOrDefault(k => k.Service == s.Uuid);
                if (known == null) continue;
                var characteristics = await s.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                if (characteristics.Status != GattCommunicationStatus.Success) continue;
                var write = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == known.Write);
                var read = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == known.Read);
                if (write == null || read == null) continue;

                // The handler is attached before notifications are enabled so that a value sent
                // right after the descriptor write is not lost. If the device refuses, the handler
                // is detached again so that a rejected service does not feed the buffer.
                read.ValueChanged += Read_ValueChanged;
                var status = await read.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                if (status != GattCommunicationStatus.Success)
                {
                    read.ValueChanged -= Read_ValueChanged;
                    onLogEvent("Notifications refused: " + status.ToString());
                    continue;
                }
                service = s;
                record = known;
                writeCharacteristic = write;
                readCharacteristic = read;
                // Subscribed only after success; before that, only Close sets closed.
                device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                onLogEvent("Using service " + known.Name);
                return true;
            }
            onLogEvent("No UART service found");
            return false;
        }

        private void Read_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Empty notifications are dropped without releasing the semaphore.
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] data);
            if (data == null || data.Length == 0) return;
            received.AddRange(data);
            dataSignal.Release();
        }

        private void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Only Disconnected closes the stream. Nothing clears closed, so a later reconnection
            // does not revive it.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                onLogEvent("Device disconnected");
                closed = true;
                // Wakes a ReadAsync blocked in WaitAsync so it sees closed and returns 0.
                dataSignal.Release();
            }
        }

        protected void onLogEvent(string text)
        {
            LogEvent?.Invoke(this, text);
        }

        public override bool CanRead => !closed;
        public override bool CanSeek => false;
        public override bool CanWrite => !closed;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Bytes already buffered are still returned after closing; 0 comes only once the
            // buffer is empty and closed is set. Cancelling the token throws from WaitAsync
            // instead.
            while (received.Count == 0)
            {
                if (closed) return 0;
                await dataSignal.WaitAsync(cancellationToken);
            }
            // For example, with 30 bytes buffered and count 20, the call copies and returns 20.
            var len = Math.Min(count, received.Count);
            received.TakeRange(0, len).CopyTo(buffer, offset);
            return len;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Blocks the calling thread on ReadAsync and cannot be cancelled.
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Each chunk's write is awaited before the next starts, so chunks go out in order. On a
        /// failed status it throws, after any earlier chunks have already been sent; a count of 0
        /// sends nothing.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (closed || writeCharacteristic == null) throw new IOException("BLE stream is closed");
            var payload = Mtu - MtuOverhead;
            for (int i = 0; i < count; i += payload)
            {
                // With payload 17, offset 5 and count 40, the chunks start at buffer[5], [22] and
                // [39], with lengths 17, 17 and 6.
                var chunk = buffer.Skip(offset + i).Take(Math.Min(payload, count - i)).ToArray();
                var status = writeCharacteristic.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(chunk), GattWriteOption.WriteWithoutResponse).AsTask().GetAwaiter().GetResult();
                if (status != GattCommunicationStatus.Success) throw new IOException("BLE write failed: " + status.ToString());
            }
        }

        /// <summary>
        /// Nothing to flush, because Write has finished every GATT write before it returns.
        /// </summary>
        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// The guard makes repeated calls harmless. Releasing the semaphore last lets a waiting
        /// reader wake and return 0 once everything is detached.
        /// </summary>
        public override void Close()
        {
            if (!closed)
            {
                closed = true;
                if (readCharacteristic != null) readCharacteristic.ValueChanged -= Read_ValueChanged;
                device.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                service?.Dispose();
                device.Dispose();
                dataSignal.Release();
            }
            base.Close();
        }

        public override string ToString()
        {
            // Shows "no service" until Open has succeeded.
            return device.Name + " (" + (record?.Name ?? "no service") + ")";
        }
    }
}
