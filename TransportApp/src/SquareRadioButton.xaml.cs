/*
 * A square toggle view that is checked by tapping, shows its cursor element while checked, and
 * unchecks a linked partner so two of them act as a radio pair. The IsChecked setter updates
 * visuals and raises CheckedChanged, and a theme handler recolors stroke, cursor and background.
 */
namespace TransportApp;

public partial class SquareRadioButton : ContentView
{
    protected bool isChecked;

    public bool IsChecked
    {
        get { return isChecked; }
        set
        {
            var old = isChecked;
            isChecked = value;
            cursor.IsVisible = value;
            // Only checking clears the partner; setting it to false does not recurse, so two
            // buttons may name each other.
            if (Pair != null && value)
            {
                Pair.IsChecked = false;
            }
            var color = Application.Current.RequestedTheme == AppTheme.Dark ? Brush.Black : Brush.White;
            mainB.Background = value ? Brush.Transparent : color;
            // Re-tapping an already checked button raises no event.
            if (isChecked != old) CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(isChecked));
        }
    }


    public SquareRadioButton Pair { get; set; }

    public event EventHandler<CheckedChangedEventArgs> CheckedChanged;

    public SquareRadioButton()
    {
        InitializeComponent();
        var app = Application.Current;
        if (app == null)
        {
            return;
        }
        // Without an application, theme changes are never followed.
        app.RequestedThemeChanged += Current_RequestedThemeChanged;

    }

    private void Current_RequestedThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        if (e.RequestedTheme == AppTheme.Dark)
        {
            mainB.Stroke = Brush.White;
            cursor.Background = Brush.White;
            mainB.Background = isChecked ? Brush.Transparent : Brush.Black;
        }
        else
        {
            mainB.Stroke = Brush.Black;
            cursor.Background = Brush.Black;
            mainB.Background = isChecked ? Brush.Transparent : Brush.White;
        }
    }

    private void tapped(object sender, TappedEventArgs e)
    {
        // A tap can only check; unchecking comes through the partner.
        IsChecked = true;
    }
}
