/*
 * Connects to a chosen device and reports each step in a scrolling log inside a popup. Open queues
 * the connection work on the main thread and then shows the popup, awaiting its close result. The
 * queued work opens the record's port in line mode, asks for the version, derives a product code
 * (with "W" appended on wide screens), opens a G800Gauge on that port and wraps it in a normal or
 * wide view stored in Gauge. Log events from the port and the gauge go through writeLog into the
 * log label. On failure the indicator hides and Dismiss appears, which closes the popup with a
 * failed result.
 */
using CommunityToolkit.Maui.Views;
using ISerialMP;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui;
using G808BT3Sys;

namespace TransportApp.Popup;

public partial class OctaneConnectionPopup : CommunityToolkit.Maui.Views.Popup
{

	UniversalDeviceRecord record;

	/// <summary>
	/// Set only when a view is created, and null on every failure path.
	/// </summary>
	public IGauge? Gauge { get; protected set; }

	/// <summary>
	/// createUI replaces "None" with a short family name.
	/// </summary>
	public string ProductString { get; protected set; } = "None";

	TaskCompletionSource<OperationResult> done = new TaskCompletionSource<OperationResult>();

	public OctaneConnectionPopup(UniversalDeviceRecord record_)
	{
		InitializeComponent();
		record = record_;

		closeButton.Clicked += CloseButton_Clicked;

		if (AppX.WideScreen)
		{
			WidthRequest = 350; 
		}
	}

	/// <summary>
	/// Only the presence of a key decides support.
	/// </summary>
	private static readonly Dictionary<string,string> productStrings = new Dictionary<string,string>()
	{
		{ "G812" , "G812 Octane" },
		{ "G812W", "G812 Octane" },
		{ "G808" , "G808BT3 TBA" },
		{ "G808W", "G808BT3 TBA" },
		{ "G806" , "G806 Vision" },
		{ "G806W", "G806 Vision" },
	};

	/// <summary>
	/// The handler detaches itself first, so a repeat tap cannot close the popup a second time.
	/// </summary>
	private async void CloseButton_Clicked(object? sender, EventArgs e)
	{
		closeButton.Clicked -= CloseButton_Clicked;
		await AppX.Page.ClosePopupAsync(new OperationResult(false, "Failed"));
	}


	/// <summary>
	/// An unmatched code returns a plain object, which the as IGauge cast in Open turns into null,
	/// leading to "Error instantiating UI object".
	/// </summary>
	protected object createUI(string product_, G800Gauge gauge)
	{
        object res = new object();

        switch (product_)
		{
			case "G812":
				ProductString = "Octane";
				res = new G808Ui(gauge);
				break;
			case "G808":
                ProductString = "Flair";
                res = new G808Ui(gauge);
                break;
			case "G806":
                ProductString = "Vision";
                res = new G808Ui(gauge);
                break;
			case "G812W":
                ProductString = "Octane";
                res = new G808UiWide(gauge);
                break; 
			case "G808W":
                ProductString = "Flair";
                res = new G808UiWide(gauge);
                break;
			case "G806W":
                ProductString = "Vision";
                res = new G808UiWide(gauge);
                break;
        }
        return res;
    }

