/*
 * Edits one tank's alarm setpoints in a shared Settings object and mirrors live gauge packets onto
 * the same sliders. The constructor wires the slider, button and selector events. Each slider
 * handler writes either its value or, when given int.MinValue, its edge flag into Settings at
 * WorkingIndex, and raises SetPointsChanged for value writes. UpdateSetpoints picks the tank: it
 * detaches the slider handlers, loads that tank's stored values into the controls, then reattaches
 * them so the loading assignments do not run the handlers. RTUpdate only refreshes labels, LEDs
 * and readouts.
 */
using System;

namespace TransportApp;

public partial class G800SettingsUI : ContentView
{
    /// <summary>
    /// Chooses which entry of Settings.Alarms and of the four edge arrays the slider handlers write
    /// to; UpdateSetpoints sets it.
    /// </summary>
    public int WorkingIndex { get; set; }

    public G808BT3Sys.SettingsStruct Settings { get; set; } = new G808BT3Sys.SettingsStruct();

    G808BT3Sys.AlarmsStruct setpoints = new G808BT3Sys.AlarmsStruct();

    /// <summary>
    /// These read the slider positions directly, not the stored values in Settings.
    /// </summary>
    public int ShutdownPointer { get { return shutdownSlider.Value; } }
    public int WarningPointer { get { return warningSlider.Value; } }
    public int ResetPointer { get { return resetSlider.Value; } }

    /// <summary>
    /// Within this class, only the two button handlers set these, and always to true.
    /// </summary>
    public bool RiseOverride { get; set; }
    public bool WarningOverride { get;set; }
    public bool TemperatureOverride { get;set; }
    public G808BT3Sys.G800Gauge Gauge {  get; protected set; }

    /// <summary>
    /// Raised after each slider value write, each override button press, and once per
    /// UpdateSetpoints; the null-conditional invoke makes having no subscriber harmless.
    /// </summary>
    public Action SetPointsChanged;

    public G800SettingsUI(G808BT3Sys.G800Gauge gauge_)
	{
		InitializeComponent();
        Gauge = gauge_;
        resetSlider.ValueChanged += ResetSlider_ValueChanged;
        warningSlider.ValueChanged += WarningSlider_ValueChanged;
        shutdownSlider.ValueChanged += ShutdownSlider_ValueChanged;
        temperatureSlider.ValueChanged += TemperatureSlider_ValueChanged;
        riseButton.Clicked += RiseButton_Clicked;
        warningButton.Clicked += WarningButton_Clicked;

        unitsSelector.SelectionChanged += UnitsSelector_SelectionChanged;
        writeButton.Clicked += WriteButton_Clicked;
    }

    private async void WriteButton_Clicked(object sender, EventArgs e)
    {
        // Whatever string SaveSettings returns becomes the alert body; no alert is shown when
        // AppX.Page is null, and the alert is not awaited.
        string errorString = await Gauge.SaveSettings();
        AppX.Page?.DisplayAlertAsync("Save Dialog",errorString, "OK");
    }

    private void UnitsSelector_SelectionChanged(object sender, int e)
    {
        // Index 1 means Fahrenheit; any other index, including 0, clears the flag.
        Settings.Fahrenheit = e == 1;
    }

    private void WarningButton_Clicked(object sender, EventArgs e)
    {
        WarningOverride = true;
        SetPointsChanged?.Invoke();
    }

    private void RiseButton_Clicked(object sender, EventArgs e)
    {
        RiseOverride = true;
        SetPointsChanged?.Invoke();
    }

    private void TemperatureSlider_ValueChanged(object sender, int e)
    {
        // int.MinValue signals that only the edge setting changed, so the value is left untouched.
        if (e > int.MinValue)
        {
            // Stored in hundredths: a slider value of 25 becomes 2500 and the readout "25.00 C".
            Settings.Alarms[WorkingIndex].Temperature = e * 100;
            temperatureSlider.VolumeString = e.ToString() + ".00 C";
            SetPointsChanged?.Invoke();
        }
        else
        {
            Settings.TemperatureEdgeAbove[WorkingIndex] = temperatureSlider.AboveEdge;
        }
    }

    private void ShutdownSlider_ValueChanged(object sender, int e)
    {
        if (e > int.MinValue)
        {
            Settings.Alarms[WorkingIndex].Overflow = e;
            SetPointsChanged?.Invoke();
        }
        else
        {
            Settings.ShutdownEdgeAbove[WorkingIndex] = shutdownSlider.AboveEdge;
        }
    }

