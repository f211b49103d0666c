using ISerialMP;
using ISerialMP.Interop;
using System.Collections.ObjectModel;

using static ISerialMP.IType;
using G808BT3Sys;


namespace TransportApp;

/// <summary>
/// An observable device list with add/remove functionality, bindable back to a scrollable listview.
/// </summary>
public partial class OctaneScanner : ContentView, IScanner
{
    /// <summary>
    /// These two device provider objects below are used to emulate a Serial Port connection.
    /// They monitor backside events, pack up the port info as well as presence info
    /// and send it via the NewDeviceDiscovered event.
    /// </summary>
    #region members
    protected NativeBLE ? ble;
    protected NativeHID? hid;
    private volatile bool stopping;
    private G808BT3Sys.UIRecord ? pastRecord;  
    #endregion

    /// <summary>
    /// Emits a UniversalDeviceRecord when the user taps/clicks
    /// connect on a device.
    /// </summary>
    public event EventHandler<UniversalDeviceRecord> DeviceSelectedToConnect;
    protected void OnDeviceSelectedToConnect(UniversalDeviceRecord record) =>
        MainThread.InvokeOnMainThreadAsync(()=>
            DeviceSelectedToConnect?.Invoke(this, record));


    public event EventHandler<UniversalDeviceRecord> DeviceSelectedToUpdate;
    protected void OnDeviceSelectedToUpdate(UniversalDeviceRecord record) =>
        DeviceSelectedToUpdate?.Invoke(this, record);
    /// <summary>
    /// Enters a BLE or HID UniversalDeviceRecord into a collection
    /// that is the source of the Scanner view.
    /// </summary>
    protected ObservableCollection <G808BT3Sys.UIRecord> devices =[];
    public OctaneScanner()
    {
        InitializeComponent();
        ble = AppX.ISerial.BLE;
        hid = AppX.ISerial.HID;
        ble.ScanFilters.Clear();
        ble.ScanFilters.Add("G808");
        ble.ScanFilters.Add("G806");
        ble.ScanFilters.Add("G812");
        ble.ScanFilters.Add("B808");
        ble.ScanFilters.Add("B806");
        hid.ScanFilters.Add(VidPidPair.STM_HID_CubeMX);
        ble.AdvertisementTimeout = 10000;
        devicesView.ItemsSource = devices;
        if (AppX.WideScreen)
            WidthRequest = AppX.Page.Width * 0.33;

    }  
    /// <summary>
    /// Initiate a scan for Peripheral Devices. Discovered devices
    /// are added to the list through the device events.
    /// </summary>
    public void Scan()
    {
        ble.NewDeviceDiscovered += deviceEvent;
        hid.NewDeviceDiscovered += deviceEvent;
        ble.BLEScanEnded += bleScannerEnded;
        
        if (ble?.ScannerRunning == false)
        {
            devices = [];
            devicesView.ItemsSource = devices;
            if (ble?.StartScanner() == true)
            {
                hid.StartScanner();
                IsVisible = true;
                cylonEye.IsRunning = true;
            }
        }
    }
    /// <summary>
    ///  Handles device add/remove multicasts coming from Scanner
    /// </summary>
    private void deviceEvent(object? sender, UniversalDeviceRecord e)
    {
        var d = new G808BT3Sys.UIRecord(e);
        if (e.DeviceEvent == DevicePresence.New || 
            e.DeviceEvent == DevicePresence.Updated)
        {
            var idx = devices.IndexOf(d);
            if (idx < 0)
            {
                if(d.PortType != HID)
                    devices.Add(d);                
                else
                    if(d.Description.Contains("G812"))
                        devices.Add(d);
            }
            else{
                devices[idx].Update(d);
               
            }
        }
        else
            devices.Remove(d);
    }
    private void bleScannerEnded (object? sender, EventArgs e)
    {        
        cylonEye.IsRunning = false;
        stopping = false;
        if(ble != null)
        {
            ble.NewDeviceDiscovered -= deviceEvent;
            ble.BLEScanEnded -= bleScannerEnded;
        }            
        if(hid != null)
            hid.NewDeviceDiscovered -= deviceEvent;
    }
    /// <summary>
    /// Stop subsystem scanning activity and clear the device list
    /// </summary>
    public async Task  Stop()
    {
        if (ble?.ScannerRunning == true)
        {
            IsVisible = false;
            devicesView.IsEnabled = false;
            stopping = true;
            ble?.StopScanner();
            hid?.StopScanner();
            await Task.Run(() =>
            {
                while (stopping) Thread.Sleep(1);                
            });
            devicesView.ItemsSource = null;
            devices.Clear();
            cylonEye.IsRunning = false;
            devicesView.IsEnabled = true;
        }
    }
    private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is VisualElement se)
        {
            if (se.BindingContext is G808BT3Sys.UIRecord d)
            {
                if (pastRecord != d)
                {
                    if (pastRecord != null)
                        pastRecord.IsSelected = false;
                    d.IsSelected = true;
                    pastRecord = d;
                }
            }
        }
    }
    private void deviceUpdateButtonClicked(object sender,EventArgs e)
    {
        if (sender is Button se)
        {
            if (se.BindingContext is G808BT3Sys.UIRecord d)
                OnDeviceSelectedToUpdate(d.DeviceRecord);                
        }
    }
    private void deviceConnectButtonClicked(object sender, EventArgs e)
    {
        if (sender is Button se)
        {
            if (se.BindingContext is G808BT3Sys.UIRecord d)
                OnDeviceSelectedToConnect(d.DeviceRecord);
        }
    }
}
