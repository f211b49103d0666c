/*
 * A .NET MAUI view that shows a status light with a caption. Setting the nullable IsActive
 * bindable property recolors the named border: lime for true, orange-red for false and gray for
 * null. LedText writes straight into the caption label.
 */
using Microsoft.Maui.Controls;

namespace TransportApp;

public partial class LedIndicator : ContentView
{
    public static readonly BindableProperty IsActiveProperty = BindableProperty.Create("IsActive", typeof(bool?), typeof(LedIndicator), false, BindingMode.OneWay, null, OnIsActiveChanged);

    public bool? IsActive
    {
        get => (bool?)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    private static void OnIsActiveChanged(BindableObject bindable, object oldValue, object newValue)
    {
        LedIndicator target = (LedIndicator)bindable;
        switch ((bool?)newValue)
        {
            case true:
                target.border.Background = Brush.Lime;
                break;

            case false:
                target.border.Background = Brush.OrangeRed;
                break;

            default:
                target.border.Background = Brush.Gray;
                break;
        }
    }

    public string LedText
    {
        // The value is not stored anywhere else, so the property has no getter.
        set => captionLabel.Text = value;
    }

    public LedIndicator()
    {
        // This must run before IsActive or LedText is set, because both dereference the border and
        // captionLabel fields it creates.
        InitializeComponent();
    }
}
