/*
 * Provides the view for reading, editing, saving and writing tank calibration tables on a G800
 * gauge, keeping one Calibration per gauge channel and showing the one selected by SetTank. A
 * table enters from four places: the gauge (ReadButton), a .cal2 JSON file (OpenButton), the
 * clipboard (PasteButton) or a cleared state. Each of these stores it in the calibration array and
 * then calls calibrationToUI, which rebuilds the pickers, the row list and the offset slider from
 * it. Save and Write first copy the slider offset and the label entry back into the header.
 * Writing is allowed only while RTUpdate reports a bar state that matches the table's level mode.
 */
using G808Cal;
using System.Text;
using System.Text.Json;

namespace TransportApp;

public partial class G800CalUi : ContentView
{
    private G808BT3Sys.G800Gauge gauge;
    /// <summary>
    /// One slot per gauge channel, indexed by tankIdx; a null slot means no table is loaded for
    /// that tank.
    /// </summary>
    private G808Cal.Calibration[] calibration;

    /// <summary>
    /// Set by setCalibrationBusy around gauge reads and writes; SetTank throws while it is true.
    /// </summary>
    public bool IsBusy{ get; protected set; }

    private static readonly string android_file_type = "*/*";
    private static readonly string ios_file_type = "com.pelralio.cal2";
    private static readonly string winui_file_type = ".cal2";
    /// <summary>
    /// File types offered by the open picker, keyed by platform; Android accepts any file, so
    /// OpenButton_Clicked also checks the extension itself.
    /// </summary>
    private static readonly FilePickerFileType customFileType = new FilePickerFileType( new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        { DevicePlatform.WinUI, new[] { winui_file_type} },
        { DevicePlatform.Android, new[] { android_file_type } },
        { DevicePlatform.iOS, new[] { ios_file_type } }
    });
    /// <summary>
    /// Shown when the gauge answers a write with "TALL TANK"; confirming it trims the rows below
    /// the slider offset and retries the write.
    /// </summary>
    private static readonly string cal_msg = "Calibration table is longer than sender bar's maximum length." + Environment.NewLine + "Unused rows below the minimum sender value will be discarded.";

    /// <summary>
    /// Indexed by the numeric VolumeUnits value, both for the picker and for the offset label, so
    /// the order must follow that enum.
    /// </summary>
    readonly string[] units = { "Bbls", "US Gal", "m3", "liters", "US Pints","Gal", "Pints","Custom" };
    /// <summary>
    /// The picker index is cast straight to LevelMode and back, so this order must follow the
    /// LevelMode numeric values.
    /// </summary>
    readonly string[] levels = new string[] { "1/10\" (HX)", "1/6\" (XD)", "1/4\" (TX/TE)", "1/3\" (X)", "??" };

    bool animate = !OperatingSystem.IsWindows();
    /// <summary>
    /// Stays -1 until SetTank is called; every handler indexes calibration with it.
    /// </summary>
    int tankIdx = -1;
    /// <summary>
    /// Last bar state received in RTUpdate, compared against LevelModeToState to decide whether
    /// Write is enabled.
    /// </summary>
    G808BT3Sys.SBar.State barState = G808BT3Sys.SBar.State.Init;
    G808BT3Sys.SBar.State selectedBarType = G808BT3Sys.SBar.State.Init;

    CalPointDisplayG800? selected = null;

    /// <summary>
    /// Bar state the gauge must report before a table in each level mode may be written; a level
    /// mode missing from this map, such as Unknown, never enables Write.
    /// </summary>
    private readonly Dictionary<G808Cal.LevelMode, G808BT3Sys.SBar.State> LevelModeToState = new Dictionary<G808Cal.LevelMode, G808BT3Sys.SBar.State>
    {
        { G808Cal.LevelMode.Tenth   , G808BT3Sys.SBar.State.HX_XD },
        { G808Cal.LevelMode.Sixth  , G808BT3Sys.SBar.State.HX_XD },
        { G808Cal.LevelMode.Quarter    , G808BT3Sys.SBar.State.TX    },
        { G808Cal.LevelMode.Third  , G808BT3Sys.SBar.State.X     },
    };

    public G800CalUi(G808BT3Sys.G800Gauge gauge_)
    {
        InitializeComponent();

        gauge = gauge_;

        // Both pickers start empty and are filled only by calibrationToUI once a table is loaded.
        unitsPicker.Items = null;
        levelPicker.Items = null;
        unitsPicker.SelectedChanged += UnitsPicker_SelectedChanged;
        levelPicker.SelectedChanged += LevelPicker_SelectedChanged;

        calibration = new G808Cal.Calibration[gauge.Channels];

        clearButton.Clicked += ClearButton_Clicked;
        writeButton.Clicked += WriteButton_Clicked;
        copyButton.Clicked += CopyButton_Clicked;
        pasteButton.Clicked += PasteButton_Clicked;
        saveButton.Clicked += SaveButton_Clicked;
        readButton.Clicked += ReadButton_Clicked;
        openButton.Clicked += OpenButton_Clicked;

        // On wide screens the clear and copy buttons start hidden and the title border is shown
        // instead.
        if (AppX.WideScreen)
        {
            clearButton.IsVisible = false;
            copyButton.IsVisible = false;
            titleBorder.IsVisible = true;
        }

        sliderLeftButton.Clicked += SliderLeftButton_Clicked;
        sliderRightButton.Clicked += SliderRightButton_Clicked;

        if (OperatingSystem.IsWindows())
        {
            Loaded += G800CalUi_Loaded;
        }

        table.SelectionChanged += Table_SelectionChanged;
    }

    private async void OpenButton_Clicked(object? sender, EventArgs e)
    {
        // Reading the slot throws IndexOutOfRangeException while tankIdx is still -1, so the file
        // picker never opens before a tank is set.
        _ = calibration[tankIdx];

        FileResult? result = null;

        // AppX.DialogOpen is held true while the system picker is showing and cleared once it
        // returns.
        AppX.DialogOpen = true;
        result = await FilePicker.PickAsync( new PickOptions
        {
            FileTypes = customFileType,
            PickerTitle = "Select Firmware File"
        });

        AppX.DialogOpen = false;
        if (result == null)
            return;

        // Accepts any file whose extension contains "cal2", since the Android picker does not
        // filter by type.
        if (Path.GetExtension( result.FileName).Contains( "cal2" ) )
        {
            try
            {
                using StreamReader reader = new StreamReader(await result.OpenReadAsync());
                var text = reader.ReadToEnd();

                // The file is the indented JSON written by SaveButton_Clicked; a null result or
                // any parse or read exception is reported and leaves the stored table unchanged.
                var cal_ = JsonSerializer.Deserialize<Calibration>(text);
                if (cal_ != null)
                {
                    calibration[tankIdx] = cal_;
                    calibrationToUI(cal_);
                }
                else
                    await AppX.Page.DisplayAlert("Error", "Calibration de-serialization failed", "OK");
            }
            catch (Exception ex)
            {
                await AppX.Page.DisplayAlert("Exception", ex.Message, "OK");
            }
        }
        else
            await AppX.Page.DisplayAlert("Error", "Not a calibration file", "OK");
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        // Throws IndexOutOfRangeException if no tank has been set yet.
        var cal = calibration[tankIdx];

        if (cal != null)
        {
            enableControlsAfterPasting(false);
            // The slider position and label entry are only copied into the header at save or write
            // time, so edits to them live only in the UI until then.
            cal.Header.tableOffset = (ushort)offsetSlider.Value;
            cal.Header.label = tableLabelEntry.Text;

            // Checks the storage permission first and requests it only when it is not already
            // granted.
            if (await Permissions.CheckStatusAsync<Permissions.StorageWrite>() == PermissionStatus.Granted ||
                await Permissions.RequestAsync<Permissions.StorageWrite>() == PermissionStatus.Granted)
            {
                if (OperatingSystem.IsWindows() || 
                    OperatingSystem.IsAndroid() ||
                    OperatingSystem.IsIOSVersionAtLeast(14))
                {
                    // Saving runs only on Windows, Android and iOS 14 or later; other platforms
                    // get the same message as a denied permission.
                    var cal_json = JsonSerializer.Serialize( cal, new JsonSerializerOptions{ WriteIndented = true});

                    using MemoryStream stream = new( System.Text.Encoding.Default.GetBytes(cal_json));

                    try
                    {
                        AppX.DialogOpen = true;
                        // ".cal2" is passed as the initial file name; DialogOpen is reset on both
                        // the success and the exception path.
                        await CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(".cal2", stream);
                        AppX.DialogOpen = false;
                    }
                    catch (Exception ex)
                    {
                        AppX.DialogOpen = false;
                        await AppX.Page.DisplayAlert("Exception", ex.Message, "OK");
                    }
                }
                else
                {
                    await AppX.Page.DisplayAlert("Error", "No permission to save files", "Ok");
                }
            }
            else
                await AppX.Page.DisplayAlert("Error", "No permission to save files", "Ok");
        }
        else
            await AppX.Page.DisplayAlert("Error", "Calibration is empty", "OK");
    }

    private void Table_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selecting a row moves the slider to that row's index, which updates the offset label
        // through OffsetSlider_ValueChanged.
        if (table.ItemsSource is List<CalPointDisplayG800> points)
        {
            if( table.SelectedItem is CalPointDisplayG800 item)
            {
                var idx = points.IndexOf(item);
                if (item != selected)
                {
                    if (selected != null) selected.IsSelected = false;
                    selected = item;
                    selected.IsSelected = true;
                    offsetSlider.Value = idx;
                }
            }
        }
    }

    private void LevelPicker_SelectedChanged(object? sender, int e)
    {
        var cal = calibration[tankIdx];
        if (cal != null)
        {
            if (table.ItemsSource is List<CalPointDisplayG800> points)
            {
                // The picker index becomes the level mode, then Write is enabled only if that mode
                // maps to the current bar state.
                cal.Header.levelMode = (G808Cal.LevelMode)e;
                writeButton.IsEnabled = false;
                if (LevelModeToState.ContainsKey(cal.Header.levelMode) && LevelModeToState[cal.Header.levelMode] == barState)
                    writeButton.IsEnabled = true;

                // Recomputes every row's level text for the new mode; the ItemsSource is then
                // reset to null and back so the list redraws the changed rows.
                for (int i = 0; i < points.Count; i++)
                    points[i].ChangeLevelValue(getLevel(cal.Header.levelMode, i));

                table.ItemsSource = null;
                table.ItemsSource = points;
            }
        }
    }

    private void UnitsPicker_SelectedChanged(object? sender, int e)
    {
        var cal = calibration[tankIdx];
        if (cal != null)
        {
            // Picker index is cast directly to VolumeUnits, matching the order of the units array.
            cal.Header.units = (G808Cal.VolumeUnits)e;
        }
    }

    /// <summary>
    /// Level and units pickers can be used only after a paste; saving, writing and reading turn
    /// them off again.
    /// </summary>
    protected void enableControlsAfterPasting( bool val)
    {
        levelPicker.IsClickable = val;
        unitsPicker.IsClickable = val;
    }

    private async void PasteButton_Clicked(object? sender, EventArgs e)
    {
        string text = await Clipboard.GetTextAsync();

        string[] lines;

        string error_line = "none";
        int error_no = -1;

        // Splits on Environment.NewLine, the same separator CopyButton_Clicked writes with
        // AppendLine, so copied tables paste back unchanged.
        lines = text?.Split( Environment.NewLine )?? new string[0];

        // Holds the previous value, starting at -1 so the first value must be at least -1; on
        // failure it is set to -2 (value decreased) or -3 (unparsable line) to tell the two errors
        // apart below.
        float last = -1;
        if (!string.IsNullOrWhiteSpace(text))
        {
            bool success = true;
            List<float> numbers = new List<float>();

            for (int i = 0; i < lines.Length && success; ++i)
            {
                // Empty lines, including the one after a trailing newline, are skipped.
                if (lines[i].Length > 0)
                {
                    float n = 0;
                    success = float.TryParse(lines[i], out n);
                    if (success)
                    {
                        // Values must not decrease; NaN is let through explicitly, and after a NaN
                        // only further NaN values pass because any comparison with NaN is false.
                        if( n >= last || float.IsNaN(n))
                        {
                            numbers.Add(n);
                            last = n;
                        }
                        else
                        {
                            // Setting success to false ends the loop through its condition, so no
                            // break is needed here.
                            last = -2;
                            success = false;
                        }
                    }
                    else
                    {
                        // error_no is the zero-based index into lines, so the first line is
                        // reported as 0.
                        error_no = i;
                        success = false;
                        error_line = lines[i];
                        last = -3;
                        break;
                    }
                }
            }

            if (success)
            {
                var cal = CreateCalibration(numbers.ToArray());
                if (cal != null)
                {
                    enableControlsAfterPasting(true);

                    await AppX.Page.DisplayAlert("Success", $"Copied {numbers.Count} entries into table", "OK");

                    cal.Header.label = "Pasted Table";
                    calibration[tankIdx] = cal;
                    calibrationToUI( cal );
                }
                else
                    await AppX.Page.DisplayAlert("Error", "Unspecified Error", "OK" );
            }
            else if (last < -2)
            {
                var msg = $"Incompatible clipboard contents,{Environment.NewLine}Line number {error_no} can't be parsed, contents: {error_line}";
                await AppX.Page.DisplayAlert("Error", msg, "OK");
            }
            else
            {
                await AppX.Page.DisplayAlert("Error", "Row values do not increase progressively", "OK");
            }
        }
        else
        {
            await AppX.Page.DisplayAlert("Error", "Clipboard is empty", "OK");
        }
    }


    private async void CopyButton_Clicked(object? sender, EventArgs e)
    {
        // Throws IndexOutOfRangeException if no tank has been set yet.
        var cal = calibration[tankIdx];
        if (cal != null)
        {
            if (table.ItemsSource is List<CalPointDisplayG800> list)
            {
                StringBuilder builder = new StringBuilder();
                // Copies the volume column only, one row per line, in the "0.000" form produced by
                // calibrationToUI.
                foreach (CalPointDisplayG800 p in list)
                    builder.AppendLine(p.Volume);
                
                await Clipboard.SetTextAsync(builder.ToString());
            }
        }
        else
            await AppX.Page.DisplayAlert("Error", "No calibration loaded", "OK");
    }

    private async void WriteButton_Clicked(object? sender, EventArgs e)
    {
        var cal = calibration[tankIdx];
        if (cal != null)
        {
            // Busy disables the control layout and blocks SetTank until the write returns.
            setCalibrationBusy(true);
            enableControlsAfterPasting(false);

            progress.Progress = 0;
            // Header offset and label are taken from the UI just before the table is sent.
            cal.Header.tableOffset = (ushort)offsetSlider.Value;
            cal.Header.label = tableLabelEntry.Text;
            await gauge.WriteCalibration(tankIdx, calibration[tankIdx], progressCallback);
            setCalibrationBusy(false);
        }
    }

    /// <summary>
    /// Callback for gauge reads and writes: a non-negative value goes straight to the progress bar,
    /// while a negative value means message carries a status to show instead.
    /// </summary>
    protected async void progressCallback(double progress_, string message)
    {
        if (progress_ < 0)
        {
            switch (message)
            {
                case "AT+CALWR=0":
                case "AT+CALWR=1":
                case "AT+CALWR=2":
                case "AT+CALWR=3":
                case "AT+CALWR=4":
                case "AT+CALWR=5":
                    _ = AppX.Page?.DisplayAlert(message, "Calibration Ok", "Ok");
                    break;

                case "CAL OK":
                    _ = AppX.Page?.DisplayAlert("", message, "Calibration OK");
                    break;

                case "TALL TANK":
                    // Only when the user confirms does the table get trimmed; Cancel leaves the
                    // table and the gauge unchanged.
                    if (await AppX.Page.DisplayAlert("Attention", cal_msg, "Okay", "Cancel"))
                    {
                        var cal = calibration[tankIdx];
                        if (cal != null)
                        {
                            var start = (int)offsetSlider.Value;
                            // Rows before the slider offset are removed, so the offset row becomes
                            // row 0; for example, 120 rows with offset 20 leave 100 rows, offset 0
                            // and length 100.
                            if (start < cal.Points.Count)
                            {
                                cal.Points.RemoveRange(0, start);
                                offsetSlider.Value = 0;
                                cal.Header.tableOffset = 0;
                                cal.Header.length = (ushort)cal.Points.Count;

                                // The refresh and the repeated write run on the main thread after
                                // a short delay, since the callback may arrive while the previous
                                // write is still finishing.
                                _ = MainThread.InvokeOnMainThreadAsync(async () =>
                                {
                                    await Task.Delay(100);
                                    calibrationToUI(cal);
                                    WriteButton_Clicked(this, EventArgs.Empty);
                                });
                            }
                        }
                    }
                    break;
                default:
                    _ = AppX.Page?.DisplayAlert("Error", message, "OK");
                    break;
            }
        }
        else
            progress.Progress = progress_;
    }

    private async void ReadButton_Clicked(object? sender, EventArgs e)
    {
        enableControlsAfterPasting(false);
        setCalibrationBusy(true);
        // Clearing the slot first makes the view show its empty state while the read is running.
        calibration[tankIdx] = null!;
        calibrationToUI( calibration[tankIdx]);
        progress.Progress = 0;
        // Each read result replaces the stored table and is shown through calibrationToUI.
        Calibration cal = await gauge.ReadCalibrationTable(tankIdx, progressCallback);
        setCalibrationBusy(false);
        calibration[tankIdx] = cal;
        calibrationToUI( cal );
    }

    /// <summary>
    /// Builds a table from pasted volumes that are already in ascending order; returns null for an
    /// empty array.
    /// </summary>
    protected Calibration? CreateCalibration(float[] floats)
    {
        if( floats.Length > 0)
        {
            // The last value is the largest because the paste check rejects decreasing rows, so it
            // serves as maxVolume.
            float max = floats.Last();
            Calibration ret = new Calibration();
            ret.Header.units = G808Cal.VolumeUnits.custom;
            ret.Header.decPoint = 0;
            ret.Header.length = (ushort)floats.Length;
            ret.Header.tableOffset = 0;
            ret.Header.levelMode = G808Cal.LevelMode.Unknown;
            ret.Header.maxVolume = max;

            // Picks how many decimals fit the largest value into four display digits: for example,
            // a max of 57.3 gives 2, and 2500 gives 0.
            int decToUse = -1;
            if (max < 10)
                decToUse = 3;
            else if (max < 100)
                decToUse = 2;
            else if (max < 1000)
                decToUse = 1;
            else
                decToUse = 0;

            foreach (float f in floats)
            {
                string disp = "";
                
                // Set inside the loop but always to the same value, so the header ends with
                // decToUse.
                ret.Header.decPoint = (ushort)decToUse;
                if (decToUse > 0)
                {
                    disp = f.ToString(G808BT3Sys.G800Gauge.FloatDisplayFormat[decToUse]);
                    // The decimal point is dropped and the digits padded to four characters, the
                    // display field width used here.
                    disp = disp.Replace(".", "").PadLeft(4);
                }
                else
                {
                    // With no decimals the value is truncated to an integer, so 12 becomes "  12"
                    // and 12345 keeps only its last four digits, "2345".
                    int iv = (int)f;
                    disp = iv.ToString();
                    if (disp.Length <= 4)
                    {
                        disp = disp.PadLeft(4);
                    }
                    else
                    {
                        int idx = disp.Length - 4;
                        disp = disp.Substring(idx);
                    }
                }

                G808Cal.Calibration.Point pt = new Calibration.Point
                {
                    Value = f,
                    Display = disp
                };
                ret.Points.Add( pt );
            }
            return ret;
        }
        return null;
    }

    private void G800CalUi_Loaded(object? sender, EventArgs e)
    {
        // Windows only: pins the list's requested height to the height it first received.
        table.HeightRequest = table.Height;
    }

    /// <summary>
    /// Moves the selection mark to point and scrolls it to the centre without animation; null or
    /// the already selected point is ignored.
    /// </summary>
    protected void highLightPointInTable(CalPointDisplayG800 point)
    {
        if (point != null && point != selected)
        {
            if (selected != null)
                selected.IsSelected = false;

            selected = point;
            selected.IsSelected = true;

            table.ScrollTo(selected, null /* group */, ScrollToPosition.Center, false);
        }
    }

    private void SliderRightButton_Clicked(object? sender, EventArgs e)
    {
        if (table.ItemsSource is List<CalPointDisplayG800> list)
        {
            // Acts only when the current selection is in the list; the throwaway point used when
            // nothing is selected is never in it, so IndexOf returns -1.
            if (list.IndexOf(selected ?? new CalPointDisplayG800("", "")) > -1)
            {
                // The Slider keeps Value inside its range, so at the last row the index does not
                // move past Maximum.
                offsetSlider.Value += 1;
                var point = list[(int)offsetSlider.Value];
                highLightPointInTable(point);
            }
        }
    }

    private void SliderLeftButton_Clicked(object? sender, EventArgs e)
    {
        if (table.ItemsSource is List<CalPointDisplayG800> list)
        {
            if (list.IndexOf(selected ?? new CalPointDisplayG800("", "")) > -1)
            {
                offsetSlider.Value -= 1;
                var point = list[(int)offsetSlider.Value];
                highLightPointInTable(point);
            }
        }
    }


    private void ClearButton_Clicked(object? sender, EventArgs e)
    {
        calibration[tankIdx] = null!;
        calibrationToUI( calibration[tankIdx]);
    }

    protected void setCalibrationBusy( bool val)
    {
        // Disabling controlLayout blocks user input while IsBusy is true.
        this.IsBusy = val;
        controlLayout.IsEnabled = !val;
    }

    /// <summary>
    /// Converts a row index into a level text in hundredths of an inch. Sixth: row 6 gives 96+3+1 =
    /// 100, shown as "1.00\"". Third: row 3 gives 99+1 = 100. Quarter: row 1 gives 25, shown as
    /// "0.25\"". Tenth: row 1 gives "0.10\"". Any other mode returns the bare row index.
    /// </summary>
    protected string getLevel(G808Cal.LevelMode mode, int level)
    {
        int l = 0;
        switch (mode)
        {
            case G808Cal.LevelMode.Sixth:
                l = (level * 16) + (level/2) + (level/6);
                break;

            case G808Cal.LevelMode.Third:
                l = (level * 33) + (level/3);
                break;

            case G808Cal.LevelMode.Quarter:
                l = level * 25;
                break;

            case G808Cal.LevelMode.Tenth:
                l = level * 10;
                break;

            default:
                return level.ToString();
        }
        return (l /100.0f).ToString("0.00") + "\"";
    }

    protected void calibrationToUI(G808Cal.Calibration? cal)
    {
        if (cal != null)
        {
            // Tank numbers are shown one-based.
            this.title.Text = $"Tank {tankIdx + 1} Calibration Table";
            tableLabelEntry.Text = cal.Header.label;
            unitsPicker.Items = units;
            levelPicker.Items = levels;
            unitsPicker.Selected = (int)cal.Header.units;
            levelPicker.Selected = (int)cal.Header.levelMode;
            progress.Progress = 1f;
            saveButton.IsVisible = true;
            writeButton.IsVisible = true;
            clearButton.IsVisible = true;
            copyButton.IsVisible = true;
            pasteButton.IsVisible = false;
            // Write always starts disabled after a load; RTUpdate or a level change enables it
            // once the bar state matches.
            writeButton.IsEnabled = false;

            var c = cal.Points.Count;
            CalPointDisplayG800[] d = new CalPointDisplayG800[c];
            for (int i = 0; i < c; i++)
            {
                string level = getLevel(cal.Header.levelMode, i);
                string volume = cal.Points[i].Value.ToString("0.000");

                d[i] = new CalPointDisplayG800(level, volume);
            }
            // Removing the handlers before adding them keeps exactly one subscription however
            // often a table is loaded.
            offsetSlider.ValueChanged -= OffsetSlider_ValueChanged;
            offsetSlider.DragCompleted -= OffsetSlider_DragCompleted;
            offsetSlider.ValueChanged += OffsetSlider_ValueChanged;
            offsetSlider.DragCompleted += OffsetSlider_DragCompleted;

            var offset = cal.Header.tableOffset;
            // Maximum is set before Value so the new offset is not clamped by the previous table's
            // range; Points[offset] requires the header offset to be below the row count.
            offsetSlider.Maximum = cal.Header.length - 1;
            offsetSlider.Value = offset;
            offsetLabel.Text = "Offset: " + cal.Points[offset].Value.ToString("0.00") + " " + units[(int)cal.Header.units];

            var pts = new List<CalPointDisplayG800>( d );
            table.ItemsSource = pts;
            var p = pts[offset];
            // Marks the offset row and scrolls it into view.
            highLightPointInTable(p);
        }
        else
        {
            title.Text = $"Tank {tankIdx + 1}: No calibration loaded";
            tableLabelEntry.Text = "No calibration loaded";
            unitsPicker.Items = null;
            levelPicker.Items = null;
            progress.Progress = 0f;
            saveButton.IsVisible = false;
            writeButton.IsVisible = false;
            clearButton.IsVisible = false;
            copyButton.IsVisible = false;
            pasteButton.IsVisible = true;

            table.ItemsSource = null;
            // Slider handlers are removed before the slider is reset, so they never index the
            // points of a missing table.
            offsetSlider.ValueChanged -= OffsetSlider_ValueChanged;
            offsetSlider.DragCompleted -= OffsetSlider_DragCompleted;
            offsetSlider.Value = 0;
            offsetSlider.Maximum = 0;
            offsetLabel.Text = "Offset";
        }
    }

    private void OffsetSlider_DragCompleted(object? sender, EventArgs e)
    {
        if (table.ItemsSource is List<CalPointDisplayG800> list)
        {
            var v = (int)offsetSlider.Value;
            // The slider value is truncated to the row index to highlight.
            var point = list[v];
            highLightPointInTable(point);
        }
    }

    private void OffsetSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        var new_val = (int)e.NewValue;
        var old_val = (int)e.OldValue;

        // Compares the truncated integer values, so only a move onto another row updates the
        // label.
        if (new_val != old_val)
        {
            var cal = calibration[tankIdx];
            if (cal != null)
            {
                offsetLabel.Text = "Offset: " + cal.Points[new_val].Value.ToString("0.00") + " " + units[(int)cal.Header.units];
            }
        }
    }

    /// <summary>
    /// Switches the view to another tank's stored table; throws while a read or write is running.
    /// </summary>
    public void SetTank(int id_)
    {
        if (!IsBusy)
        {
            tankIdx = id_;
            calibrationToUI(calibration[tankIdx]);
        }
        else
            throw new InvalidOperationException("Calibration is busy");
    }

    public void RTUpdate(G808BT3Sys.RTPacketV1 p)
    {
        var e = p.BarState_Selected;
        // The raw bar state is checked against the enum, and any undefined value is stored as
        // Init.
        if (Enum.IsDefined(typeof(G808BT3Sys.SBar.State), e))
            barState = (G808BT3Sys.SBar.State)e;
        else
            barState = G808BT3Sys.SBar.State.Init;

        if (tankIdx > -1)
        {
            var cal = calibration[tankIdx];
            if (cal != null && LevelModeToState.ContainsKey(cal.Header.levelMode))
            {
                // A TE bar counts as TX, because TE and TX share the Quarter mode's entry; Write
                // is enabled only when the mode's required state matches.
                barState = (barState == G808BT3Sys.SBar.State.TE) ? G808BT3Sys.SBar.State.TX : barState;
                writeButton.IsEnabled = LevelModeToState[cal.Header.levelMode] == barState;
            }
        }
    }
}
