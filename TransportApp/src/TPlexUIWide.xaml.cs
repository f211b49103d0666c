/*
 * Wraps a TPlexUI inside a wider layout. The constructor hosts it in panel0, and Port, SaveKey and
 * Close pass straight through to it. Its ConnectionClosed is re-raised with this wrapper as
 * sender. When loaded, and on each orientation change, panel1 and panel2 go to the inner view and
 * the grid columns and size are reset.
 */
using G818Sys;
using ISerialMP;
using System.Diagnostics.CodeAnalysis;

namespace TransportApp;

public partial class TPlexUIWide : ContentView, IGauge
{
    public TPlexUI SmallUI { get; protected set; }
    public ISerial Port { get { return SmallUI.Port; } }
    public ushort SaveKey { get => SmallUI.SaveKey; set => SmallUI.SaveKey = value; }

    public void Close()
    {
        SmallUI.Close();
    }

    public TPlexUIWide(EmbeddedModel m)
    {
        InitializeComponent();
        SmallUI = new TPlexUI(m);
        panel0.Content = SmallUI;
        Loaded += TPlexUIWide_Loaded;
        SmallUI.ConnectionClosed += SmallUI_DeviceClosed;
    }

    private void TPlexUIWide_Loaded(object? sender, EventArgs e)
    {
        DisplayInfo mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
        ChangeOrientation(mainDisplayInfo.Orientation == DisplayOrientation.Landscape);
    }

    private void SmallUI_DeviceClosed(object? sender, EventArgs e)
    {
        ConnectionClosed?.Invoke(this, e);
    }

    public event EventHandler ConnectionClosed;

    public void ChangeOrientation(bool landscape)
    {
        SmallUI.GiveUpPanels(landscape, panel1, panel2);
        mainGrid.ColumnDefinitions[0].Width = new GridLength(3, GridUnitType.Star);
        // In portrait the two side columns become fixed at 3 units, so they almost vanish.
        mainGrid.ColumnDefinitions[1].Width = new GridLength(3, landscape ? GridUnitType.Star : GridUnitType.Absolute);
        mainGrid.ColumnDefinitions[2].Width = new GridLength(3, landscape ? GridUnitType.Star : GridUnitType.Absolute);
        // Without a VisualElement parent the size and panel visibility stay unchanged.
        if (Parent is VisualElement parent)
        {
            // A 1000×600 parent gives h=600 and w=1000, so portrait requests 420 wide by 700 high.
            var h = Math.Min(parent.Width, parent.Height);
            var w = Math.Max(parent.Width, parent.Height);
            double width = h * 0.7;
            double height = w * 0.7;
            // A value of -1 clears the size request in landscape.
            WidthRequest = landscape ? -1 : width;
            HeightRequest = landscape ? -1 : height;
            Scale = landscape ? 1.0f : 1.30f;
            panel1.IsVisible = landscape;
            panel2.IsVisible = landscape;
        }
    }
}