    private void WarningSlider_ValueChanged(object sender, int e)
    {
        if (e > int.MinValue)
        {
            Settings.Alarms[WorkingIndex].Warning = e;
            SetPointsChanged?.Invoke();
        }
        else
        {
            Settings.WarningEdgeAbove[WorkingIndex] = warningSlider.AboveEdge;
        }
    }

    private void ResetSlider_ValueChanged(object sender, int e)
    {
        if (e > int.MinValue)
        {
            Settings.Alarms[WorkingIndex].Reset = e;
            SetPointsChanged?.Invoke();
        }
        else
        {
            Settings.ResetEdgeAbove[WorkingIndex] = resetSlider.AboveEdge;
        }
    }

    public void RTUpdate(G808BT3Sys.RTPacketV1 p)
    {
        // The packet's selected tank drives the display, independent of WorkingIndex.
        int index = p.SelectedTankRemote;

        tankLabel.Text = p.GetExtendedInformationStringX(index);

        // A bar mismatch turns the label red; text colour changes only under the dark theme.
        if (p.BarMismatch[p.SelectedTankRemote])
        {
            tankLabel.Background = Colors.Red;

            if (Application.Current?.RequestedTheme == AppTheme.Dark)
            {
                tankLabel.TextColor = Colors.White;
            }
        }
        else
        {
            tankLabel.Background = Colors.Transparent;
            if (Application.Current?.RequestedTheme == AppTheme.Dark)
            {
                tankLabel.TextColor = Colors.Black;
            }
        }

        // The raw unit number is shown as its G808Cal.VolumeUnits name.
        unitsLabel.Text = ((G808Cal.VolumeUnits)p.VolumeUnits[index]).ToString();
        // Level text is computed from the current slider positions, so it follows the user's
        // edits.
        resetSlider.LevelString = p.GetLevelStringWithoutBarState(resetSlider.Value, index);
        resetSlider.VolumeString = p.ResetVolume.ToString("0.00");

        warningSlider.LevelString = p.GetLevelStringWithoutBarState(warningSlider.Value, index);
        warningSlider.VolumeString = p.WarningVolume.ToString("0.00");

        shutdownSlider.LevelString = p.GetLevelStringWithoutBarState(shutdownSlider.Value, index);
        shutdownSlider.VolumeString = p.OverflowVolume.ToString("0.00");

        riseLed.IsActive = p.RiseAlarm_SS_Selected; 
        warningLed.IsActive = p.WarningAlarm_Horn_Selected;
        overflowLed.IsActive = p.OverflowAlarm_SS_Selected;
        temperatureLed.IsActive = p.TemperatureAlarm_SS_Selected;
    }

    protected void sliderFilter()
    {

    }

    public void UpdateSetpoints(int index)
    {
        // index must be valid for Alarms and every edge array.
        G808BT3Sys.AlarmsStruct alarm = Settings.Alarms[index];
        WorkingIndex = index;
        resetSlider.ValueChanged -= ResetSlider_ValueChanged;
        warningSlider.ValueChanged -= WarningSlider_ValueChanged;
        shutdownSlider.ValueChanged -= ShutdownSlider_ValueChanged;
        temperatureSlider.ValueChanged -= TemperatureSlider_ValueChanged;

        resetSlider.Value = alarm.Reset;
        warningSlider.Value = alarm.Warning;
        shutdownSlider.Value = alarm.Overflow;
        // Integer division truncates: a stored 2550 loads as 25, and is saved back as 2500 if the
        // slider later changes.
        temperatureSlider.Value = alarm.Temperature / 100;

        resetSlider.SetAboveEdge(Settings.ResetEdgeAbove[WorkingIndex]);
        warningSlider.SetAboveEdge(Settings.WarningEdgeAbove[WorkingIndex]);
        shutdownSlider.SetAboveEdge(Settings.ShutdownEdgeAbove[WorkingIndex]);
        temperatureSlider.SetAboveEdge(Settings.TemperatureEdgeAbove[WorkingIndex]);

        temperatureSlider.VolumeString = temperatureSlider.Value.ToString() + ".00 C";
        // Subscribers are notified once for the whole load rather than once per slider.
        SetPointsChanged?.Invoke();

        resetSlider.ValueChanged += ResetSlider_ValueChanged;
        warningSlider.ValueChanged += WarningSlider_ValueChanged;
        shutdownSlider.ValueChanged += ShutdownSlider_ValueChanged;
        temperatureSlider.ValueChanged += TemperatureSlider_ValueChanged;
        // Uses the same 0/1 mapping as UnitsSelector_SelectionChanged.
        unitsSelector.Value = (Settings.Fahrenheit==true)? 1 : 0;

    }
}