    public async Task<OperationResult> Open()
	{
        Page owner = AppX.Page;
        var options = new PopupOptions
		{
			CanBeDismissedByTappingOutsideOfPopup = false,
			Shape = null
		};

		// This is queued before ShowPopupAsync below, and the 50 ms delay runs before any popup
		// control is touched.
		ISerial? port = null;
		_ = MainThread.InvokeOnMainThreadAsync(async () =>
		{
			await Task.Delay(50);
            string product = null;
            string versionString = "";

			port = record.MakePort;
			port.LogEvent += Port_LogEvent;
            // Replies are read as whole lines ending in a carriage return.
            port.LineTerminator = '\r';
			port.Mode = RxMode.Synchronous;
            var ans = await port.Open();
			caption.Text = port.ToString();
			if (ans.Result)
			{
				writeLogLine("Looking for supported device...");
				ans = await port.ReadLine("AT+VERSTR?\r", 500u);
				if (ans.Result)
				{
					// For example, a reply "X,G812_1.2" gives versionString "G812_1.2" and product
					// "G812", which becomes "G812W" on a wide screen.
					string[] parsed = ans.String.Split(',');
					if (parsed.Length > 1)
					{
						versionString = parsed[1];
						parsed = parsed[1].Split('_');
						product = parsed[0];
                        product = product + (AppX.WideScreen ? "W" : "");
                        if (productStrings.TryGetValue(product, out _))
						{
							if (product != null)
							{
								writeLogLine(product + " Found");
							}
							else
							{
								writeLogLine("Bad response");
							}
						}
						else
						{
							writeLogLine(product + " Not Supported");
						}
					}
					else
					{
						writeLogLine("Bad response");
					}
				}
				else
				{
					writeLogLine("No response");
				}
				await Task.Delay(500);
				port.LogEvent -= Port_LogEvent;
				var success = false;
				// This branch runs whenever the version read succeeded, even for an unsupported
				// code, and Gauges.Known then decides.
				if (ans.Result)
				{
					if (product == null)
					{
						product = "sepa";
					}

					if (Gauges.Known.ContainsKey(product))
					{
						if (Gauges.Known[product] != null)
						{
							// The gauge reuses the already open port and receives the full version
							// text.
							var gauge = new G800Gauge(port, versionString);
							gauge.LogMessage += Port_LogEvent;
							success = await gauge.Open();
							// The gauge posts its log lines to this thread: yielding lets them reach the log before the handler goes.
							await Task.Yield();
							gauge.LogMessage -= Port_LogEvent;
							var ui = success ? createUI(product, gauge) as IGauge : null;
                            if (ui != null)
							{
								Gauge = ui;
							}
							else if (success)
							{
								writeLogLine("Error instantiating UI object");
								Gauge = null;
							}
						}
						else
						{
							writeLogLine("Error getting UI type");
							Gauge = null;
						}
					}
					else
					{
						writeLogLine("UI Key not present in dictionary");
						Gauge = null;
					}
					
				}
				// success comes only from gauge.Open; otherwise the popup stays open with Dismiss
				// shown and the port is closed.
				if (success)
				{
					await owner.ClosePopupAsync(new OperationResult(true, "Success"));
				}
				else
				{
					indicator.IsVisible = false;
					closeButton.IsVisible = true;
					port.Close();
				}
			}
			else
			{
				indicator.IsVisible = false;
				closeButton.IsVisible = true;
				port.Close();
			}
		}).ContinueWith(t => MainThread.BeginInvokeOnMainThread(() =>
		{
			// A throw on the way ends like any other failure: its message in the log, Dismiss shown.
			writeLogLine(t.Exception!.InnerException!.Message);
			indicator.IsVisible = false;
			closeButton.IsVisible = true;
			port?.Close();
		}), TaskContinuationOptions.OnlyOnFaulted);

		// This waits until one of the ClosePopupAsync calls, and a null Result is reported as a
		// failure.
		var result = await owner.ShowPopupAsync<OperationResult>(this, options);

		return result.Result ?? new OperationResult(false, "Unkown Error");
	}

	void Port_LogEvent(object? sender, string text)
	{
        writeLog(text);
    }

	protected void writeLogLine(string text)
	{
		// CR and LF are trimmed from both ends and one newline is appended, so each entry takes
		// exactly one line.
		writeLog(text.Trim("\r\n".ToArray())  + Environment.NewLine);
	}

	protected void writeLog(string text)
	{
		// Running on the main thread lets events raised on other threads still update the label.
		MainThread.InvokeOnMainThreadAsync(() =>
		{
			log.Text += text;
		});
	}
}
