/*
 * Windows HID service that adapts HIDPort.Scanner to NativeHID. StartScanner attaches the
 * attachment handler and starts a scan only when none is running; every attach or detach becomes a
 * NativeHID.DeviceRecord marked New or Gone and is raised as a discovered device. StopScanner
 * detaches the handler before stopping the scanner.
 */
using System.Collections.Generic;
using static ISerialMP.HIDPort;
using ISerialMP.Interop;

namespace ISerialMP.Platforms.Windows.Interop
{
    public class HIDService : NativeHID
    {
        public override bool IsImplemented => true;

        /// <summary>
        /// Returns the scanner's own list, so adding pairs to that list changes what the scanner
        /// filters on.
        /// </summary>
        public override List<VidPidPair> ScanFilters { get => scanner.Filter; }

        public override bool Scanning => scanner.Scanning;

        private HIDPort.Scanner scanner = new HIDPort.Scanner();

        public override bool StartScanner()
        {
            if (!scanner.Scanning)
            {
                scanner.HidAttachmentEvent += Scanner_HidAttachmentEvent;
                // The result is true whenever a scan was not already running; nothing from Scan is
                // checked.
                scanner.Scan();
                return true;
            }
            return false;
        }

        public override void StopScanner()
        {
            scanner.HidAttachmentEvent -= Scanner_HidAttachmentEvent;
            scanner.Stop();
        }

        private void Scanner_HidAttachmentEvent(object? sender, HIDPort.DeviceRecord hidRecord, bool attached)
        {
            NativeHID.DeviceRecord record = new DeviceRecord(hidRecord, attached ? DevicePresence.New : DevicePresence.Gone);
            onNewDeviceDiscovered(record);
        }
    }
}
