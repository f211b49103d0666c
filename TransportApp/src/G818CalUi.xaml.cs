/*
 * Holds a calibration table for the embedded device in the cal field and shows it as
 * CalPointDisplayG818 rows. The table can come from a picked .ncal JSON file, a .tgp file, the
 * device through CalibrationHandler, or clipboard text. TgpToCal and LocalCalToCal turn the tgp
 * and device formats into a CalibrationFile first. Every source then goes through
 * loadCalibrationToRam, which rebuilds the rows, sets which buttons are visible and wires the
 * slider events. The offset slider and the highlighted row follow each other as an index into the
 * row list, and that index becomes TableOffset when the table is written to the device or saved as
 * indented JSON.
 */
using System.Collections.Generic;
using CommunityToolkit.Maui.Storage;
using G818Sys;
using ISerialMP;

namespace TransportApp;
public partial class G818CalUi : ContentView
{
	private EmbeddedModel dev;
	/// <summary>
	/// The picker's selected index is cast straight to VolumeUnits, and (int)cal.Units is used as
	/// the index, so each entry's position is tied to that enum's numeric value.
	/// </summary>
	private readonly string[] units = ["Bbls", "US Gal", "m3", "L", "US Pints", "Gal", "Pints","Custom"];
	private CalibrationFile cal;
	/// <summary>
	/// Keyed by DecimalPointLocation. TgpToCal and LocalCalToCal use the indexer, so a decimal
	/// point value outside 0 to 3 throws KeyNotFoundException instead of loading.
	/// </summary>
	public readonly Dictionary<int, string> _volumeFormats = new Dictionary<int, string>
	{
		{0, "0"},
		{1, "0.0"},
		{2, "0.00"},
		{3, "0.000"},
	};
	
	#region File Picking
	static readonly string android_file_type      = "text/plain";
	static readonly string ios_tgp               = "com.pelralio.tgp";
	static readonly string ios_ncal               = "com.pelralio.ncal";
	static readonly string winui_tgp = ".tgp";
	static readonly string winui_ncal = ".ncal";
	/// <summary>
	/// On Android the filter is only the text/plain MIME type, so OpenButton_Clicked picks the
	/// parser from the file extension, not from the filter.
	/// </summary>
	static readonly FilePickerFileType customFileType = new(new Dictionary<DevicePlatform, IEnumerable<string>>
	{
		{ DevicePlatform.WinUI, new[] { winui_tgp , winui_ncal} },
		{ DevicePlatform.Android, new[] { android_file_type } },
		{ DevicePlatform.iOS, new[] { ios_tgp , ios_ncal} },
	});
	#endregion

	/// <summary>
	/// The row whose IsSelected flag is set. Table_SelectionChanged and highLightPointInTable both
	/// clear the previous row's flag before flagging a new one.
	/// </summary>
	private CalPointDisplayG818 selected;

	public G818CalUi(EmbeddedModel dev_)
	{
		InitializeComponent();
		dev = dev_;
		// The picker starts with no items and gets the units list only when loadCalibrationToRam
		// installs a calibration.
		unitsPicker.Items = null;
		unitsPicker.SelectedChanged += UnitsPicker_SelectedChanged;
		readButton.Clicked += ReadButton_Clicked;
		clearButton.Clicked += ClearButton_Clicked;
		copyButton.Clicked += CopyButton_Clicked;
		pasteButton.Clicked += PasteButton_Clicked;
		saveButton.Clicked += SaveButton_Clicked;
		writeButton.Clicked += WriteButton_Clicked;
		openButton.Clicked += OpenButton_Clicked;
		sliderLeftButton.Clicked += SliderLeftButton_Clicked;
		sliderRightButton.Clicked += SliderRightButton_Clicked;
		table.SelectionChanged += Table_SelectionChanged;
		// The Loaded handler is attached only on Windows, where it fixes the table's requested
		// height to its first measured height.
		if (OperatingSystem.IsWindows())
		{
			this.Loaded += G818CalUi_Loaded;
		}

		// This matches the empty state set by loadCalibrationToRam(null): only open, read and
		// paste are visible.
		openButton.IsVisible = true;
		saveButton.IsVisible = false;
		readButton.IsVisible = true;
		writeButton.IsVisible = false;
		copyButton.IsVisible = false;
		pasteButton.IsVisible = true;
		clearButton.IsVisible = false;
	}

