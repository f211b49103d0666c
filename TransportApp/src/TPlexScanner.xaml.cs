/*
 * Runs BLE and HID device discovery through the app's native serial layer and keeps the results in
 * an observable list shown on screen. The constructor points both scanners' discovery events at
 * one handler and sets their filters. Scan starts BLE first and HID only if BLE started. Stop
 * halts both and then waits until the BLE scan-ended callback clears a shared flag before it
 * empties the list. Button clicks raise connect or update events for the bound record, invoked on
 * the main thread.
 */
using ISerialMP;
using ISerialMP.Interop;

using G818Sys;

using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using static ISerialMP.Interop.NativeBLE;

namespace TransportApp;

public partial class TPlexScanner : ContentView, IScanner
{
    readonly INative native;
    readonly NativeBLE ble;
    readonly NativeHID hid;
    /// <summary>
    /// Set by Stop and cleared by bleScannerEnded; the wait loop in Stop polls it on a thread-pool
    /// thread, hence volatile.
    /// </summary>
    private volatile bool stopping = false;
    /// <summary>
    /// Last tapped item, remembered so that only one item is extended at a time.
    /// </summary>
    DeviceModel pastModel = null;

    public bool IsScanning => ble.ScannerRunning;
    public event EventHandler<UniversalDeviceRecord> DeviceSelectedToConnect;

    protected void onDeviceSelectedToConnect(UniversalDeviceRecord record) {
        // The invocation is queued to the main thread, so subscribers run after this method has
        // returned.
        MainThread.BeginInvokeOnMainThread(() => {
            DeviceSelectedToConnect?.Invoke(this, record);
        });
    }

    public event EventHandler<UniversalDeviceRecord> DeviceSelectedToUpdate;

    protected void onDeviceSelectedToUpdate(UniversalDeviceRecord record) {
        MainThread.BeginInvokeOnMainThread(() => {
            DeviceSelectedToUpdate?.Invoke(this, record);
        });
    }

    ObservableCollection<DeviceModel> devices = new();

    public TPlexScanner( )
    {
        InitializeComponent();

        // hook up to native's BLE and HID scanner
        native = AppX.ISerial;
        ble = native.BLE;
        // Both scanners feed the same handler, which tells them apart by PortType and record type.
        ble.NewDeviceDiscovered += deviceEvent;
        ble.BLEScanEnded += bleScannerEnded;
        ble.ScanFilters.Clear();
        ble.ScanFilters.Add("PLv2");
        ble.ScanFilters.Add("TPlexBoot");
        ble.ScanFilters.Add("G818");
        ble.ScanFilters.Add("G818_Boot");

        hid = native.HID;
        hid.NewDeviceDiscovered += deviceEvent;
        hid.ScanFilters.Clear();
        hid.ScanFilters.Add(VidPidPair.STM_HID_CubeMX);

        ble.AdvertisementTimeout = 10000;

        // turn off the busy animator
        cylonEye.IsRunning = false;

        // hook up to the collection of devices
        devicesView.ItemsSource = devices;

        // hook up to the hosting grid's size changed (only after the loaded event has been processed)
        Loaded += TPlexScanner_Loaded;

        if (AppX.WideScreen) {
            // Initial width is a third of the page, e.g. a 1200-wide page gives 396.
            WidthRequest = AppX.Page.Width * 0.33f;
        }
    }


