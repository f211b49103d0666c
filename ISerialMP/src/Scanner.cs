/*
 * Runs a Bluetooth LE advertisement scan and reports devices as they appear, refresh and
 * disappear. Scan clears the record list and starts a watcher. Each received advert is filtered by
 * connectability and name, then either added as a new DeviceRecord or used to update the stored
 * one with the same address. A background loop started with the scan removes records not refreshed
 * within AdvertisementTimeout and reports them as gone. Every event is posted through
 * ISerial.UIContext, so handlers run later on that context rather than on the watcher or loop
 * thread.
 */
using System.Diagnostics;
using Windows.Foundation;
using Windows.Devices.Bluetooth.Advertisement;

namespace ISerialMP
{
    public partial class BLE
    {
        public class Scanner
        {
            public event EventHandler? ScanFinished;

            /// <summary>
            /// Post queues the call and returns at once, so the raising thread does not wait for
            /// the handlers.
            /// </summary>
            protected void onScanFinished()
            {
                ISerial.UIContext.Post(s =>
                {
                    ScanFinished?.Invoke(this, EventArgs.Empty);
                }, null);
            }

            public event EventHandler<BroadcastBundle>? BroadcastEvent;

            protected void OnBroadcastEvent(BroadcastBundle event_)
            {
                ISerial.UIContext.Post(s =>
                {
                    BroadcastEvent?.Invoke(this, event_);
                }, null);
            }

            protected BluetoothLEAdvertisementWatcher? watcher;

            public bool BLESupported { get; protected set; }

            public bool ShowConnectableOnly { get; set; }
            public bool Scanning { get; protected set; }

            public List<string> Filters { get; set; } = new List<string>();

            private List<DeviceRecord> Advertisements { get; set; } = new List<DeviceRecord>();

            /// <summary>
            /// Milliseconds without an advert after which a record is dropped. It is read on each
            /// check, so a change applies to a scan that is already running.
            /// </summary>
            public int AdvertisementTimeout { get; set; } = 5000;

            /// <summary>
            /// Guards Advertisements between the receive handler and the expiry loop, which run on
            /// different threads.
            /// </summary>
            private object advLock = new object();

            public Scanner()
            {
                Scanning = false;
                Advertisements = new List<DeviceRecord>();
                ShowConnectableOnly = false;
            }

            public bool Scan()
            {
                var started = false;
                // A call while Scanning is true returns false at once. Scanning is only cleared by
                // the Stopped handler, so a Scan right after Stop can still be refused until the
                // watcher reports it has stopped.
                if (!Scanning)
                {
                    try
                    {
                        Advertisements.Clear();
                        watcher = new BluetoothLEAdvertisementWatcher();

                        watcher.Received += Watcher_Received;
                        watcher.Stopped  += Watcher_Stopped;
                        watcher.Start();
                        // Scanning must be true before advTimeoutTracker starts, since its loop
                        // exits as soon as Scanning is false. If anything in this block throws,
                        // BLESupported becomes false and the call returns false.
                        Scanning = true;
                        advTimeoutTracker();
                        BLESupported = true;
                        started = true;

                     }
                    catch (Exception e)
                    {
                        BLESupported = false;
                        Console.WriteLine(e.Message);
                    }
                }
                else
                {
                    return false;
                }
                return started;
            }

            protected void advTimeoutTracker()
            {
                var sw = new Stopwatch();
                sw.Start();

                // Wakes every 250 ms and, once more than 1000 ms have passed, checks the list
                // under the lock. Expired records are gathered first and removed afterwards,
                // because the list cannot change during its foreach.
                Task.Run(() =>
                {
                    while (Scanning)
                    {
                        if (sw.ElapsedMilliseconds > 1000)
                        {
                            List<DeviceRecord> expired = new List<DeviceRecord>();

                            lock (advLock)
                            {
                                foreach (DeviceRecord dr in Advertisements)
                                {
                                    if (dr.Expired(AdvertisementTimeout))
                                    {
                                        expired.Add(dr);
                                    }
                                }
                                foreach (DeviceRecord dr in expired)
                                {
                                    Advertisements.Remove(dr);
                                    OnBroadcastEvent(new BroadcastBundle(dr, DevicePresence.Gone));
                                }
                            }

                            sw.Restart();
                        }
                        Thread.Sleep(250);
                    }
                });
            }

            public void Stop()
            {
                // Received is detached first so no more adverts are taken in; Scanning stays true
                // until Watcher_Stopped runs.
                if (Scanning)
                {
                    if (watcher != null)
                    {
                        watcher.Received -= Watcher_Received;
                    }
                    watcher?.Stop();
                }
            }

            private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
            {
                // Clearing Scanning here ends the expiry loop and lets a new Scan start.
                watcher.Stopped -= Watcher_Stopped;
                Scanning = false;
                onScanFinished();
            }

            private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
            {
                // A fresh record is built for every advert. It is only kept if its address is new;
                // otherwise it serves just as the lookup key.
                var dr = new DeviceRecord(args);

                if (ShowConnectableOnly && !args.IsConnectable)
                {
                    return;
                }

                bool ok = true;
                // With no filters every name passes; otherwise the name must contain at least one
                // filter as a case-sensitive substring.
                if (Filters.Count > 0)
                {
                    ok = false;
                    foreach (var filter in Filters)
                    {
                        if (dr.Name.Contains(filter))
                        {
                            ok = true;
                            break;
                        }
                    }
                }

                if (!ok)
                {
                    return;
                }

                // A match by address updates the stored record with the new advert, which
                // refreshes its timestamp so the expiry loop keeps it, and reports that stored
                // record as Updated.
                lock (advLock)
                if (!Advertisements.Contains(dr))
                {
                    Advertisements.Add(dr);
                    OnBroadcastEvent(new BroadcastBundle(dr, DevicePresence.New));
                }
                else
                {
                    int i = Advertisements.IndexOf(dr);
                    if (i > -1)
                    {
                        var existing = Advertisements[i];
                        existing.Update(args);
                        OnBroadcastEvent(new BroadcastBundle(existing, DevicePresence.Updated));
                    }
                }
            }

        }    

    }    
}
