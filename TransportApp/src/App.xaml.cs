/*
 * Builds the single main window, choosing a wide landscape layout on Windows or tablets and a
 * narrow portrait one elsewhere, then stores the serial service, layout flag and window in AppX
 * for the rest of the app.
 */
using CommunityToolkit.Maui;

namespace TransportApp
{
    public partial class App : Application
    {
        static bool overrideWide = false;

        public App ()
        {
            InitializeComponent();
            // The app is built on the UI thread: port and scanner events are posted back to it.
            AppX.SetUIContext(SynchronizationContext.Current!);
            ISerialMP.ISerial.UIContext = AppX.UIContext;
        }

        protected override Window CreateWindow ( IActivationState? activationState)
        {
            bool bWide = false;

            // A stored preference equal to "override" forces the narrow layout even on
            // wide-capable devices; a missing preference reads as empty and does not.
            overrideWide = Preferences.Default.Get("overrideWideString", "").Equals("override");

            bWide = (DeviceInfo.Platform == DevicePlatform.WinUI || DeviceInfo.Idiom == DeviceIdiom.Tablet) && !overrideWide;

            int pageWidth = bWide ? 1200 : 450;
            int pageHeight = 800;

            IOrientationService orientationService = IPlatformApplication.Current.Services.GetService<IOrientationService>();

            if (bWide)
            { 
                orientationService?.LockLandscape(); 
            } 
            else 
            { 
                orientationService?.LockPortrait();
            }

                        
            // Equal minimum and maximum sizes fix the window at 1200x800 or 450x800 on platforms
            // where windows can be resized.
            Window window = new Window(new AppShell())
            {
                Width = pageWidth,
                MinimumWidth = pageWidth,
                MaximumWidth = pageWidth,

                Height = pageHeight,
                MinimumHeight = pageHeight,
                MaximumHeight = pageHeight,

                Title = "SeeLeveL Command"
            };

            AppX.SetISerial(IPlatformApplication.Current!.Services.GetService<ISerialMP.Interop.INative>()!);
            AppX.SetWideScreen(bWide);
            AppX.SetWindow(window);

            return window;
        }
    }
}