    private void TPlexScanner_Loaded(object sender, EventArgs e)
    {
        // take a guess that the parent is a grid
        if (Parent is Grid hostingGrid) {
            // Only on WinUI does the view follow the grid; on a wide screen it starts at 400,
            // which holds until the grid's first SizeChanged.
            if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI) {
                hostingGrid.SizeChanged += HostingGrid_SizeChanged;                
                if (AppX.WideScreen) {
                    WidthRequest = 400;
                }
            }
        }
    }

    private void HostingGrid_SizeChanged(object sender, EventArgs e)
    {
        if (sender is Grid hostingGrid) {
            // Grid width minus 5, e.g. a grid of 800 gives 795.
            WidthRequest = hostingGrid.Width - 5; 
        }
    }

    public void Refresh()
    {
        devices.Clear();
    }


    public void Scan()
    {
        // If ble were null, null == false is false and nothing starts; HID is started only after
        // BLE starts.
        if (ble?.ScannerRunning == false) {
            if (ble?.StartScanner() == true) {
                cylonEye.IsRunning = true;
                hid.StartScanner(); // if this fails, there are no devices, so do nothing
            }
        }
    }

    public async Task Stop()
    {
        if (ble.ScannerRunning) {
            devicesView.IsEnabled = false;
            stopping = true;
            ble.StopScanner();
            hid.StopScanner();
            // Sleeps in 1 ms steps until bleScannerEnded sets stopping back to false.
            await Task.Run(() => {
                while (stopping) {
                    System.Threading.Thread.Sleep(1);
                }
            });
            // The list is cleared only after the scan-ended callback has run.
            devices.Clear();
            cylonEye.IsRunning = false;
            devicesView.IsEnabled = true;
        }
    }

    private void bleScannerEnded(object sender, EventArgs e)
    {
        cylonEye.IsRunning = false;
        stopping = false;
    }


    private void deviceEvent(object? sender, UniversalDeviceRecord e) {
        if (e.DeviceEvent == DevicePresence.New || e.DeviceEvent == DevicePresence.Updated) {
            DeviceModel newDevice = new(e);
            // Matching uses DeviceModel's equality, so a repeat report finds the existing entry.
            int index = devices.IndexOf(newDevice);

            if (index < 0) {     // new device
                // the HID scanner returns all kinds of system devices, assuming they are new
                if (e.PortType == IType.HID) {
                    // HID entries are kept only when their description contains "G818"; any other
                    // HID device is dropped.
                    if (e.Description.Contains("G818")) {
                        devices.Add(newDevice);
                    }
                } else {
                    newDevice.IsBLE = newDevice.Record is NativeBLE.DeviceRecord;
                    devices.Add(newDevice);
                }
            } else if (e is NativeBLE.DeviceRecord newRecord) {
                // repeat discovery with updates. update the onscreen display since we've gone past the timeout
                BLEPacket pkt = new();
                // When the manufacturer data parses, the record's IsSelected takes the packet's
                // Beacon flag.
                if (pkt.FillBLEPacket(newRecord.ManufacturerData.ToArray())) {
                    e.IsSelected = pkt.Beacon;
                }

                if (devices[index].Record is NativeBLE.DeviceRecord existingRecord) {
                    // The existing entry's record is updated in place, and the packet is assigned
                    // even when parsing failed.
                    existingRecord.Update(newRecord);
                    devices[index].Update = pkt;
                }
            }
        } else {
            // Any other presence value removes the entry, matched by equality against a freshly
            // built model.
            DeviceModel model = new(e);

            // The list source is detached during the Remove and reattached afterwards.
            devicesView.ItemsSource = null;
            devices.Remove(model);
            devicesView.ItemsSource = devices;
        }
    }


    private async void deviceTapped(object sender, TappedEventArgs e)
    {
        if (sender is Border b) {
            if (b.BindingContext is DeviceModel model) {
                await MainThread.InvokeOnMainThreadAsync(() => {
                    // The previously tapped item is collapsed before the new one is extended.
                    if (pastModel != null) {
                        pastModel.IsExtended = false;
                    }

                    model.IsExtended = true;
                    pastModel = model;
                });
            }
        }
    }

    private void openDeviceButtonClick(object sender, EventArgs e)
    {
        if (sender is Button b) {
            if (b.BindingContext is DeviceModel model) {
                onDeviceSelectedToConnect(model.Record);
            }
        }
    }

    private void updateDeviceButtonClick(object sender, EventArgs e)
    {
        if (sender is Button b) {
            if (b.BindingContext is DeviceModel model) {
                onDeviceSelectedToUpdate(model.Record);
            }
        }
    }
}
