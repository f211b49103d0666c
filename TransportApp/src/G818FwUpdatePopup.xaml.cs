/*
 * Loads a firmware image from a file the user picks and flashes it onto the selected device.
 * Picking a file builds a GenericFirmware and counts its slices to size the progress bar. The
 * update button opens a port, asks the device to identify itself, sends it into its bootloader
 * and, once the bootloader answers, hands the port to G818TPlexUpdater. Over a UART link the
 * bootloader shows up as a newly discovered HID device, so the record and updatePort fields carry
 * the replacement port back to the caller. Updater messages then drive the progress bar, the log
 * and the final result that Open returns.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using G818Sys;
using ISerialMP;
using ISerialMP.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;

namespace TransportApp;


//===============================================================================================
[XamlCompilation(XamlCompilationOptions.Compile)]

public partial class G818FwUpdatePopup : CommunityToolkit.Maui.Views.Popup
{
	/// <summary>
	/// Page captured from AppX.Page at construction; used to size the popup and to show and close
	/// it.
	/// </summary>
	private Page							owner;

	ISerialMP.UniversalDeviceRecord 		uRecord;
	/// <summary>
	/// Native record of the selected device, used to make the first port; when null, the update
	/// button only logs an error.
	/// </summary>
	ISerialMP.GenericDeviceRecord 			device;
	//-----------------------------------------------------------------------------------------------
	static readonly string android_file_type = "application/octet-stream";
	static readonly string ios_818 		     = "com.pelralio.g818";
    static readonly string winui_818 	     = ".g818";

    /// <summary>
    /// Android gets only the generic binary type, so there the case-insensitive extension check in
    /// FileName_Clicked is what actually rejects files that are not .g818.
    /// </summary>
    static readonly FilePickerFileType customFileType_818 =
    		new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
			{
				{DevicePlatform.WinUI,				new[]{winui_818}	},
				{DevicePlatform.Android,			new[]{android_file_type}},
				{DevicePlatform.iOS,				new[]{ios_818}}
			});

	/// <summary>
	/// Stays null until a .g818 file is loaded; UpdateButton_Clicked refuses to start without it.
	/// </summary>
	GenericFirmware firmware_818;
	
	/// <summary>
	/// Number of slices across all sectors; for example, 3 sectors of 8 slices give 24, so after 6
	/// ticks the bar shows 0.25.
	/// </summary>
	int		totalProgress;
	int		currentProgress;
	/// <summary>
	/// False until an [END] message copies UpdateSuccessful into it; Open returns this value.
	/// </summary>
	bool	result;
	//-----------------------------------------------------------------------------------------------
	volatile bool waitingForBootLoader;
	/// <summary>
	/// Set by the HID discovery callback during a UART jump; when non-null, InvokeBootloader
	/// reopens on this new device.
	/// </summary>
	ISerialMP.GenericDeviceRecord record;
	/// <summary>
	/// The port in use right now; InvokeBootloader may replace it, so the update handler reads it
	/// again afterwards.
	/// </summary>
	ISerialMP.ISerial updatePort;

	public			G818FwUpdatePopup(ISerialMP.UniversalDeviceRecord r)
	{
		InitializeComponent();

		this.uRecord 		 = r;
		this.device			 = uRecord.NativeRecord;

		owner				 = AppX.Page;

		// Sizing waits for Loaded because it depends on the owner page's dimensions.
		this.Loaded			+= FirmwareUpdatePopup_Loaded;

		cancelButton.Clicked+= CancelButton_Clicked;
		fileName.Clicked	+= FileName_Clicked;
		updateButton.Clicked+= UpdateButton_Clicked;
	}
	//-----------------------------------------------------------------------------------------------
	protected void 	enableControlButtons(bool enable)
	{
		updateButton.IsEnabled 	= enable;
		cancelButton.IsEnabled 	= enable;
		fileName.IsEnabled 		= enable;
	}
	//-----------------------------------------------------------------------------------------------
	private async void UpdateButton_Clicked(object sender, EventArgs e)
	{
		if(device != null)
		{
			if(firmware_818 != null)
			{
				// A fresh port is made on each click and also stored in updatePort, so the
				// bootloader code can swap it.
				ISerialMP.ISerial port = updatePort = device.MakePort();

				port.LogEvent		 += Port_LogEvent;

				port.Timeout		  = 500;
				// Synchronous mode with a 500 ms timeout suits the command-and-reply ReadLine
				// calls used during the handshake.
				port.Mode			  = RxMode.Synchronous;

				// Buttons stay disabled until a failure path below or the updater's [END] message
				// turns them back on.
				enableControlButtons(false);

				var portOpen = await port.Open();

				if(portOpen.Result == true)
				{
					bool inBootloader = await InvokeBootloader(port);
					port = updatePort;					// the bootloader's port when it came up as a new device

					if(inBootloader == true)
					{
						G818TPlexUpdater updater = new G818TPlexUpdater(port, firmware_818);

						updater.Message	+= 	Updater_Message;
						// Update is not awaited; progress and completion arrive later through
						// Updater_Message.
						updater.Update();
					}
					else
					{
						enableControlButtons(true);
						port?.Close();
					}
				}
				else
				{
					enableControlButtons(true);
				}
			}
			else
			{
				writeLogLine("No firmware file loaded");
			}
		}
		else
		{
			writeLogLine("Firmware Update: No device selected");
		}
	}
	//-----------------------------------------------------------------------------------------------
	private async void Updater_Message(object? sender, string e)
	{
		if(sender is G818TPlexUpdater updater)
		{
			switch(e)
			{
				case "[TICK]":
					// Pre-increment, then cast to double so the division yields a fraction from 0
					// to 1 instead of integer 0.
					progress.Progress = (double) ++currentProgress / totalProgress;
					break;

				case "[END]":
					result = updater.UpdateSuccessful;
					// The device jumps to the application only after a successful update; buttons
					// come back on either way.
					if(updater.UpdateSuccessful)
						await updater.JumpToApp();

					enableControlButtons(true);
					break;

				default:
					writeLogLine(e);
					break;
			}
		}
	}
	//-----------------------------------------------------------------------------------------------
	private void Port_LogEvent(object? sender, string text)
	{
		writeLog(text);
	}
	//-----------------------------------------------------------------------------------------------
	protected async Task<(bool,string)> tryToJumpToBootloaderOverBLE(ISerialMP.ISerial port)
	{
		string cmd_bootloader = "AT+BOOTL\r";

		// ReadLine sends the command and waits up to 1000 ms for a reply line.
		var answer = await port.ReadLine(cmd_bootloader, 1000);

		
		if(answer.Result == true)
		{
			// Sometimes the jump invocation also returns the correct result
			writeLogLine(answer.String);

			// Gives the device a second to finish the jump before the identity query that follows.
			await Task.Delay(1000);
			return (true, answer.String);
		}
		else
		{
			return (false, "No response");
		}
	}
	//-----------------------------------------------------------------------------------------------
	protected async Task<(bool,string)> tryToJumpToBootloaderOverUSB(ISerialMP.ISerial port)
	{
		// Only try to jump, no need to check the response
		string cmd_bootloader = "AT+BOOTL\r";

		// The reply is ignored because the USB device re-enumerates instead of answering reliably.
		await port.ReadLine(cmd_bootloader, 1000);

		if(port.Type == IType.UART)
		{
			var native = IPlatformApplication.Current.Services.GetService<INative>();

			writeLogLine("Waiting for USB Re-enumeration");

			bool 	bootloader 	= false;
			string 	message		= "No message";

            if(native != null)
            {
				// Cleared so a record left over from an earlier attempt cannot be mistaken for the
				// new bootloader.
				record = null;

                // The old port is about to disappear, so its log output is detached.
                port.LogEvent	-= Port_LogEvent;

                waitingForBootLoader    =  true;

                // The first New event that passes the scan filter is taken as the bootloader and
                // ends the wait loop.
                EventHandler<UniversalDeviceRecord> discovered = (s,e) =>
                {
                    if(e.DeviceEvent == DevicePresence.New)
                    {
                        record 		  	= e.NativeRecord as ISerialMP.GenericDeviceRecord;
                        message 	  	= "Bootloader Mode";
						bootloader	  	= true;
                        waitingForBootLoader = false;
                    }
                };
                native.HID.NewDeviceDiscovered += discovered;

                native.HID.ScanFilters.Clear();
                // Only devices matching the STM HID VID/PID pair are reported during the scan.
                native.HID.ScanFilters.Add(VidPidPair.STM_HID_CubeMX);
                native.HID.StartScanner();

                await Task.Run(() =>
                {

                    // Polls the flag every 100 ms, up to 100 times; the flag is volatile because
                    // the discovery callback clears it.
                    for(int wait = 0; waitingForBootLoader && wait < 100; wait++)		// 10 s
                    {
                        Thread.Sleep(100);
                    }
                });
                // Reset here as well, so a timeout leaves the flag false.
                waitingForBootLoader = false;
                native.HID.NewDeviceDiscovered -= discovered;
                native.HID.StopScanner();
                
            
				// On timeout this returns false with "No message".
				return (bootloader,message);
            }
            else
			    writeLogLine("No native support");
		}

		return (false, "No response");
	}
	//-----------------------------------------------------------------------------------------------
	protected async Task<(bool,string)> tryToJumpToBootloader(ISerialMP.ISerial port)
	{
        if(port.Type == IType.BluetoothLE)							// Contains all BTLE and MOLEX connections, which connect over BTLE
        {
            return await tryToJumpToBootloaderOverBLE(port);
        }
		else
		if(port.Type == IType.UART)							// Contains all local USB Serial connections, which connect over HID
		{
            return await tryToJumpToBootloaderOverUSB(port);
		}

		// Port types other than BLE and UART cannot be sent into the bootloader.
		return(false,"Couldn't identify port type");
	}
	//-----------------------------------------------------------------------------------------------
	/// <summary>
	/// Returns true if this is an 818 in bootloader mode and ready to update
	/// Returns false if this is not an 818 or is not in bootloader mode
	/// </summary>
	protected async Task<bool> InvokeBootloader(ISerialMP.ISerial port)
	{
		bool readyToUpdate = false;

		// Identity query; the reply tells whether the unit is a running G818 or already in its
		// bootloader.
		var whoAns = await port.ReadLine("@?\r", 500);

		if(whoAns.Result == true)
		{
			// Only a running G818 is told to jump; a unit already in its bootloader skips straight
			// to the BOOT check below.
			if(whoAns.String.Contains("G818"))
			{
				var bl = await tryToJumpToBootloader(port);

				if(bl.Item1 == true)
				{
					// Non-null only after a UART jump; over BLE the same port keeps talking to the
					// bootloader.
					if(record != null)
					{
						port.Close();
						// The field is updated too, so UpdateButton_Clicked picks up the new port.
						port			= updatePort = record.MakePort();
	
						port.LogEvent	+= Port_LogEvent;

						await port.Open();
					}

					whoAns = await port.ReadLine("@?\r", 1000);

					if(whoAns.Result == true)
					{
						if(whoAns.String.Contains("BOOT"))
						{
							writeLogLine(whoAns.String);

							readyToUpdate = true;
							await Task.Delay(500);						// Give the bootloader time to start
						}
						else
						{
							writeLogLine("Bootloader failed to identify itself, aborting.");
						}
					}
					else
					{
						writeLogLine("This unit doesn't support firmware updates.");
					}
				}
			}

			// whoAns holds either the first reply or the one sent after the jump, so both paths
			// end at this check.
			if(whoAns.String.Contains("BOOT"))
			{
				readyToUpdate = true;
			}
			else
				writeLogLine("Failed to invoke bootloader");

			if(readyToUpdate == true)
			{
				// A port made from the discovered record has not had its mode set yet.
				port.Mode = RxMode.Synchronous;

				progress.Progress	= 0;
				return true;
			}
		}

		return false;
	}

	//-----------------------------------------------------------------------------------------------
	protected void writeLog(string text)
	{
		// UI controls are changed on the main thread; the task is not awaited, so callers on any
		// thread return at once.
		MainThread.InvokeOnMainThreadAsync(async () => 
		{
			logLabel.Text	+= text;
			
			await logScroll.ScrollToAsync(logLabel, ScrollToPosition.End, true);
		});
	}
	//-----------------------------------------------------------------------------------------------
	protected void writeLogLine(string text)
	{
		writeLog(text + Environment.NewLine);
	}
	//-----------------------------------------------------------------------------------------------
	private async void FileName_Clicked(object sender, EventArgs e)
	{
		FileResult pickedFile;

		try 
		{
			var options = new PickOptions
			{
				FileTypes	= customFileType_818,
				PickerTitle = "Select Firmware File"
			};

			pickedFile = await FilePicker.Default.PickAsync(options);

			if (pickedFile != null)
			{
				using var s = await pickedFile.OpenReadAsync();
				// Only the part after the last dot is compared, ignoring case: "fw.g818" passes,
				// while "fw.bin" is silently ignored.
				var parts 	= pickedFile.FileName.Split('.');

				if(parts.Last().ToUpper().Equals("G818"))
				{
					// The whole stream is read into a buffer sized to the stream's length.
					byte[] buffer = new byte[s.Length];

					await s.ReadExactlyAsync(buffer, 0, buffer.Length);

					firmware_818     = new GenericFirmware(0x08010000, buffer, 2048, 256);       // new 818
					CRC.CRC32_Ethernet(buffer, 0xFFFFFFFF);			
					
					progress.Progress = 0;
					currentProgress   =	0;

					// Counted from the firmware's own sector and slice split, so each [TICK]
					// advances the bar by one slice.
					totalProgress     = 0;

					for(int i = 0; i < firmware_818.Sectors.Count; i++)
					{
						for(int j = 0; j < firmware_818.Sectors[i].Slices.Count; j++)
						{
							totalProgress ++;
						}
					}

					writeLogLine(pickedFile.FileName + " Loaded");
					writeLogLine("Size: " + firmware_818.Size);
					writeLogLine("Sectors: " + firmware_818.Sectors.Count);
					writeLogLine("CRC: " + firmware_818.CRC32E.ToString("X8"));

					// This only enables the button; UpdateButton_Clicked still checks the device
					// and the firmware.
					updateButton.IsEnabled = true;
				}
			}
		}
		catch (Exception ex)
		{
			// Any failure while picking or reading the file only ends up in the log.
			writeLogLine(ex.Message);
		}
	}
	//-----------------------------------------------------------------------------------------------
	private async void CancelButton_Clicked(object sender, System.EventArgs e)
	{
		// The cancel button is disabled during an update, so the popup can't be closed halfway
		// through one.
		await owner.ClosePopupAsync(this);
	}
	//-----------------------------------------------------------------------------------------------
	private void FirmwareUpdatePopup_Loaded(object sender, EventArgs e)
	{
		if(AppX.WideScreen)
		{
			mainBorder.WidthRequest = 350;
		}
		else
		{
			mainBorder.WidthRequest = 280;
			// On narrow screens the popup takes 70% of the owner's height, and on phones 80% of
			// its width.
			mainBorder.HeightRequest = owner.Height * 0.7f;

			if(OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
				mainBorder.WidthRequest = owner.Width * 0.8f;
		}

		deviceInfo.Text = uRecord.Description;
	}
	//-----------------------------------------------------------------------------------------------
	public async Task<bool> Open()
	{
		// Tapping outside can't dismiss the popup, so the cancel button is the only way to close
		// it.
		PopupOptions options = new PopupOptions()
		{
			Shadow						= null,
			Shape						= null,
			CanBeDismissedByTappingOutsideOfPopup	= false
		};

		await owner.ShowPopupAsync(this, options);

		// Returns the result field once ShowPopupAsync completes.
		return result;
	}	
}
