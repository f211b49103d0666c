/*
 * Hosts MainPage as the sole route, without flyout or navigation bar.
 */
namespace TransportApp
{
    public partial class AppShell : Shell
    {
        public AppShell ()
        {
            InitializeComponent();
        }
    }
}
