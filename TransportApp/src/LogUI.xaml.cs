/*
 * Reads stored event records from the device and lists them, and can erase the device's log. A
 * read asks the device for a start address and a record count, caps the user's request at that
 * count, then walks downward from the start address one record at a time (from the bottom of the
 * log area on to the top of its last sector). It sends up to four addresses per request and
 * appends each batch's results on the main thread while advancing the progress bar. Only after
 * the whole background loop ends are the records wrapped as LogEntry items and shown.
 */
using G818Sys;
using ISerialMP;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System.Collections.ObjectModel;

namespace TransportApp;

public partial class LogUI : ContentView
{
    protected EmbeddedModel dev;

    public static readonly long log_flash_sector_size     = 4096;
    public static readonly long log_start                 = EmbeddedModel.log_start;
    public static readonly long log_last_sector           = log_start + 1024 * log_flash_sector_size;
    public static readonly long log_end                   = log_last_sector + log_flash_sector_size;
    /// <summary>
    /// Consecutive records are 64 bytes apart, so each address is 64 below the one before it.
    /// </summary>
    public static readonly long log_entry_size            = 64;
    /// <summary>
    /// Each device request carries at most this many addresses.
    /// </summary>
    public static readonly long log_entries_per_buffer    = 4;

    /// <summary>
    /// Remembers the expanded entry so the next tap can collapse it, keeping at most one expanded.
    /// </summary>
    private LogEntry selectedEventPast = null;

    public RTUpdatePacket Update
    {
        set
        {
            // A negative count clears the label instead of showing a count.
            if (value.AvailableLogs>-1)
                availableLabel.Text = String.Format("logs from {0} available",value.AvailableLogs);
            else
                availableLabel.Text = "";
        }
    }
    public LogUI(EmbeddedModel dev_)
	{
		InitializeComponent();
        dev = dev_;
        // The list height is only pinned to its grid on WinUI.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            this.Loaded += LogUI_Loaded;       
            collectionGrid.SizeChanged += CollectionGrid_SizeChanged;
        }
        readButton.Clicked += ReadButton_Clicked;
        clearLogButton.Clicked += ClearLogButton_Clicked;
    }
    private void CollectionGrid_SizeChanged(object sender, EventArgs e) 
    {
        table.HeightRequest = collectionGrid.Height - 20;
    }
    protected int parseRequestedLogs()
    {
        // Empty or non-numeric text gives -1, which yields zero batches below, so nothing is read.
        if (int.TryParse(logsToGet.Text, out int logs))
            return logs;
        return -1;
    }
    private async void ReadButton_Clicked(object sender, EventArgs e)
    {
        var gridEvents = new ObservableCollection<LogEntry>();
        var logEvents = new List<BasicLogEvent>();
        pbar.Progress = 0;
        // Binding a fresh empty collection clears the previous results before the new read starts.
        table.ItemsSource = gridEvents;
        // Disabled until the read finishes so two reads cannot interleave their batches.
        readButton.IsEnabled = false;

        await Task.Run(
        async () =>         
        {
            // Any exception ends the loop early and is shown; records already collected are still shown.
            try
            {
                int wantedLogs = parseRequestedLogs();
                (uint, int) info = await dev.GetNumberOfLogEventsAvailable();
                // A negative count from the device skips reading entirely.
                if (info.Item2 > -1)
                {
                    // Example: 50 requested and 30 available gives 30 records and 30/4 = 7 full
                    // batches plus 1 partial batch, 8 in total.
                    wantedLogs = wantedLogs <= info.Item2 ? wantedLogs : info.Item2;
                    int nPackets = (int)((wantedLogs) / log_entries_per_buffer);
                    nPackets += wantedLogs % log_entries_per_buffer > 0 ? 1 : 0;
                    double total = nPackets;
                    double progress = 0;
                    long startAddress = info.Item1;
                    // Lowering the counter by one makes the post-decrement test hit zero on the
                    // last wanted address, so with 30 records the eighth batch stops after 2
                    // addresses.
                    wantedLogs--;
                    for (int j = 0; j < nPackets; j++)
                    {
                        int fill = (int)log_entries_per_buffer;
                        List<uint> addresses = new List<uint>();
                        while (fill-- > 0)
                        {
                            addresses.Add((uint)startAddress);
                            startAddress -= (uint)log_entry_size;
                            if (startAddress < log_start)
                                startAddress = log_end - log_entry_size;     // the log wraps to the top of its last sector
                            if (wantedLogs-- == 0)
                                break;
                        }
                        List<BasicLogEvent> logs = await dev.RetrieveEvents(addresses);
                        // The progress counters and logEvents are only touched on the main thread.
                        await MainThread.InvokeOnMainThreadAsync
                        (
                            () => 
                            {
                                progress++;
                                pbar.Progress = progress / total;
                                if (logs.Count > 0)
                                    for (int i = 0; i < logs.Count; i++)
                                        logEvents.Add(logs[i]);
                            }
                        );

                    }
                }
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() => AppX.Page.DisplayAlertAsync("Exception", ex.Message, "OK"));
            }
        });
        // Items are built only here, after every batch has finished.
        foreach (BasicLogEvent ble in logEvents)
        {
            gridEvents.Add(new LogEntry(ble));
        }
        readButton.IsEnabled = true;
    }
    private void LogUI_Loaded(object sender, EventArgs e)
    {
        table.HeightRequest = table.Height;
    }
    private void eventSelected(object sender, TappedEventArgs e)
    {
        if (sender is Border border)
        {
            var item = border.BindingContext as LogEntry;
            if (item != null)
            {
                // Collapses the previously expanded row before expanding the tapped one.
                if (selectedEventPast != null)
                    selectedEventPast.IsSelected = false;
                selectedEventPast = item;
                item.IsSelected = true;
            }
        }
    }
    private async void ClearLogButton_Clicked(object? sender, EventArgs e)
    {
        if (await AppX.Page.DisplayAlertAsync("Device Log Erase", "This will erase the log event cache in the device, do you want to procceed?", "Accept", "Cancel"))
        {
            OperationResult res = await dev.ReadLine("AT+CLEARLOG\r", 500);
            // A failed result is shown as no response; otherwise the device's reply text is shown.
            if (res.Result)
            {
                await AppX.Page.DisplayAlertAsync("Device Response", res.String, "OK");
            } 
            else
            {
                await AppX.Page.DisplayAlertAsync("", "No response from device", "OK");
            }
        }
    }
}
