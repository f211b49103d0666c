/*
 * Reads event log entries from a G800 gauge into a bindable collection, lists them with single
 * selection, and can save them as CSV or clear the device log. Reading asks the gauge for a start
 * address and the number of logs available, then walks addresses downward in batches and hands
 * each batch to the UI thread. The gridEvents collection is shared: read refills it, erase empties
 * it once the device answers, and save writes whatever it holds.
 */
using System.Collections.ObjectModel;
using ISerialMP;
using G808BT3Sys;
using G800Cal;
using CommunityToolkit.Maui.Storage;
using System.Text;

namespace TransportApp;

/// <summary>
/// UI for reading the complete log the G800 device
/// </summary>
public partial class G800LogUi : ContentView
{
    int availableLogs;
    /// <summary>
    /// Setter only: it stores the count and shows it in the label, so 120 displays "from 120
    /// available".
    /// </summary>
    public int AvailableLogs
    {
        set
        {
            availableLogs = value;
            availableLabel.Text = $"from {availableLogs} available";
        }
    }

    G800Gauge gauge;
    static readonly string android_file_type = "text/plain";
    static readonly string ios_file_type = "com.pelralio.csv";
    static readonly string winui_file_type = ".csv";
    static readonly long log_entry_size = 16;
    static long number_of_log_sectors = 80;
    /// <summary>
    /// With 16-byte entries and a 256-byte buffer, each request carries at most 256 / 16 = 16
    /// addresses.
    /// </summary>
    static long log_entries_per_buffer = 256 / log_entry_size;
    static long log_e_first_sector = 4096 * 48;
    static long log_e_last_sector = log_e_first_sector + 4096 * number_of_log_sectors;
    static long log_e_beyond_sector = log_e_last_sector + 4096;
    ObservableCollection<BasicLogEntry> gridEvents = new ObservableCollection<BasicLogEntry>();
    BasicLogEntry? selectedEventPast;

    /// <summary>
    /// Basic constructor
    /// </summary>
    public G800LogUi(G800Gauge gauge_)
    {
        InitializeComponent();

        gauge = gauge_;

        titleLabel.IsVisible = AppX.WideScreen;

        readButton.Clicked += ReadButton_Clicked;
        eraseButton.Clicked += EraseButton_Clicked;
        saveButton.Clicked += SaveButton_Clicked;
    }

