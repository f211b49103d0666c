/*
 * A tappable view shows a number and a caption, dims or highlights itself by selection, and raises
 * Tapped for grid taps.
 */
namespace TransportApp;
public partial class TankUI : ContentView
{
    public int ID { get; protected set; }
    Brush backupBrush;

    public event EventHandler Tapped;

    public string Caption
    { 
        get => stateString.Text;
        set => stateString.Text = value;
    }

    public bool IsSelected
    {
        set
        {
            if (value)
            {
                tapBorder.Stroke = Brush.Red;
                tapBorder.StrokeThickness = 2;
                Opacity = 1;
            }
            else
            {
                tapBorder.Stroke = backupBrush;
                tapBorder.StrokeThickness = 1;
                Opacity = 0.5;
            }
        }
    }

    public TankUI(int id)
    {
        InitializeComponent();
        // Keep the stroke from the markup so that deselecting can restore it after selection set
        // it to red.
        backupBrush = tapBorder.Stroke;
        ID = id;
        tankNumber.Text = ID.ToString();
        Opacity = 0.5;
    }

    void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        // Taps from any sender other than a Grid are ignored.
        if (sender is Grid)
            Tapped?.Invoke(this, EventArgs.Empty);
    }
}
