/*
 * Shows a popup that logs progress while connecting to a device built from a record, then reports
 * whether the connection worked. Open starts the connection on a background task and then shows
 * the popup; its await returns once the popup is closed, yielding the shared result flag. Device
 * log lines are appended to the log view on the main thread. On success the connected model is
 * stored in Device and the popup closes itself. On failure the close button becomes a Dismiss
 * button.
 */
using System;
using System.Threading.Tasks;


using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;

using G818Sys;

namespace TransportApp;

public partial class TPlexConnectionPopup : CommunityToolkit.Maui.Views.Popup
{
    /// <summary>
    /// Written by the background connection task and read by Open after the popup closes; it stays
    /// false unless ConnectAsync succeeds.
    /// </summary>
    protected bool result = false;
    Page owner;
    /// <summary>
    /// Stays null unless a connection succeeds.
    /// </summary>
    public EmbeddedModel Device { get; set; }

    public TPlexConnectionPopup(Page page)
    {
        InitializeComponent();
        owner = page;
        Device = null;
        closeButton.Clicked += CloseButton_Clicked;

        Loaded += ConnectionPopup_Loaded;
    }

    private void ConnectionPopup_Loaded(object sender, EventArgs e)
    {
        if (AppX.WideScreen)
        {
            WidthRequest = 350;
        }
    }

    private void CloseButton_Clicked(object sender, EventArgs e)
    {
        owner.ClosePopupAsync(this);
    }

    public async Task<bool> Open(ISerialMP.UniversalDeviceRecord r)
    {
        PopupOptions options = new PopupOptions
        {
            CanBeDismissedByTappingOutsideOfPopup = false,
            Shape = null,
            Shadow = null,
        };

        // The connection has to be started before the await, because that await only finishes once
        // the popup has been closed.
        connect(r);
        await owner.ShowPopupAsync(this, options);
        return result;
    }

    protected void connect(ISerialMP.UniversalDeviceRecord r)
    {
        var device = new EmbeddedModel(r.NativeRecord);

        // Runs on the background task, so its UI changes are marshalled to the main thread.
        Action connectionDone = () =>
        {
            MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Unsubscribing here means no device log lines are appended after the outcome
                // message.
                device.LogMessageEvent -= Device_LogMessageEvent;
                if (result)
                {
                    Device = device;
                    writeLog("Connected to device");
                    owner.ClosePopupAsync(this);
                }
                else
                {
                    writeLog("Failed to connect");
                    closeButton.IsVisible = true;
                    closeButton.Text = "Dismiss";
                }
            });
        };

        device.LogMessageEvent += Device_LogMessageEvent;

        Task.Run(async () =>
        {
            await Task.Delay(150);
            result = await device.ConnectAsync();
            connectionDone.Invoke();
        });
    }

    private void Device_LogMessageEvent(object? sender, string text)
    {
        writeLog(text);
    }

    protected void writeLog(string text)
    {
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Text is appended exactly as received, with no separator added.
            log.Text += text;
        });
    }

    private void Device_ConnectionChanged(object? sender, ISerialMP.OperationResult e)
    {
        EmbeddedModel model = sender as EmbeddedModel;
        if (model != null)
        {
            model.ConnectionChanged -= Device_ConnectionChanged;
            model.LogMessageEvent -= Device_LogMessageEvent;
            // Handles the outcome the same way as connectionDone, except that a failure logs the
            // error text carried by the event.
            result = e.Result;
            if (e.Result)
            {
                Device = model;
                writeLog("Connected to device");
                owner.ClosePopupAsync(this);
            }
            else
            {
                writeLog(e.String);
                closeButton.IsVisible = true;
            }
        }
    }
}
