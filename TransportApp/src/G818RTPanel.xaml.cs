/*
 * Shows live readings from a packet assigned to the bindable Update property: volume, level, 4–20
 * mA current, temperature, serial text and a row of tri-state LEDs. Setting Update raises
 * OnUpdateChanged, which picks an updatePanel overload by the packet's runtime type. Both
 * overloads share the formatting helpers and the static lookup tables at the end of the class.
 */
using G818Sys;

namespace TransportApp
{
    public partial class G818RTPanel : ContentView
    {
        public BLEPacket Update
        {
            get { return (BLEPacket)GetValue(UpdateProperty); }
            set { SetValue(UpdateProperty, value); }
        }

        /// <summary>
        /// Each new value assigned to Update runs OnUpdateChanged; the default is null.
        /// </summary>
        public static readonly BindableProperty UpdateProperty =
            BindableProperty.Create(
                propertyName: nameof(Update),
                returnType: typeof(BLEPacket),
                declaringType: typeof(G818RTPanel),
                defaultValue: null,
                propertyChanged: OnUpdateChanged
            ) ;

        private static void OnUpdateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // RTUpdatePacket is tested before BLEPacket, so a value matching both takes the
            // RTUpdatePacket overload; null matches neither and leaves the panel as it was.
            if (newValue is RTUpdatePacket p)
                ((G818RTPanel)bindable).updatePanel(p);
            else if (newValue is BLEPacket bleP) { ((G818RTPanel)bindable).updatePanel(bleP); }
        }
        public G818RTPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Inputs is only checked against zero, so any non-empty list must hold at least eight
        /// entries or the indexing throws.
        /// </summary>
        void updatePanel(BLEPacket p)
        {
            updateVolume(p.Volume, p.GetVolumeUnitsString(), p.Level);
            Set4to20mA(p.in4to20);
            tempLabel.Text = p.GetTemperatureString();

            snLabel.Text = "SN: " + p.Serial;
            if (p.Inputs.Count > 0)
            {
                // Inputs map in reverse: index 7 drives lv1 and index 0 drives tp, each value cast
                // straight to an LED state.
                lv1.state = (TriStateLed.State)p.Inputs[7];
                lv2.state = (TriStateLed.State)p.Inputs[6];
                lv3.state = (TriStateLed.State)p.Inputs[5];
                vv1.state = (TriStateLed.State)p.Inputs[4];
                vv2.state = (TriStateLed.State)p.Inputs[3];
                vv3.state = (TriStateLed.State)p.Inputs[2];
                llp.state = (TriStateLed.State)p.Inputs[1];
                tp.state = (TriStateLed.State)p.Inputs[0];
                pto.state = (TriStateLed.State)p.PTO;
                permit.state = p.Permit ? TriStateLed.State.Ok : TriStateLed.State.Disabled;
                // Horn is inverted compared with Permit and CR232State: true shows Disabled.
                horn.state = p.Horn ? TriStateLed.State.Disabled : TriStateLed.State.Ok;
                shutdown.state = p.CR232State ? TriStateLed.State.Ok : TriStateLed.State.Disabled;
            }
            return;
        }

        /// <summary>
        /// Matches the BLEPacket overload except that the serial label shows SerialVersionString
        /// without the "SN: " prefix.
        /// </summary>
        void updatePanel(RTUpdatePacket p)
        {
            updateVolume(p.Volume, p.GetVolumeUnitsString(), p.Level);
            Set4to20mA(p.in4to20);
            tempLabel.Text = p.GetTemperatureString();
            snLabel.Text = p.SerialVersionString;
            if (p.Inputs.Count > 0)
            {
                lv1.state = (TriStateLed.State)p.Inputs[7];
                lv2.state = (TriStateLed.State)p.Inputs[6];
                lv3.state = (TriStateLed.State)p.Inputs[5];
                vv1.state = (TriStateLed.State)p.Inputs[4];
                vv2.state = (TriStateLed.State)p.Inputs[3];
                vv3.state = (TriStateLed.State)p.Inputs[2];
                llp.state = (TriStateLed.State)p.Inputs[1];
                tp.state = (TriStateLed.State)p.Inputs[0];
                pto.state = (TriStateLed.State)p.PTO;
                permit.state = p.Permit ? TriStateLed.State.Ok : TriStateLed.State.Disabled;
                horn.state = p.Horn ? TriStateLed.State.Disabled : TriStateLed.State.Ok;
                shutdown.state = p.CR232State ? TriStateLed.State.Ok : TriStateLed.State.Disabled;
            }
            return;
        }
        public void UpdateTemp(float temp, int unit)
        {
            // unit indexes tempUnit, so only 0 to 2 are valid; for example, 21.5 with unit 1 gives
            // "21.50 °F".
            tempLabel.Text = temp.ToString("0.00") + tempUnit[unit];
            return;
        }

        void updateVolume(float volume_, string units, int level_)
        {

            // A NaN volume is shown as "FULL" instead of a number.
            volumeLabel.Text = (float.IsNaN(volume_) == false) ? volume_.ToString("0.00") + units : "FULL";
            // Level counts quarter inches, so 10 shows "2.50\" in"; a negative level is an error
            // code, negated and capped at 3, so -5 becomes 3 and shows "Sun".
            if (level_ > -1)
                levelLabel.Text = (level_ / 4.0f).ToString("0.00") + "\" in";
            else
            {
                int i = level_ * -1;
                i = (i < 3) ? i : 3;
                levelLabel.Text = error[i];
            }
        }

        protected void Set4to20mA(int ma)
        {
            // ma is in hundredths of a milliamp, so 1234 shows "12.34mA" and 405 shows "4.05mA".
            currentLabel.Text = $"{ma / 100}.{ma % 100:D2}mA";
            return;

        }

        /// <summary>
        /// Indexed by the negated level code from updateVolume.
        /// </summary>
        private static string[] error =
        {
            "Good",
            "No L",
            "BadL",
            "Sun"
        };

        private static string[] tempUnit =
        {
            " °C", " °F", " °K"
        };
    }
}
