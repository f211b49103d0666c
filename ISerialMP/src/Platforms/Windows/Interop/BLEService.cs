/*
 * Windows BLE service that adapts BLE.Scanner to NativeBLE. Filters, advertisement timeout and
 * running state all pass straight through to the scanner. StartScanner attaches the broadcast and
 * finish handlers before scanning; each broadcast is wrapped as a NativeBLE.DeviceRecord and
 * raised as a discovered device, and the end of a scan detaches both handlers and raises
 * BLEScanEnded.
 */
using System;
using System.Diagnostics.Tracing;
using System.Security.Cryptography.X509Certificates;
using static ISerialMP.BLE;
using ISerialMP.Interop;

namespace ISerialMP.Platforms.Windows.Interop
{
    internal class BLEService : NativeBLE
    {
        public override bool IsImplemented => true;

        private BLE.Scanner scanner = new BLE.Scanner();
        public BLEService()
        {
            // The scanner field is initialized before this body runs, so the 5000 reaches the
            // scanner through the overriding property.
            AdvertisementTimeout = 5000;
        }

        public override List<string> ScanFilters { get => scanner.Filters; set => scanner.Filters = value; }
        public override int AdvertisementTimeout { get => scanner.AdvertisementTimeout; set => scanner.AdvertisementTimeout = value; }
        public override bool ScannerRunning => scanner.Scanning;

        /// <summary>
        /// Handlers are attached before Scan so no early event is missed, and removed again if Scan
        /// fails so a later attempt does not add them twice; false means either that failure or a
        /// scan already running.
        /// </summary>
        public override bool StartScanner()
        {
            if (!scanner.Scanning)
            {
                //Not running
                scanner.BroadcastEvent += Scanner_BroadcastEvent;
                scanner.ScanFinished += Scanner_ScanFinished;
                if (scanner.Scan()) return true;
                scanner.BroadcastEvent -= Scanner_BroadcastEvent;
                scanner.ScanFinished -= Scanner_ScanFinished;
                return false;
            } //Else already running
            return false;
        }

        private void Scanner_BroadcastEvent(object? sender, BroadcastBundle e)
        {
            // The manufacturer bytes are copied into a new list, with null becoming an empty list.
            NativeBLE.DeviceRecord r = new DeviceRecord(e.Record, new List<byte>(e.Record.ManufacturerData ?? new byte[0]), e.Event);

            onNewDeviceDiscovered(r);
        }

        private void Scanner_ScanFinished(object? sender, System.EventArgs e)
        {
            // Detaching here lets the next StartScanner attach each handler exactly once.
            scanner.BroadcastEvent -= Scanner_BroadcastEvent;
            scanner.ScanFinished -= Scanner_ScanFinished;

            onBLEScannerEnded();
        }

        /// <summary>
        /// Handlers stay attached until Scanner_ScanFinished runs.
        /// </summary>
        public override void StopScanner()
        {
            scanner.Stop();
        }
    }
}