    static readonly FilePickerFileType customFileType =
         new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
         {
            { DevicePlatform.WinUI, new[] { winui_file_type }},
            { DevicePlatform.Android, new[] { android_file_type }},
            { DevicePlatform.iOS, new[] { ios_file_type }}
         });

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        // An empty grid shows "Nothing to save" and asks for no permission.
        if (gridEvents.Count > 0)
        {
            var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            // The user is prompted only when the current status is not already granted.
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.StorageWrite>();

            if (status == PermissionStatus.Granted)
            {
                // iOS must be version 14 or later; any other platform gets "Platform not
                // supported".
                if (OperatingSystem.IsWindows()
                    || OperatingSystem.IsAndroid()
                    || OperatingSystem.IsIOSVersionAtLeast(14))
                {
                    // The CSV is the header line followed by one line per entry in grid order,
                    // encoded as ASCII.
                    StringBuilder builder = new StringBuilder();
                    builder.AppendLine(BasicLogEntry.Header);
                    for (int i = 0; i < gridEvents.Count; i++)
                    {
                        builder.AppendLine(gridEvents[i].GetCSV());
                    }

                    using MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(builder.ToString()));
                    try
                    {
                        // The flag is set while the save dialog is open, and the finally block
                        // clears it even if saving throws.
                        AppX.DialogOpen = true;
                        String fileName = $"Log_{gauge.SerialNumber}.csv";
                        await FileSaver.Default.SaveAsync(fileName, stream);
                    }
                    catch (Exception ex)
                    {
                        await AppX.Page.DisplayAlert("Exception", ex.Message, "OK");
                    }
                    finally
                    {
                        AppX.DialogOpen = false;
                    }
                }
                else
                {
                    await AppX.Page.DisplayAlert("Error", "Platform not supported", "OK");
                }
            }
            else
            {
                await AppX.Page.DisplayAlert("Error", "No permission to save files", "OK");
            }
        }
        else
        {
            await AppX.Page.DisplayAlert("", "Nothing to save", "OK");
        }
    }

    private async void EraseButton_Clicked(object? sender, EventArgs e)
    {
        bool accepted = await AppX.Page.DisplayAlert("Device Log Erase", "This will erase the log event cache in the device, do you want to procceed?", "Accept", "Cancel");
        if (accepted)
        {
            // Sends the clear command with a 500 timeout. The grid is cleared only when the device
            // replies, and the reply text is shown.
            OperationResult result = await gauge.ReadLine("AT+LOGCLR\r", 500);
            if (result.Result)
            {
                await AppX.Page.DisplayAlert("Device Response", result.String, "OK");
                gridEvents.Clear();
            }
            else
            {
                await AppX.Page.DisplayAlert("", "No response from device", "OK");
            }
        }
    }

    private async void ReadButton_Clicked(object? sender, EventArgs e)
    {
        pBar.Progress = 0;
        eventsView.ItemsSource = gridEvents;
        // This is set through the type, so it applies to every entry shown.
        BasicLogEntry.isFahrenheit = gauge.Settings.Fahrenheit;
        gridEvents.Clear();
        readButton.IsEnabled = false;

        try
        {
            int logsToGet = getNumberOfRequestedLogs();  // Fetch this many logs in total

            (uint startAddress, int logsAvailable) = await gauge.GetNumberOfLogsAvailable();

            // A negative count from the gauge skips reading entirely.
            if(logsAvailable > -1)
            {
                // Clamps the request to what is available. An unparsable request stays -1, and
                // since -1 / 16 is 0 and -1 % 16 is -1, no packets are read.
                logsToGet = logsToGet <= logsAvailable ? logsToGet : logsAvailable;
                // Ceiling division: 40 logs gives 2 full packets plus 1 for the remaining 8, so 3.
                int nPackets = (int)(logsToGet / log_entries_per_buffer);
                nPackets += (logsToGet % log_entries_per_buffer) > 0 ? 1 : 0;

                double total = nPackets;
                double progress = 0;

                while(nPackets-- > 0)
                {
                    // Each packet collects up to 16 addresses. For 40 logs this gives 16, 16, then
                    // 8.
                    int maxCount = (int)log_entries_per_buffer;
                    List<uint> addresses = new List<uint>();

                    while(maxCount-- > 0)
                    {
                        addresses.Add(startAddress);
                        // Addresses step back 16 bytes per entry from the start address.
                        startAddress -= (uint)log_entry_size;
                        // Stops at the requested total, so the last packet may be partial.
                        if(--logsToGet == 0)
                        {
                            break;
                        }
                    }

                    List<BasicLogEntry> logs = await gauge.RetrieveEvents(addresses);
                    if(logs.Count > 0)
                    {
                        // The UI update is not awaited, so the next retrieval starts while the
                        // grid fills. Progress advances only for batches that returned entries, so
                        // an empty batch leaves the bar short of full.
                        _ = MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            progress += 1;
                            pBar.Progress = progress / total;
                            for(int i = 0; i < logs.Count; i++)
                            {
                                gridEvents.Add(logs[i]);
                            }
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the read. Entries already added stay in the grid.
            await AppX.Page.DisplayAlert("Exception", ex.Message, "OK");
        }

        // Reached after both success and exception, so the button is always re-enabled.
        readButton.IsEnabled = true;
    }

    /// <summary>
    /// Helper function
    /// </summary>
    protected int getNumberOfRequestedLogs()
    {
        int requestedLogs;

        // Returns -1 for empty or non-numeric text.
        if(int.TryParse(logRequestCount.Text, out requestedLogs))
        {
            return requestedLogs;
        }

        return -1;
    }

    /// <summary>
    /// Event call back function when the event is selected
    /// </summary>
    void eventSelected(object? sender, TappedEventArgs e)
    {
        // Only taps on a Border bound to a BasicLogEntry change the selection.
        BasicLogEntry? log = (sender as Border)?.BindingContext as BasicLogEntry;

        if(log != null)
        {
            // Clears the previous entry so that only one stays selected.
            if(selectedEventPast != null)
            {
                selectedEventPast.IsSelected = false;
            }

            selectedEventPast = log;
            log.IsSelected = true;
        }
    }
}
