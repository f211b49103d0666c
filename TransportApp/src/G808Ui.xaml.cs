/*
 * Shows a connected gauge's tanks, alarm indicators and a switchable settings, calibration or log
 * panel, and keeps them in step with the gauge. Real-time packets from the gauge update the tank
 * captions and alarm lights, then go on to the log, settings and calibration panels. The selected
 * tank's 1-based ID becomes the gauge's 0-based SelectedTankPointer. When the port reports a lost
 * connection, the view stops listening, closes the gauge and raises ConnectionClosed.
 */
using System.Diagnostics;
using G808BT3Sys;
using ISerialMP;

namespace TransportApp;

public partial class G808Ui : ContentView, IGauge
{
    private Button selectedButton;
    private const string baseUrl = "http://telemetry.example/gauge_reading";
    private static readonly HttpClient client = new HttpClient();
    private Stopwatch httpTimer = new Stopwatch();
    private List<TankUI> tanks = new List<TankUI>();
    /// <summary>
    /// Column for each tank, indexed by channel; the gauge's Channels must not exceed this table's
    /// length.
    /// </summary>
    private static readonly byte[] tankColumns = new byte[] { 0, 2, 0, 2, 0, 2 };
    private TankUI? selectedTank;

    public G808BT3Sys.G800Gauge Gauge { get; protected set; }
    public G800CalUi CalUi { get; protected set; }
    public G800LogUi LogUi { get; protected set; }
    public G800SettingsUI SettingsUI { get; protected set; }

    public event EventHandler? ConnectionClosed;

    protected void onConnectionClosed()
    {
        ConnectionClosed?.Invoke(this, EventArgs.Empty);
    }

    public ISerial Port
    {
        get
        {
            return Gauge.port;
        }
    }

    public ushort SaveKey
    {
        get
        {
            return Gauge.SaveKey;
        }
        set
        {
            Gauge.SaveKey = value;
        }
    }

    /// <summary>
    /// Takes calibration and log panels made by the caller. On wide screens the three tab buttons
    /// are hidden, so the settings panel stays in place.
    /// </summary>
    public G808Ui(G808BT3Sys.G800Gauge gauge_, G800CalUi calui_, G800LogUi logui_)
    {
        InitializeComponent();
        Gauge = gauge_;
        LogUi = logui_;
        CalUi = calui_;
        Port.ConnectionChanged += Port_ConnectionChanged;
        serialNumber.Text = "SN: " + Gauge.SerialNumber.ToString("D6");
        versionLabel.Text = Gauge.Version;
        selectedButton = calButton;
        Loaded += G808Ui_Loaded;

        SettingsUI = new G800SettingsUI(Gauge);
        multiPanel.Content = SettingsUI;

        SettingsUI.Settings = Gauge.Settings;
        SettingsUI.SetPointsChanged += sliderUpdated;

        if (!AppX.WideScreen)
        {
            confButton.Clicked += Button_Clicked;
            calButton.Clicked += Button_Clicked;
            logButton.Clicked += Button_Clicked;
            tabGrid.IsVisible = true;
        }
        else
        {
            confButton.IsVisible = false;
            calButton.IsVisible = false;
            logButton.IsVisible = false;
        }
    }

    /// <summary>
    /// Builds its own calibration and log panels from the gauge. On wide screens the whole tab grid
    /// is hidden instead.
    /// </summary>
    public G808Ui(G808BT3Sys.G800Gauge gauge_)
    {
        InitializeComponent();
        Gauge = gauge_;
        Port.ConnectionChanged += Port_ConnectionChanged;
        serialNumber.Text = "SN: " + Gauge.SerialNumber.ToString("D6");
        versionLabel.Text = Gauge.Version;
        selectedButton = calButton;
        Loaded += G808Ui_Loaded;

        CalUi = new G800CalUi(Gauge);
        LogUi = new G800LogUi(Gauge);

        SettingsUI = new G800SettingsUI(Gauge);
        SettingsUI.Settings = Gauge.Settings;
        SettingsUI.SetPointsChanged += sliderUpdated;
        multiPanel.Content = SettingsUI;

        if (!AppX.WideScreen)
        {
            confButton.Clicked += Button_Clicked;
            calButton.Clicked += Button_Clicked;
            logButton.Clicked += Button_Clicked;
            tabGrid.IsVisible = true;
        }
        else
        {
            tabGrid.IsVisible = false;
        }
    }

#pragma warning disable MVVMTK0045
    /// <summary>
    /// Pushes the settings panel's set points to the gauge for the selected tank. A null selection
    /// gives pointer 0, and tank ID 3 gives pointer 2.
    /// </summary>
    protected void sliderUpdated()
    {
        int p = selectedTank?.ID ?? 0;
        p -= p > 0 ? 1 : 0;
        Gauge.SelectedTankPointer = p;
        Gauge.ResetPointer = SettingsUI.ResetPointer;
        Gauge.WarningPointer = SettingsUI.WarningPointer;
        Gauge.OverflowPointer = SettingsUI.ShutdownPointer;
        Gauge.TemperaturePointer = 0;
        // Each override is copied and then cleared on the panel, so it reaches the gauge once, on
        // this ForceUpdate only.
        Gauge.Overrides[0] = SettingsUI.RiseOverride;
        SettingsUI.RiseOverride = false;
        Gauge.Overrides[1] = SettingsUI.WarningOverride;
        SettingsUI.WarningOverride = false;
        Gauge.Overrides[3] = SettingsUI.TemperatureOverride;
        SettingsUI.TemperatureOverride = false;
        Gauge.ForceUpdate();
    }
#pragma warning restore MVVMTK0045

