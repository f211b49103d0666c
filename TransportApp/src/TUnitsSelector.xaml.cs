using Microsoft.Maui.Controls;

namespace TransportApp
{
    /// <summary>
    /// A temperature units selector control that displays a group of radio buttons
    /// for selecting between Celsius, Fahrenheit, and optionally Kelvin units.
    /// </summary>
    public partial class TUnitsSelector : ContentView
    {
        private SQRadioButton[] radios;
        private int selected;

        /// <summary>
        /// Gets or sets the currently selected temperature unit index.
        /// </summary>
        public int Value
        {
            get => selected;
            set
            {
                selected = value;
                radios[selected].IsChecked = true;
            }
        }

        /// <summary>
        /// Occurs when the selected temperature unit changes.
        /// </summary>
        public event EventHandler<int>? SelectionChanged;

        /// <summary>
        /// Initializes a new instance of the TUnitsSelector control.
        /// Sets up the radio button group and wires up selection change handlers.
        /// </summary>
        public TUnitsSelector()
        {
            InitializeComponent();

            radios = new SQRadioButton[] { cRadio, fRadio, kRadio };
            cRadio.Group = new SQRadioButton[] { fRadio, kRadio };
            fRadio.Group = new SQRadioButton[] { kRadio, cRadio };
            kRadio.Group = new SQRadioButton[] { cRadio, fRadio };

            // Initialize values
            cRadio.Value = 0;
            fRadio.Value = 1;
            kRadio.Value = 2;

            cRadio.CheckedChanged += Radio_CheckedChanged;
            fRadio.CheckedChanged += Radio_CheckedChanged;
            kRadio.CheckedChanged += Radio_CheckedChanged;

            radios[selected].IsChecked = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Kelvin option is visible.
        /// </summary>
        public bool ShowKelvin
        {
            get => kRadio.IsVisible;
            set => kRadio.IsVisible = value;
        }

        private void Radio_CheckedChanged(object? sender, CheckedChangedEventArgs e)
        {
            if (sender is SQRadioButton radio && radio.IsChecked)
            {
                int value = radio.Value;

                if(selected != value)
                {
                    selected = value;
                    SelectionChanged?.Invoke(this, value);
                }
            }
        }
    }
}
