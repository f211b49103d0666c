/*
 * Shows a coloured LED whose state is a bindable property, so XAML bindings or code can set it.
 * Each change runs OnStateChanged, which maps Ok to lime, Latched to orange, Tripped to orange-red
 * and Disabled to gray.
 */
using static TransportApp.TriStateLed;

namespace TransportApp
{

    public partial class SimpleLed : ContentView
    {

        public static readonly BindableProperty stateProperty =
                BindableProperty.Create(nameof(state), typeof(TriStateLed.State),
                                        typeof(TriStateLed), TriStateLed.State.Ok,
                                        propertyChanged: OnStateChanged);
        public TriStateLed.State state
        {
            get => (TriStateLed.State)GetValue(stateProperty);
            set => SetValue(stateProperty, value);
        }
        private static void OnStateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = bindable as SimpleLed;
            // The callback does nothing unless the bindable object is a SimpleLed.
            if (target != null)
                if (newValue is TriStateLed.State ledState)
                {
                    switch (ledState)
                    {
                        case TriStateLed.State.Ok:
                            target.led.Background = Brush.Lime;

                            break;

                        case TriStateLed.State.Latched:
                            target.led.Background = Brush.Orange;
                            break;

                        case TriStateLed.State.Tripped:
                            target.led.Background = Brush.OrangeRed;
                            break;

                        case TriStateLed.State.Disabled:
                            target.led.Background = Brush.Gray;
                            break;
                    }
                }
        }
        public SimpleLed()
        {
            InitializeComponent();
            // The property defaults to Ok, and the change callback does not fire for that default.
            // Setting Disabled here therefore triggers the callback and paints the LED gray. This
            // must come after InitializeComponent so that led exists.
            state = State.Disabled;
        }
    }
}
