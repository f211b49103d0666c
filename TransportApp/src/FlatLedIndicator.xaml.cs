/*
 * A small rounded bar whose background shows a bindable on/off state: Lime when inactive and
 * OrangeRed when active.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls;



namespace TransportApp;

public partial class FlatLedIndicator : ContentView
{
    public static readonly BindableProperty IsActiveProperty = BindableProperty.Create(nameof(IsActive), typeof(bool), typeof(FlatLedIndicator), false, BindingMode.OneWay, null, OnIsActiveChanged);

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value); // triggers OnIsActiveChanged
    }

    private static void OnIsActiveChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var ledView = (FlatLedIndicator)bindable;
        var val = (bool)newValue;
        
        // The callback fires only on change, so the default false relies on the XAML's Lime to
        // show the inactive colour; the named border exists only after InitializeComponent.
        ledView.border.Background = val ? Brush.OrangeRed : Brush.Lime;
    }


    /// <summary>
    /// Flat Led Indicator.
    /// A Border so multiple can be stacked.
    /// </summary>
    public FlatLedIndicator()
    {
        
        InitializeComponent();
    }
}
