/*
 * A content view that pairs a slider (0 to 511 by default) with plus and minus step buttons and an
 * above/below radio pair. Moving the slider raises ValueChanged with the new integer value.
 * Checking a radio raises ValueChanged with int.MinValue instead, so listeners can tell a side
 * change from a value change. A static helper turns a level into an inch string, scaled by the
 * display mode SBar derives from the bar state and calibration mode.
 */
using G808BT3Sys;
using System.Diagnostics.CodeAnalysis;
using static G808BT3Sys.SBar;

namespace TransportApp;

public partial class SetpointSlider : ContentView
{
    /// <summary>
    /// Carries the new slider value, or int.MinValue when a radio becomes checked.
    /// </summary>
    public event EventHandler<int>? ValueChanged;
    public string Identifier { get => idLabel.Text; set => idLabel.Text = value; }

    public int Value { get => (int)slider.Value; set => slider.Value = value; }

    public string VolumeString { set => volumeLabel.Text = value; }
    public string LevelString { set => levelLabel.Text = value; }

    public int Min { get => (int)slider.Minimum; set => slider.Minimum = value; }
    public int Max { get => (int)slider.Maximum; set => slider.Maximum = value; }

    public bool AboveEdge { get => aboveRadio.IsChecked; }


    int sliderValue;

    public Mode LevelMode { get; protected set; }

    public SetpointSlider()
    {
        this.InitializeComponent();

        aboveRadio.Pair = belowRadio;
        belowRadio.Pair = aboveRadio;

        slider.Maximum = 511;
        slider.Minimum = 0;
        slider.ValueChanged += Slider_ValueChanged;

        minusButton.Clicked += MinusButton_Clicked;
        plusButton.Clicked += PlusButton_Clicked;

        LevelMode = Mode.Invalid;

        belowRadio.CheckedChanged += CheckedChanged;
        aboveRadio.CheckedChanged += CheckedChanged;
    }

    public void SetAboveEdge(bool val)
    {
        // Must prevent toggling of the value change event.
        belowRadio.CheckedChanged -= CheckedChanged;
        aboveRadio.CheckedChanged -= CheckedChanged;

        if (val)
            aboveRadio.IsChecked = true;
        else
            belowRadio.IsChecked = true;

        // Reattached only after the radio is set, so later user clicks raise events again.
        belowRadio.CheckedChanged += CheckedChanged;
        aboveRadio.CheckedChanged += CheckedChanged;
    }

    /// <summary>
    /// A switch may fire for both radios; only a sender that is now checked raises the event.
    /// </summary>
    void CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        var n = sender as SquareRadioButton;
        if (n != null && n.IsChecked)
            ValueChanged?.Invoke(this, int.MinValue);
    }

    /// <summary>
    /// Steps by one without passing Maximum; setting slider.Value then raises ValueChanged through
    /// Slider_ValueChanged.
    /// </summary>
    private void PlusButton_Clicked(object? sender, EventArgs e)
    {
        int newValue = (int)slider.Value;
        if(newValue < slider.Maximum)
        {
            newValue++;
            slider.Value = newValue;
        }
    }

    private void MinusButton_Clicked(object? sender, EventArgs e)
    {
        int newValue = (int)slider.Value;
        if (newValue > slider.Minimum)
        {
            newValue--;
            slider.Value = newValue;
        }
    }

    protected void setNewValue(int newValue)
    {
        sliderValue = newValue;
        ValueChanged?.Invoke(this, sliderValue);
    }
    /// <summary>
    /// Example: level 12 in XD mode gives 192 + 6 + 2 = 200 hundredths, returned as 2.00". For
    /// Invalid, the unscaled level is returned between asterisks, and any other mode returns its
    /// name.
    /// </summary>
    protected static string GetLevelString(int level, int calMode, int barState)
    {
        int hundredths = level;
        switch (SBar.GetDisplayMode(barState, calMode))
        {
            case SBar.DisplayMode.TX:
                hundredths = level * 25;
                break;
            case SBar.DisplayMode.XD:
                hundredths = (level * 16) + (level / 2) + (level / 6);
                break;
            case SBar.DisplayMode.X:
                hundredths = (level * 33) + (level / 3);
                break;
            case SBar.DisplayMode.HX:
                hundredths = level * 10;
                break;
            case SBar.DisplayMode.Invalid:
                return "* " + hundredths.ToString() + " *";
            default:
                return SBar.GetDisplayMode(barState, calMode).ToString();
        }
        return (hundredths / 100.0f).ToString("0.00") + "\"";
    }

    private void Slider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Both values are cast to int, so a move that stays within the same whole number raises no
        // event.
        int newValue = (int)e.NewValue;
        int oldValue = (int)e.OldValue;

        if (newValue != oldValue)
        {
            setNewValue(newValue);
        }
    }
}