    /// <summary>
    /// The tanks list must already hold Channels entries, because it is indexed by channel here.
    /// </summary>
    private void Gauge_RTUpdateReceived(object? sender, G808BT3Sys.RTPacketV1 e)
    {
        for (int i = 0; i < Gauge.Channels; i++)
        {
            tanks[i].Caption = e.BarMismatch[i] ? "Wrong Bar" : e.GetVolumeString(e.Volume[i], i);
        }

        permitLed.IsActive = e.RiseAlarm_SS;
        hornLed.IsActive = e.WarningAlarm_Horn;
        ssLed.IsActive = e.OverflowAlarm_SS;
        battLed.IsActive = e.TemperatureAlarm_SS;
        // A gauge without a PTO gets null, which leaves that LED in neither state.
        ptoLed.IsActive = Gauge.HasPto ? e.PtoState : null;

        // Writes the selected pointer again on every packet, using the same 1-based to 0-based
        // mapping as sliderUpdated.
        int p = selectedTank?.ID ?? 0;
        p -= p > 0 ? 1 : 0;
        Gauge.SelectedTankPointer = p;

        LogUi.AvailableLogs = e.AvailableLogs;
        SettingsUI.RTUpdate(e);
        CalUi.RTUpdate(e);
    }

    /// <summary>
    /// Only hooked up on narrow screens; any button other than conf or cal shows the log panel.
    /// </summary>
    private void Button_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            pickButton(button);
            if (button == confButton)
            {
                if (multiPanel.Content != SettingsUI)
                {
                    multiPanel.Content = SettingsUI;
                }
            }
            else if (button == calButton)
            {
                if (multiPanel.Content != CalUi)
                {
                    multiPanel.Content = CalUi;
                }
            }
            else
            {
                if (multiPanel.Content != LogUi)
                {
                    multiPanel.Content = LogUi;
                }
            }
        }
    }

    /// <summary>
    /// The previously selected button takes on the clicked button's current look. The clicked
    /// button then gets the theme highlight: black on dark themes, otherwise the LightFore
    /// resource, or white if that resource is missing.
    /// </summary>
    protected void pickButton(Button button)
    {
        if (button != selectedButton)
        {
            Color light = Colors.White;
            if (Application.Current!.Resources.TryGetValue("LightFore", out object? result))
            {
                light = (Color)result;
            }
            Color back = Application.Current!.RequestedTheme == AppTheme.Dark ? Colors.Black : light;
            Color fore = Application.Current!.RequestedTheme == AppTheme.Dark ? Colors.White : Colors.Black;
            Brush unselectedBackground = button.Background;
            Color unselectedTextColor = button.TextColor;
            selectedButton.Background = unselectedBackground;
            selectedButton.TextColor = unselectedTextColor;
            selectedButton = button;
            selectedButton.Background = back;
            selectedButton.TextColor = fore;
        }
    }

    /// <summary>
    /// Tanks are numbered from 1. The row only advances after a tank lands in a non-zero column, so
    /// a zero-column tank and the next one share a row.
    /// </summary>
    private void G808Ui_Loaded(object? sender, EventArgs e)
    {
        int row = 1;

        for (int i = 0; i < Gauge.Channels; i++)
        {
            int col = tankColumns[i];
            TankUI tui = new TankUI(i + 1);
            tanks.Add(tui);
            stateLayout.Add(tui, col, row);
            stateLayout.SetColumnSpan(tui, 2);
            tui.Tapped += Tank_Tapped;
            if (col > 0)
            {
                row++;
            }
        }

        // Gauge.SelectedTankPointer must be a valid index into tanks at this point.
        setSelectedTank(tanks[Gauge.SelectedTankPointer]);

        pickButton(confButton);

        // Subscribed only after the tanks exist, since the handler indexes them.
        Gauge.RTUpdateReceived += Gauge_RTUpdateReceived;

        httpTimer.Restart();
    }

    /// <summary>
    /// Ignored while calibration is busy, so the selection cannot change mid-calibration.
    /// </summary>
    protected void setSelectedTank(TankUI t)
    {
        if (!CalUi.IsBusy)
        {
            if (selectedTank != null)
            {
                selectedTank.IsSelected = false;
            }

            t.IsSelected = true;

            selectedTank = t;
            int c = selectedTank.ID - 1;
            // Clamps the pointer to 0 through Channels-1 and falls back to 0 otherwise. With 4
            // channels, ID 1 gives 0, and ID 7 gives 0.
            c = c > -1 ? c : 0;
            c = c < Gauge.Channels ? c : 0;
            Gauge.SelectedTankPointer = c;
            Gauge.ForceUpdate();

            SettingsUI.UpdateSetpoints(c);

            // The calibration panel receives ID-1 without the clamp above.
            CalUi.SetTank(t.ID - 1);
        }
    }

    private void Tank_Tapped(object? sender, EventArgs e)
    {
        if (sender is TankUI tui)
        {
            if (tui != selectedTank)
            {
                setSelectedTank(tui);
            }
        }
    }

    /// <summary>
    /// Marshals to the main thread because the handler touches UI state and raises an event that
    /// listeners may use to change the UI. Only a false result is acted on.
    /// </summary>
    private async void Port_ConnectionChanged(object? sender, OperationResult r)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (r.Result == false)
            {
                // Unsubscribed before closing, so no packets update the view during or after the
                // close.
                Gauge.RTUpdateReceived -= Gauge_RTUpdateReceived;
                httpTimer.Stop();
                await Gauge.Close();
                onConnectionClosed();
            }
        });
    }

    public void Close()
    {
        // The close is started but not awaited.
        Gauge?.Close();
    }

    public void ChangeOrientation(bool landscape)
    {
    }
}