	private async void OpenButton_Clicked(object sender, EventArgs e)
	{
		AppX.DialogOpen = true;
		var result = await FilePicker.PickAsync(new PickOptions{
			FileTypes = customFileType,
			PickerTitle = "Select calibration file"
			}
		);
		AppX.DialogOpen = false;
		if (result == null)
		{
			return; // The user canceled or something went wrong
		}
		
		// The parser is chosen by a substring match on the extension, checked for "ncal" before
		// "tgp".
		if (Path.GetExtension(result.FileName).Contains("ncal"))
		{
			try
			{
				using var reader = new StreamReader(await result.OpenReadAsync());
				var calText = reader.ReadToEnd();
				var c = System.Text.Json.JsonSerializer.Deserialize<CalibrationFile>(calText);
				// A null result or a file with zero points is reported as an error and the current
				// table stays as it was.
				if (c != null && c.CalibrationPoints.Count > 0)
				{
					loadCalibrationToRam(c);
				}
				else
				{
					await AppX.Page.DisplayAlertAsync("Error", "Calibration de-serialization failed", "OK");
				}
			}
			catch (Exception ex)
			{
				await AppX.Page.DisplayAlertAsync("Exception", ex.Message, "OK");
			}
		}
		else if (Path.GetExtension(result.FileName).Contains("tgp"))
		{
			try
			{
				using var reader = new StreamReader(await result.OpenReadAsync());
				// The text is split on the platform's newline sequence and each piece is passed to
				// TgpCalibrationFile as one line.
				var tgpCalibrationFile = 
					new TgpCalibrationFile( reader.ReadToEnd()
						.Split(new string[]{Environment.NewLine}, StringSplitOptions.None));
				if (!tgpCalibrationFile.IsValid().isValid)
				{
					await AppX.Page.DisplayAlertAsync("Exception", "Invalid calibration file", "OK");
					return;
				}
				
				// Clearing first detaches the slider handlers, so the load below attaches them
				// once instead of stacking a second subscription.
				loadCalibrationToRam(null);
				loadCalibrationToRam(TgpToCal(tgpCalibrationFile));
			}
			catch (Exception ex)
			{
				await AppX.Page.DisplayAlertAsync("Exception", ex.Message, "OK");
			}
		}
		else
		{
			await AppX.Page.DisplayAlertAsync("Error", "Not a calibration file","OK");
		}
	}

	/// <summary>
	/// Copies the tgp header, sets both offsets to 0, turns each tgp volume into a point numbered i
	/// + 1 with a 0.25 level step, then puts a zero-volume point 0 in front. For example, volumes
	/// [10, 20] become points 0:0, 1:10 and 2:20, formatted "0.00" when DecimalPoint is 2.
	/// </summary>
	public CalibrationFile TgpToCal(TgpCalibrationFile tgpCalibrationFile)
	{
		var cf = new CalibrationFile();
		cf.Label = tgpCalibrationFile.Label;
		cf.Units = tgpCalibrationFile.Units;
		cf.InchesMode = tgpCalibrationFile.InMode;
		cf.DecimalPointLocation = tgpCalibrationFile.DecimalPoint;
		cf.BarOffset = 0;
		cf.TableOffset = 0;
		decimal levelStep = 0.25M;
		string format = _volumeFormats[cf.DecimalPointLocation];
		cf.CalibrationPoints = tgpCalibrationFile.VolumePoints.Select((volume,i) => new CalibrationFile.CalibrationPoint(i + 1,
			volume, format, levelStep)).ToList();
		cf.CalibrationPoints.Insert(0, new CalibrationFile.CalibrationPoint(0, 0.0f, format, 0M));
		return cf;
	}

