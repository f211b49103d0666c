/*
 * Implements a tappable radio button whose checked state shows or hides a cursor element and
 * clears every other button in its Group, raising CheckedChanged only when the state actually
 * flips. A tap sets IsChecked to true, which runs the whole setter chain.
 */
namespace TransportApp
{

    public partial class SQRadioButton : ContentView
    {
        protected bool isChecked;

        /// <summary>
        /// The event handler.
        /// </summary>
        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is checked.
        /// </summary>
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                bool oldValue = isChecked;
                isChecked = value;
                cursor.IsVisible = value;

                // Unchecking peers sets them to false, so their setters skip this loop and nothing
                // cascades back. A peer that was already unchecked raises no event.
                if (IsChecked)
                {
                    foreach (SQRadioButton other in this.Group)
                    {
                        other.IsChecked = false;
                    }
                }

                if (isChecked != oldValue)
                {
                    CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(isChecked));
                }
            }
        }

        public int Value { get; set; }

        /// <summary>
        /// Gets and Sets text
        /// </summary>
        public string Text
        {
            get
            {
                return this.text.Text;
            }
            set
            {
                this.text.Text = value;

            }
        }

        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        public SQRadioButton[] Group { get; set; }

        public SQRadioButton()
        {

            InitializeComponent();

            // An empty group keeps the foreach in the IsChecked setter from failing when no peers
            // are assigned.
            this.Group = new SQRadioButton[] { };

        }

        private void tapped(object sender, TappedEventArgs e)
        {
            this.IsChecked = true;
        }

        private Brush color = Application.Current.PlatformAppTheme ==
                                                                     AppTheme.Dark ? Brush.Black :
                                                                                      Brush.WhiteSmoke;
    }
}
