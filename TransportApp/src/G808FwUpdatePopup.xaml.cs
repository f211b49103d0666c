/*
 * A popup for loading a firmware file and writing it to one device. Open takes the serial port
 * from the device record, sets the device type from the first word of the record's description,
 * and waits on the popup until it closes, then closes the port if it is open. FileName_Clicked
 * uses that device type to pick a file filter, checks the file extension and parses the file into
 * fw. UpdateButton_Clicked then flashes fw over the port, with progress reported back through an
 * event. So Open must run first, and a file must load before an update can start.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using ISerialMP;
using Microsoft.Maui.Graphics.Text;
using G808BT3Sys;
using Microsoft.Maui.Storage;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace TransportApp;

public partial class G808FwUpdatePopup : ContentView
{
    ISerialMP.UniversalDeviceRecord record;

    Page? owner;
    /// <summary>
    /// Stays null until a file passes the extension check, so FlashFirmware does nothing before
    /// that.
    /// </summary>
    G808BT3Sys.G800Firmware? fw=null;
    /// <summary>
    /// Set only in Open, and closed there once the popup has been dismissed.
    /// </summary>
    ISerialMP.ISerial? port;

    enum DType { Unknown, G808, G812, G806, G80x };

    DType dtype = DType.Unknown;

    /// <summary>
    /// Android gets this generic type for every device, so its picker cannot filter by device and
    /// the extension check in FileName_Clicked is what rejects a wrong file.
    /// </summary>
    static readonly string android_file_type = "application/octet-stream";
    static readonly string ios_808 = "com.pelralio.g808";
    static readonly string winui_808 = ".g808";
    static readonly string ios_806 = "com.pelralio.g806";
    static readonly string winui_806 = ".g806";
    static readonly string ios_812 = "com.pelralio.g812";
    static readonly string winui_812 = ".g812";


    static readonly FilePickerFileType customFileType_808 = new(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { winui_808 } }, // file extension
                    { DevicePlatform.Android, new[] { android_file_type } },
                    { DevicePlatform.iOS, new[] { ios_808 } },
                });
    static readonly FilePickerFileType customFileType_812 = new(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { winui_812 } }, // file extension
                    { DevicePlatform.Android, new[] { android_file_type } },
                    { DevicePlatform.iOS, new[] { ios_812 } },
                });
    static readonly FilePickerFileType customFileType_806 = new(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { winui_806 } }, // file extension
                    { DevicePlatform.Android, new[] { android_file_type } },
                    { DevicePlatform.iOS, new[] { ios_806 } },
                });
    /// <summary>
    /// Accepts files for either of two device types, matching the G80x branch of the extension
    /// check.
    /// </summary>
    static readonly FilePickerFileType customFileType_80x = new(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] {  winui_806, winui_808 } }, // file extension
                    { DevicePlatform.Android, new[] { android_file_type } },
                    { DevicePlatform.iOS, new[] { ios_806, ios_808 } },
                });

    public G808FwUpdatePopup(ISerialMP.UniversalDeviceRecord r)
    {
        InitializeComponent();
        record = r;
        owner = AppX.Page;
        fileName.Clicked += FileName_Clicked;
        updateButton.Clicked += UpdateButton_Clicked;
        cancelButton.Clicked += CancelButton_Clicked;

        // On a narrow screen the popup is sized from the owner page: a height of 800 gives 560,
        // and on Android or iOS a width of 400 gives 320.
        if (AppX.WideScreen)
        {
            mainBorder.WidthRequest = 350;
        }
        else
        {
            mainBorder.WidthRequest = 280;
            mainBorder.HeightRequest = owner.Height * 0.7f;
            if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            {
                mainBorder.WidthRequest = owner.Width * 0.8f;
            }
        }
    }

    async void CancelButton_Clicked(object? sender, EventArgs e)
    {
        await owner!.ClosePopupAsync(this);
    }

    async void UpdateButton_Clicked(object? sender, EventArgs e)
    {
        // Resets the bar so a second flash starts from zero.
        progress.Progress = 0;
        await FlashFirmware();
    }

    async void FileName_Clicked(object? sender, EventArgs e)
    {
        // Keeps this filter when dtype is Unknown, because no case matches it.
        FilePickerFileType ft = customFileType_812;
        switch(dtype)
        {
            case DType.G806:
                ft = customFileType_806;
                break;
            case DType.G808:
                ft = customFileType_808;
                break;
            case DType.G812:
                ft = customFileType_812;
                break;
            case DType.G80x:
                ft = customFileType_80x;
                break;
        }


        try
        {
            var fpresult = await FilePicker.PickAsync(new PickOptions
            {
                FileTypes = ft,
                PickerTitle = "Select Firmware File"
            });

            if (fpresult is not null)
            {
                using var stream = await fpresult.OpenReadAsync();

                // The text after the last dot is upper-cased and compared with the enum name, so
                // "app.v2.g808" gives "G808", which matches DType.G808.
                var parts = fpresult.FileName.Split('.');
                var ext = parts.Last().ToUpper();
                if (ext.Equals(dtype.ToString())||(dtype==DType.G80x && (ext.Equals("G806") || ext.Equals("G808"))))
                {

                    // Any parse exception from Make goes to the catch below, so fw and the update
                    // button stay as they were.
                    fw = await G800Firmware.Make(stream);
                    updateButton.IsEnabled = true;
                    fileName.Text = fpresult.FileName + " Loaded";
                    writeLog(fpresult.FileName + " Loaded" + Environment.NewLine);
                    writeLog(fw.Size + " bytes" + Environment.NewLine);
                }
                else
                {
                    writeLog("Selected firmware is not meant for this device " +
                        "expected " +
                        dtype.ToString() +
                        " got: " + ext);
                }
                    return;
                }

                return;

        }
        catch (Exception ex)
        {
            writeLog(ex.Message + Environment.NewLine);
        }
    }

    protected async Task FlashFirmware()
    {
        // Quietly returns if no file is loaded or Open has not set a port.
        if(fw is not null)
        {
            if(port is not null)
            {
                logLabel.Text = "";
                // The controls stay disabled during the flash, so the popup cannot be closed and
                // fw cannot be replaced while the port is being written.
                updateButton.IsEnabled = false;
                cancelButton.IsEnabled = false;
                fileName.IsEnabled = false;
                // Unsubscribed after the flash so that a repeat flash of the same fw does not
                // report each message twice.
                fw.UpdateEvent += Fw_UpdateEvent;
                await fw.Flash(port);
                fw.UpdateEvent -= Fw_UpdateEvent;
                updateButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                fileName.IsEnabled = true;
            }
        }
    }

    protected void writeLog(string text)
    {
        // Marshals to the UI thread because firmware events may come from another thread, and
        // scrolls so the newest text is visible.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            logLabel.Text += text;
            await logScroll.ScrollToAsync(logLabel, ScrollToPosition.End, true);
        });
    }

    /// <summary>
    /// Each progress message sets the bar to the value sent and appends its text to the log.
    /// </summary>
    private void Fw_UpdateEvent(object? sender, G800Firmware.UpdateMessage e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            progress.Progress = e.Progress;
            writeLog(e.Message);
        });

    }

    public async Task Open()
    {
        port = record.MakePort;
        // Only the first space-separated word is checked, and the B-prefixed names map onto the
        // same types as their G-prefixed names.
        var pdetails = record.Description.Split(' ');
        
        if(pdetails[0].Contains("G808"))
        {
            dtype = DType.G808;
        }
        else if(pdetails[0].Contains("G806"))
        {
            dtype = DType.G806;
        }
        else if(pdetails[0].Contains("G812"))
        {
            dtype = DType.G812;
        }
        else if(pdetails[0].Contains("B806"))
        {
            dtype = DType.G806;
        }
        else if(pdetails[0].Contains("B808"))
        {
            dtype = DType.G808;
        }

        PopupOptions options = new PopupOptions
        {
            Shape = null,
            CanBeDismissedByTappingOutsideOfPopup = false,
            Shadow = null
        };
        deviceInfo.Text = record.Description + " : " + port.Type.ToString();
        // Returns only when the popup closes, so the port is closed after any flash has finished.
        await owner!.ShowPopupAsync(this, options);
        if (port.IsOpen)
        {
            port.Close();
        }


    }
}