	/// <summary>
	/// Copies the slider position into TableOffset and the label entry into Label, then copies each
	/// point's VolumeGauge and VolumeValue into a CalibrationHandler.File and pushes it. Any
	/// non-empty response string is shown as an error. The control layout is disabled during the
	/// push.
	/// </summary>
	private async void WriteButton_Clicked(object sender, EventArgs e)
	{
		enableControlsAfterPasting(false);
		if (cal != null)
		{
			setCalibrationBusy(true);
			enableControlsAfterPasting(false);
			progress.Progress = 0;
			cal.TableOffset = (ushort)offsetSlider.Value;
			cal.Label = tableLabelEntry.Text;
			var file = new CalibrationHandler.File();
			file.Units = (byte)cal.Units;
			file.DecimalPoint = cal.DecimalPointLocation;
			file.Label = cal.Label;
			for (int i = 0; i < cal.CalibrationPoints.Count; i++)
			{
				var cp = new CalibrationHandler.VolumePoint(cal.CalibrationPoints[i].VolumeGauge,
					cal.CalibrationPoints[i].VolumeValue);
				file.CalibrationData.Add(cp);
			}
			file.TableOffset = cal.TableOffset;
			var handler = new CalibrationHandler(dev, file);
			handler.CalibrationEvent += Handler_CalibrationEvent_Push;
			var response = await handler.PushCalibrationWithResponse();
			if (response.Length > 0)
			{
				await AppX.Page.DisplayAlertAsync("Error", response, "OK");
			}
			setCalibrationBusy(false);
		}
	}
	/// <summary>
	/// Only the units picker is affected, and only a successful paste passes true.
	/// </summary>
	protected void enableControlsAfterPasting(bool val)
	{
		unitsPicker.IsClickable = val;
	}

	/// <summary>
	/// e is the picker index. It is ignored while no calibration is loaded.
	/// </summary>
	private void UnitsPicker_SelectedChanged(object sender, int e)
	{
		if (cal != null)
		{
			cal.Units = (VolumeUnits)e;
		}
	}

	/// <summary>
	/// Each non-empty line must parse as a float no smaller than the line before it; blank lines
	/// are skipped. compare starts at -1, so the first value must be at least -1. For example, "0,
	/// 5, 5, 12" gives four points, while "5, 3" fails the order check.
	/// </summary>
	private async void PasteButton_Clicked(object sender, EventArgs e)
	{
		var clipBoard = await Clipboard.GetTextAsync();
		string[] lines = clipBoard?.Split(Environment.NewLine) ?? new string[]{};
		float compare = -1;
		
		if (!string.IsNullOrWhiteSpace(clipBoard))
		{
			bool valid = true;
			var values = new List<float>();
			// Having valid in the loop condition stops the scan at the first bad line.
			for (int i = 0; i < lines.Length & valid; i++)
			{
				if (lines[i].Length > 0)
				{
					float current = 0;
					valid = float.TryParse(lines[i], out current);
					if (valid)
					{
						if (current >= compare)
						{
							values.Add(current);
							compare = current;
						}
						else
						{
							// -2 marks an order failure. A parse failure leaves compare at -1 or
							// higher, and the branch below uses this to pick which error message
							// to show.
							compare = -2;
							valid = false;
						}
					}
				}
			}

			if (valid)
			{
				var newCal = new CalibrationFile(values);
				enableControlsAfterPasting(true);
				await AppX.Page.DisplayAlertAsync("Success",$"Copied {values.Count} entries into table", "OK");
				newCal.Label = "Pasted Table";
				cal = newCal;
				loadCalibrationToRam(newCal);
			}
			else
			{
				if (compare > -2)
				{
					var message = $"Incompatible clipboard contents," + Environment.NewLine + "There is at least one non-numeric line";
					await AppX.Page.DisplayAlertAsync("Error", message, "OK");
				}
				else
				{
					await AppX.Page.DisplayAlertAsync("Error", "Row values do not increase progressively", "OK");
				}
			}
		}
		else
		{
			await AppX.Page.DisplayAlertAsync("Error", "Clipboard is empty", "OK");
		}
	}

