namespace TransportApp
{
    /// <summary>
    /// A tri-state LED indicator view that displays a colored LED with a text label.
    /// </summary>
    public partial class TriStateLed : ContentView
    {
        public enum State { Ok, Tripped, Disabled, Latched };

        /// <summary>
        /// Gets or sets the text displayed next to the LED indicator.
        /// </summary>
        public string Text { get { return label.Text; } set { label.Text = value; } }

        /// <summary>
        /// Gets or sets the current state of the LED indicator.
        /// </summary>
        public State state { get => (State)GetValue(stateProperty); set => SetValue(stateProperty, value); }
        public static readonly BindableProperty stateProperty =
            BindableProperty.Create("state", typeof(State), typeof(TriStateLed), State.Ok, BindingMode.TwoWay,
                propertyChanged: OnStateChanged);

        private static void OnStateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            TriStateLed? led = bindable as TriStateLed;
            if (led != null && newValue is State state)
            {
                switch (state)
                {
                    case State.Disabled:
                        led.led.Background = Brush.Gray;
                        break;
                    case State.Latched:
                        led.led.Background = Brush.Orange;
                        break;
                    case State.Ok:
                        led.led.Background = Brush.Lime;
                        break;
                    case State.Tripped:
                        led.led.Background = Brush.OrangeRed;
                        break;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the TriStateLed control.
        /// </summary>
        public TriStateLed()
        {
            InitializeComponent();

            state = State.Disabled;
        }
    } //end TriStateLED
}
