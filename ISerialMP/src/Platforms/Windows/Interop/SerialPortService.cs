/*
 * Windows serial-port service that adapts SerialPort.Scanner to NativeSerial. A scan starts only
 * when none is running, each port attach or detach is wrapped as a NativeSerial.DeviceRecord
 * marked New or Gone and raised as a discovered device, and stopping detaches the handler before
 * stopping the scanner. Enabled and Scanning read and write the scanner directly.
 */
using ISerialMP.Interop;
using static ISerialMP.SerialPort;

namespace ISerialMP.Platforms.Windows.Interop
{
    public class SerialPortService : NativeSerial
    {
        public override bool IsImplemented => true;

        public override bool Scanning => scanner.Scanning;

        /// <summary>
        /// False only when a scan is already running; the handler is attached just before Scan so
        /// its first reports are delivered.
        /// </summary>
        public override bool StartScanner()
        {
            if (!scanner.Scanning)
            {
                scanner.SerialPortAttached += Scanner_SerialPortAttached;
                scanner.Scan();
                return true;
            }
            return false;
        }

        public override bool Enabled
        {
            get => scanner.IsEnabled;
            set => scanner.IsEnabled = value;
        }

        private void Scanner_SerialPortAttached(object? sender, SerialPort.DeviceRecord portRecord, bool attached)
        {
            NativeSerial.DeviceRecord record = new DeviceRecord(portRecord, attached ? DevicePresence.New : DevicePresence.Gone);
            onNewDeviceDiscovered(record);
        }

        public override void StopScanner()
        {
            scanner.SerialPortAttached -= Scanner_SerialPortAttached;
            scanner.Stop();
        }

        /// <summary>
        /// As a field initializer this runs before any constructor body, so the overrides above can
        /// use it at once.
        /// </summary>
        private SerialPort.Scanner scanner = new SerialPort.Scanner();

    }
}