	/// <summary>
	/// Puts one displayed volume per line, joined with Environment.NewLine. That is the separator
	/// PasteButton_Clicked splits on, so copied text can be pasted back.
	/// </summary>
	private async void CopyButton_Clicked(object sender, EventArgs e)
	{
		if (cal != null)
		{
			var list = table.ItemsSource as List<CalPointDisplayG818>;
			if (list != null)
			{
				var sb = new System.Text.StringBuilder();
				foreach (var item in list)
				{
					sb.AppendLine(item.Volume);
				}
				await Clipboard.SetTextAsync(sb.ToString());
			}
		}
		else
		{
			await AppX.Page.DisplayAlertAsync("Error", "No calibration loaded", "OK");
		}
	}

	/// <summary>
	/// Moves the slider to the chosen row's index, which fires ValueChanged and updates the offset
	/// label. Choosing the row that is already selected does nothing.
	/// </summary>
	private void Table_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		var list = table.ItemsSource as List<CalPointDisplayG818>;
		if (list != null)
		{
			var cpd = table.SelectedItem as CalPointDisplayG818;
			if (cpd != null)
			{
				var index = list.IndexOf(cpd);
				if (cpd != selected)
				{
					if (selected != null)
					{
						selected!.IsSelected = false;
					}
					selected = cpd;
					selected!.IsSelected = true;
					offsetSlider.Value = index;
				}
			}
		}
	    
	}

	private void ClearButton_Clicked(object sender, EventArgs e)
	{
		cal = null;
		loadCalibrationToRam(cal);
	}

	private void G818CalUi_Loaded(object? sender, EventArgs e)
	{
		table.HeightRequest = table.Height;
	}

	/// <summary>
	/// selected must be a row in the current list. The placeholder passed when selected is null is
	/// never in the list, so IndexOf returns -1 and the button does nothing. The same rule holds
	/// for the left button.
	/// </summary>
	private void SliderRightButton_Clicked(object sender, EventArgs e)
	{
		var list = table.ItemsSource as List<CalPointDisplayG818>;
		if (list != null)
		{
			if (list.IndexOf(selected ?? new CalPointDisplayG818("","")) > -1)
			{
				offsetSlider.Value += 1;
				var point = list[(int)(offsetSlider.Value)];
				highLightPointInTable(point);
			}
		}
	    
	}

	private void SliderLeftButton_Clicked(object sender, EventArgs e)
	{
		var list = table.ItemsSource as List<CalPointDisplayG818>;
		if (list != null)
		{
			if (list.IndexOf(selected ?? new CalPointDisplayG818("","")) > -1)
			{
				offsetSlider.Value -= 1;
				var point = list[(int)(offsetSlider.Value)];
				highLightPointInTable(point);
			}
		}
	}

	/// <summary>
	/// The slider value is truncated to a row index, so 3.7 highlights row 3.
	/// </summary>
	private void OffsetSlider_DragCompleted(object sender, EventArgs e)
	{
		var list = table.ItemsSource as List<CalPointDisplayG818>;
		if (list != null)
		{
			var p = (int)offsetSlider.Value;
			var point = list[p];
			highLightPointInTable(point);
		}
	}
	
	/// <summary>
	/// Null or the already-selected row is ignored. Otherwise the flag moves to the new row and it
	/// is scrolled to the center without animation.
	/// </summary>
	protected void highLightPointInTable(CalPointDisplayG818? point)
	{
		if (point != null && point != selected)
		{
			if (selected != null)
			{
				selected!.IsSelected = false;
			}
			selected = point;    
			selected!.IsSelected = true;
			table.ScrollTo(selected, null, ScrollToPosition.Center, false);
		}
	}

	 /// <summary>
	 /// With null, resets every control to the empty state and detaches the slider handlers.
	 /// Otherwise, installs c as cal, builds one row per point showing Level and VolumeValue
	 /// formatted "0.00", and reattaches the handlers.
	 /// </summary>
	 protected void loadCalibrationToRam(CalibrationFile? c)
	{
		if (c == null)
		{
			cal = null;
			table.ItemsSource = null;
			offsetSlider.Value = 0;
			offsetSlider.IsEnabled = false;
			progress.Progress = 0;
			unitsPicker.Items = null;
			tableLabelEntry.Text = string.Empty;
			unitsPicker.Text = "Volume";
			openButton.IsVisible= true;
			saveButton.IsVisible = false;
			readButton.IsVisible = true;
			writeButton.IsVisible = false;
			copyButton.IsVisible = false;
			pasteButton.IsVisible = true;
			clearButton.IsVisible = false;
			// Detaching here is what lets the next load attach these handlers once.
			offsetSlider.ValueChanged -= OffsetSlider_ValueChanged;
			offsetSlider.DragCompleted -= OffsetSlider_DragCompleted;
			offsetSlider.Value = 0;
			offsetSlider.Maximum = 0;
			offsetLabel.Text = "Offset";
			return;
		}
		cal = c;

		unitsPicker.Items = units;
		unitsPicker.Selected = (int)cal.Units;


		var pointList = new List<CalPointDisplayG818>();
		for (int i = 0; i < c.CalibrationPoints.Count; i++)
		{
			var cpd = new CalPointDisplayG818(cal.CalibrationPoints[i].Level, cal.CalibrationPoints[i].VolumeValue.ToString("0.00"));
			pointList.Add(cpd);
		}
		table.ItemsSource = pointList;
		unitsPicker.Text = cal.Units.ToString();
		tableLabelEntry.Text = cal.Label;
		openButton.IsVisible= true;
		saveButton.IsVisible = true;
		readButton.IsVisible = true;
		writeButton.IsVisible = true;
		copyButton.IsVisible = true;
		pasteButton.IsVisible = false;
		clearButton.IsVisible = true;
		offsetSlider.ValueChanged += OffsetSlider_ValueChanged;
		offsetSlider.DragCompleted += OffsetSlider_DragCompleted;
		offsetSlider.Minimum = 0;
		// Slider values map one-to-one to row indices; for example, 41 points give 0 to 40.
		offsetSlider.Maximum = cal.CalibrationPoints.Count - 1;
		// Setting 0 first means the next assignment is a change whenever TableOffset is nonzero.
		// ValueChanged then refreshes the offset label even if the slider already held that value.
		offsetSlider.Value = 0;
		offsetSlider.Value = cal.TableOffset;
		offsetSlider.IsEnabled = true;

		// TableOffset must be below the point count, or this indexing throws.
		var point = pointList[(int)(cal.TableOffset)];
		highLightPointInTable(point);

	}
	 
	private void OffsetSlider_ValueChanged(object sender, ValueChangedEventArgs e)
	{
		var newIndex = (int)e.NewValue;
		var oldIndex = (int)e.OldValue;
		// this is here to prevent the event from firing twice when selecting rows in the listview
		if (newIndex != oldIndex && cal != null)
		{
			// For example, index 3 with VolumeValue 12.5 shows "Offset: 12.50 " followed by the
			// name of the Units enum value.
			offsetLabel.Text = "Offset: " + cal.CalibrationPoints[newIndex].VolumeValue.ToString("0.00") + ' ' + cal.Units.ToString();
		} 
		
	}

	 protected void setCalibrationBusy(bool val)
	{
		// Disables the whole control layout while a transfer runs.
		controlLayout!.IsEnabled = !val;
	}

	/// <summary>
	/// Applies the same offset and label sync as WriteButton_Clicked and asks for StorageWrite if
	/// it is not already granted. The table is saved as indented JSON with ".ncal" as the suggested
	/// name, which OpenButton_Clicked can read back. On iOS below 14 the no-permission message is
	/// shown.
	/// </summary>
	private async void SaveButton_Clicked(object sender, EventArgs e)
	{
		enableControlsAfterPasting(false);
		if (cal != null)
		{
			enableControlsAfterPasting(false);
			cal.TableOffset = (ushort)offsetSlider.Value;
			cal.Label = tableLabelEntry.Text;
			var permission = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
			if (permission != PermissionStatus.Granted)
				permission = await Permissions.RequestAsync<Permissions.StorageWrite>();
			if (permission == PermissionStatus.Granted)
			{
				if (OperatingSystem.IsWindows() || OperatingSystem.IsAndroid() || OperatingSystem.IsIOSVersionAtLeast(14))
				{
					string output = System.Text.Json.JsonSerializer.Serialize(cal, new System.Text.Json.JsonSerializerOptions(){WriteIndented = true});
					using (MemoryStream stream = new(System.Text.Encoding.Default.GetBytes(output)))
					{
						try
						{
							await FileSaver.Default.SaveAsync(".ncal", stream);
						}
						catch (Exception ex)
						{
							await AppX.Page.DisplayAlertAsync("Exception", ex.Message, "OK");
						}
					}
					
				}
				else
				{
					await AppX.Page.DisplayAlertAsync("Error", "No permission to save files", "Ok");
				}
			}
			else
			{
				await AppX.Page.DisplayAlertAsync("Error", "No permission to save files", "Ok");
			}
		}
		else
		{
			await AppX.Page.DisplayAlertAsync("Error", "Calibration is empty", "OK");
		}
	}

	/// <summary>
	/// Clears the table before pulling and loads the result only if it has at least one point.
	/// </summary>
	private async void ReadButton_Clicked(object sender, EventArgs e)
	{
		var handler = new CalibrationHandler(dev, new CalibrationHandler.File());
		handler.CalibrationEvent += Handler_CalibrationEvent;
		enableControlsAfterPasting(false);
		loadCalibrationToRam(null);
		setCalibrationBusy(true);
		var f = await handler.PullCalibration();
		setCalibrationBusy(false);
		if (f.CalibrationData.Count > 0)
		{
			loadCalibrationToRam(LocalCalToCal(f));
		}
	}
	
	/// <summary>
	/// Copies the header, including both offsets, and numbers points from 0. Unlike TgpToCal, it
	/// adds no extra zero point.
	/// </summary>
	public CalibrationFile LocalCalToCal(CalibrationHandler.File f)
	{
		var c = new CalibrationFile();
		c.Label = f.Label;
		c.Units = (VolumeUnits)f.Units;
		c.InchesMode = f.Mode;
		c.DecimalPointLocation = f.DecimalPoint;
		c.BarOffset = f.BarOffset;
		c.TableOffset = f.TableOffset;
		decimal levelStep = 0.25m;
		c.CalibrationPoints = new List<CalibrationFile.CalibrationPoint>();
		for (int i = 0; i < f.CalibrationData.Count; i++)
		{
			var v = f.CalibrationData[i];
			c.CalibrationPoints.Add(new CalibrationFile.CalibrationPoint(i, v.Value, _volumeFormats[c.DecimalPointLocation], levelStep));
		}
		return c;
	}


	/// <summary>
	/// The first Tick's frame count is taken as the total, and later ticks are treated as frames
	/// left. For example, a total of 40 with a tick reporting 10 gives 0.75. On End the handler
	/// unsubscribes itself from that CalibrationHandler.
	/// </summary>
	private void Handler_CalibrationEvent(object? sender, (CalibrationHandler.Message message, int frames) data)
	{
		var handler = sender as CalibrationHandler;
		switch (data.message)
		{
			case CalibrationHandler.Message.Tick:
				if (pullTotalFrames == 0)
				{
					pullTotalFrames = data.frames;
				}
				var working = (pullTotalFrames - data.frames);
				progress.Progress = working / (double)pullTotalFrames;
				break;
			case CalibrationHandler.Message.End:
				handler!.CalibrationEvent -= Handler_CalibrationEvent;
				break;
			case CalibrationHandler.Message.Start:
				pullTotalFrames = 0;
				progress.Progress = 0;
				break;
			default:
          break;
		}
	}

	/// <summary>
	/// Counts ticks and divides by the frame count carried in each tick; the 5th tick of 20 gives
	/// 0.25. End forces the bar to full.
	/// </summary>
	private void Handler_CalibrationEvent_Push(object? sender, (CalibrationHandler.Message message, int frames) data)
	{
		switch (data.message)
		{
			case CalibrationHandler.Message.Tick:
				pushedFrames++;
				progress.Progress = pushedFrames / (double)data.frames;
				break;
			case CalibrationHandler.Message.End:
				progress.Progress = 1;
				break;
			case CalibrationHandler.Message.Start:
				progress.Progress = 0;
				pushedFrames = 0;
				break;
			default:
				break;
		}
	}
	
	// fields holding calibration transfer progress
	private int pullTotalFrames = 0;
	/// <summary>
	/// Reset on each push Start event.
	/// </summary>
	private int pushedFrames = 0;
}
