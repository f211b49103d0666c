/*
 * Shows one gauge's main, calibration and log views side by side, creating the latter two first
 * because the main view takes them, and re-raising the main view's connection-closed event on the
 * main thread.
 */
namespace TransportApp;

public partial class G808UiWide : ContentView, IGauge
{
    G808Ui mainUI;
    G800CalUi calUi;
    G800LogUi logUi;

    public G808UiWide(G808BT3Sys.G800Gauge gauge_)
    {
        InitializeComponent();
        Gauge = gauge_;
        calUi = new G800CalUi(Gauge);
        logUi = new G800LogUi(Gauge);
        mainUI = new G808Ui(Gauge, calUi, logUi);
        mainUI.ConnectionClosed += MainUI_ConnectionClosed;

        mainPanel.Content = mainUI;
        secondPanel.Content = calUi;
        thirdPanel.Content = logUi;
    }

    public event EventHandler? ConnectionClosed;

    void MainUI_ConnectionClosed(object? sender, EventArgs e)
    {
        // Raised on the main thread so handlers may update UI; the returned task is not awaited.
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            ConnectionClosed?.Invoke(this, EventArgs.Empty);
        });
    }
    public void Close()
    {
        mainUI.Close();
    }

    public void ChangeOrientation(bool landscape)
    {
    }

    public G808BT3Sys.G800Gauge Gauge { get; protected set; }
    public ISerialMP.ISerial? Port => Gauge.port;

    /// <summary>
    /// Reads and writes pass straight through to the main view, which holds the value.
    /// </summary>
    public ushort SaveKey { get => mainUI.SaveKey; set => mainUI.SaveKey = value; }
}
