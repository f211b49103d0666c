/*
 * Hosts a device scanner in the page's central panel and swaps it for a live gauge view once the
 * user connects to a device. The scanner raises connect and update selections. Each handler stops
 * that scanner and detaches from it, then shows the matching popup for the scanner's family. After
 * the popup, the handler either shows a gauge, resumes the same scanner or builds a fresh one. A
 * gauge's ConnectionClosed event sends the page back to scanning unless the window is going away,
 * which the shared closing flag records. The page also tracks the chosen device family, the save
 * key handed to each gauge, and the theme the help menu offers.
 */
using G800Cal;
using ISerialMP;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using G818Sys;
using System.Net.Mail;
using System.Text.Json;
using System.Diagnostics;
using TransportApp.Popup;
using CommunityToolkit.Maui.Services;

namespace TransportApp;

public partial class MainPage : ContentPage
{

    /// <summary>
    /// Decides which scanner type GetScanner builds; the help menu and switchFamily change it.
    /// </summary>
    private DeviceFamily selectedFamily = DeviceFamily.Octane;
	/// <summary>
	/// Currently connected gauge, or null while a scanner is shown; set only after a connection
	/// popup succeeds and cleared in Gauge_ConnectionClosed.
	/// </summary>
	private IGauge? Gauge = null;
	/// <summary>
	/// Kept across connections so that each newly connected gauge receives the last key entered on
	/// the keypad.
	/// </summary>
	private UInt16 saveKey = 0;
	private string ver = "";
	/// <summary>
	/// Set when the window stops or is destroyed so that Gauge_ConnectionClosed does not start a
	/// new scan; volatile because it is read from the gauge's close event.
	/// </summary>
	private volatile bool closing = false;

    const string tplex = "TrailerPlex";
    const string g808 = "Octane / Flair / Vision";
    const string g812 = "Octane (812)";
    const string light = "Switch to Light Theme";
    const string dark = "Switch to Dark Theme";
    const string system = "Switch to System Theme";

    public MainPage()
	{
		InitializeComponent();
		AppX.SetPage(this);
		familyLabel.Text = "";
		Loaded += MainPage_Loaded;
		closeButton.Clicked += CloseButton_Clicked;
		keyButton.Clicked += KeyButton_Clicked;
		helpButton.Clicked += HelpButton_Clicked;
		// Picks the logo variant from the platform theme before any user override applies.
		setDarkTheme(Application.Current.PlatformAppTheme == AppTheme.Dark);
		// Only WinUI uses Destroying; other platforms close the gauge on Stopped and rescan on
		// Resumed.
		if (DeviceInfo.Current.Platform != DevicePlatform.WinUI)
		{
			AppX.Window.Stopped += Window_Stopped;
			AppX.Window.Resumed += Window_Resumed;
		}
		else
		{
			AppX.Window.Destroying += Window_Destroying;
		}

		// Minor is padded to two digits, so version 2.5 with build 17 gives "2.05 (17)".
		string ver1 = $"{AppInfo.Version.Major}.{AppInfo.Version.Minor:00}";
		string ver2 = AppInfo.Current.BuildString;
		ver = $"{ver1} ({ver2})";
		if (Application.Current != null)
		{
			// Unspecified makes the app follow the platform theme; the help menu relies on this
			// value to tell whether an override is active.
			Application.Current.UserAppTheme = AppTheme.Unspecified;
		}
        Application.Current?.RequestedThemeChanged += MainPage_RequestedThemeChanged;
    }

    private void Window_Destroying(object? sender, EventArgs e)
    {
		// While a dialog is open the gauge is left connected and closing stays false.
		if (!AppX.DialogOpen)
		{
			closing = true;
			Gauge?.Close();
        }
    }

    private void MainPage_RequestedThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        setDarkTheme(e.RequestedTheme == AppTheme.Dark);
    }
	protected void setDarkTheme(bool val)
	{
		seeLevelLogo.Source = ImageSource.FromFile(val ? "seelevel_logo_w.png" : "seelevel_logo.png");
    }
	private void Window_Resumed(object? sender, EventArgs e)
	{
		// A null Gauge makes the test null, which is not true, so the page rescans both with no
		// gauge and with a gauge whose port has closed.
		if (Gauge?.Port.IsOpen != true)
		{
			// Cleared first so a later ConnectionClosed can bring the scanner back again.
			closing = false;
            IScanner scanner = GetScanner();
            setScannerOnUI(scanner);
			scanner?.Scan();
        }
	}

	private async void Window_Stopped(object? sender, EventArgs e)
	{
		if (!AppX.DialogOpen)
		{
			closing = true;
			Gauge?.Close();
        }
		// Only has an effect if the panel still holds a scanner rather than a gauge.
		await stopScanner();
    }

	private async void HelpButton_Clicked(object? sender, EventArgs e)
	{
		// Offers the family that is not currently selected: TrailerPlex when on Octane, otherwise
		// the Octane group.
		string family = selectedFamily == DeviceFamily.TrailerPlex ? g808 : tplex;
        string themeOption = "Unspecified";
        // When following the system theme, offers the opposite of the platform theme; once an
        // override is set, offers a return to the system theme.
        if (Application.Current?.UserAppTheme == AppTheme.Unspecified)
        {
            if (Application.Current?.PlatformAppTheme == AppTheme.Dark)
            {
                themeOption = light;
            }
            else
            {
                themeOption = dark;
            }
        }
        else
        {
            themeOption = system;
        }
        string command = await DisplayActionSheetAsync("SeeLevel Command " + ver, null, null, family, themeOption);
		// A dismissed sheet returns null; "nada" matches no branch below, so nothing happens.
		if (command == null)
		{
			command = "nada";
		}
		if (command.Equals(tplex))
		{
			// Switching is done only when the panel holds a scanner of the other family; a
			// connected gauge or same-family scanner leaves things unchanged.
			if (dynamicPanel.Content is IScanner scanner && scanner is OctaneScanner)
			{
				await scanner.Stop();
				scanner.DeviceSelectedToConnect -= Scanner_DeviceSelectedToConnect;
				scanner.DeviceSelectedToUpdate -= Scanner_DeviceSelectedToUpdate;
				switchFamily(tplex);
			}
		}
		else if (command.Equals(g808))
		{
			if (dynamicPanel.Content is IScanner scanner && scanner is TPlexScanner)
			{
                await scanner.Stop();
                scanner.DeviceSelectedToConnect -= Scanner_DeviceSelectedToConnect;
                scanner.DeviceSelectedToUpdate -= Scanner_DeviceSelectedToUpdate;
                switchFamily(g808);
			}
		}
        else if (command.Equals(g812))
        {
            if (dynamicPanel.Content is IScanner scanner && scanner is TPlexScanner)
            {
                await scanner.Stop();
                scanner.DeviceSelectedToConnect -= Scanner_DeviceSelectedToConnect;
                scanner.DeviceSelectedToUpdate -= Scanner_DeviceSelectedToUpdate;
                switchFamily(g812);
            }
        }
        else if (command.Equals("Remote Mode"))
		{
			await DisplayAlertAsync("Coming Soon","Remote Mode not available yet","Ok");
		}
		else if (command.Equals("Local Mode"))
		{

		}
		else if (command.Contains("Theme"))
		{
            if (command == light)
            {
				if (Application.Current != null)
                	Application.Current.UserAppTheme = AppTheme.Light;
            }
			else if (command == dark)
			{
                if (Application.Current != null)
                    Application.Current.UserAppTheme = AppTheme.Dark;
            }
			else if (command == system)
			{
                if (Application.Current != null)
                    Application.Current.UserAppTheme = Application.Current?.PlatformAppTheme ?? AppTheme.Dark;
                if (Application.Current != null)
                    Application.Current.UserAppTheme = AppTheme.Unspecified;
            }
        }
	}

	private async void KeyButton_Clicked(object? sender, EventArgs e)
	{
		Keypad keypad = new(this);
		int result = await keypad.Open();
		// A negative result leaves the key unchanged. For example, 255 is stored and displayed as
		// "Key: 00FF".
		if (result > -1)
		{
			saveKey = (UInt16)result;
			if (Gauge != null)
			{
				// Also pushed to an already connected gauge so the new key takes effect without
				// reconnecting.
				Gauge.SaveKey = saveKey;
			}
			keyButton.Text = "Key: " + saveKey.ToString("X4");
		}
	}

	private void CloseButton_Clicked(object? sender, EventArgs e)
	{
		Gauge?.Close();
	}

	protected async Task<string> selectFamily()
	{
		// Returns the chosen label, or "nada" if the sheet is dismissed.
		string command = await DisplayActionSheetAsync("SeeLevel Command " + ver + Environment.NewLine + "Select Device Family", null, null, g808, tplex);

		if (command == null)
		{
			command = "nada";
		}
		return command;
	}

	private async void MainPage_Loaded(object? sender, EventArgs e)
	{
		// Scanning starts after the permission prompts whether or not they were granted.
		await checkAndAskForPermissions();
		IScanner scanner = GetScanner();
        setScannerOnUI(scanner);
		scanner?.Scan();
    }

	protected void switchFamily(string family)
	{
		// Any label other than the TrailerPlex constant, including the 812 label, selects the
		// Octane family.
		if (family.Equals(g808))
		{
			selectedFamily = DeviceFamily.Octane;
			familyLabel.Text = "Octane";
		}
		else if (family.Equals(tplex))
		{
			selectedFamily = DeviceFamily.TrailerPlex;
			familyLabel.Text = tplex;
		}
		else
		{
            selectedFamily = DeviceFamily.Octane;
            familyLabel.Text = "Octane";
        }
		// The new scanner replaces the panel content; the caller has already stopped and detached
		// the previous one.
		IScanner scanner = GetScanner();
        setScannerOnUI(scanner);
		scanner?.Scan();
    }

    protected async Task stopScanner()
    {
        if (dynamicPanel.Content is IScanner scanner)
        {
            // Handlers are removed after stopping so a stopped scanner no longer drives this page.
            await scanner.Stop();
            scanner.DeviceSelectedToConnect -= Scanner_DeviceSelectedToConnect;
            scanner.DeviceSelectedToUpdate -= Scanner_DeviceSelectedToUpdate;
        }
    }


    private async void Scanner_DeviceSelectedToUpdate(object? sender, UniversalDeviceRecord e)
    {
        if (sender is IScanner scanner)
        {
            await scanner.Stop();
            scanner.DeviceSelectedToConnect -= Scanner_DeviceSelectedToConnect;
            scanner.DeviceSelectedToUpdate -= Scanner_DeviceSelectedToUpdate;
            // The scanner type picks the firmware popup; the update record from the scanner is
            // passed straight to it.
            if (scanner is TPlexScanner)
            {
                G818FwUpdatePopup popup = new(e);
                await popup.Open();
            }
            else if (scanner is OctaneScanner)
            {
                G808FwUpdatePopup popup = new(e);
                await popup.Open();
            }
            // A fresh scanner is built after the popup regardless of how the update ended.
            IScanner scanner1 = GetScanner();
            setScannerOnUI(scanner1);
            scanner1.Scan();
        }
    }

    protected void setScannerOnUI(IScanner? scanner)
    {
        // Only a scanner that is also a View is shown and subscribed; anything else is ignored.
        if (scanner is View scannerView)
        {
            dynamicPanel.Content = scannerView;
            scanner.DeviceSelectedToConnect += Scanner_DeviceSelectedToConnect;
            scanner.DeviceSelectedToUpdate += Scanner_DeviceSelectedToUpdate;
        }
    }

    protected IScanner GetScanner()
    {
        if (selectedFamily == DeviceFamily.Octane)
        {
            return new OctaneScanner();
        }
        else
        {
            return new TPlexScanner();
        }
    }

    private  async void Scanner_DeviceSelectedToConnect(object? sender, UniversalDeviceRecord e)
    {
        if (sender is IScanner scanner)
        {
            // Detaching before the popup means further selections from this scanner are not
            // handled while connecting.
            await scanner.Stop();
            scanner.DeviceSelectedToConnect -= Scanner_DeviceSelectedToConnect;
            scanner.DeviceSelectedToUpdate -= Scanner_DeviceSelectedToUpdate;
            if (scanner is OctaneScanner)
            {
                OctaneConnectionPopup popup = new(e);
                var result = await popup.Open();
                if (result.Result)
                {
                    // The gauge is shown only if the popup produced a ContentView; its product
                    // string becomes the family label.
                    if (popup.Gauge is ContentView gauge)
                    {
                        familyLabel.Text = popup.ProductString;
                        Gauge = popup.Gauge;
						popup.Gauge.SaveKey = saveKey;
                        popup.Gauge.ConnectionClosed += Gauge_ConnectionClosed;
                        dynamicPanel.Content = gauge;
                        setConnected(true);
                    }
                }
                else
                {
                    // On a failed or cancelled connection the same scanner is reattached and
                    // resumed rather than rebuilt.
                    scanner.DeviceSelectedToConnect += Scanner_DeviceSelectedToConnect;
                    scanner.DeviceSelectedToUpdate += Scanner_DeviceSelectedToUpdate;
                    scanner?.Scan();
                }
            }
            else if (scanner is TPlexScanner)
            {
                TPlexConnectionPopup popup = new(AppX.Page);
                if (await popup.Open(e))
                {
                    if (popup.Device != null)
                    {
                        familyLabel.Text = tplex;
                        // The narrow or wide TrailerPlex view is chosen from AppX.WideScreen at
                        // connection time.
                        if (!AppX.WideScreen)
                        {
                            Gauge = new TPlexUI(popup.Device);
                        }
                        else
                        {
                            Gauge = new TPlexUIWide(popup.Device);    
                        }
                        Gauge.SaveKey = saveKey;
                        Gauge.ConnectionClosed += Gauge_ConnectionClosed;
                        dynamicPanel.Content = Gauge as ContentView;
                        setConnected(true);
                    }
                }
                else
                {
                    scanner.DeviceSelectedToConnect += Scanner_DeviceSelectedToConnect;
                    scanner.DeviceSelectedToUpdate += Scanner_DeviceSelectedToUpdate;
                    scanner?.Scan();
                }
            }
        }
    }

    private void Gauge_ConnectionClosed(object? sender, EventArgs e)
    {
        if (sender is IGauge gauge)
        {
            // Only gauges that are ContentViews are handled, matching how they were placed in the
            // panel.
            if (gauge is ContentView view)
            {
                Gauge = null;
                setConnected(false);
                // Unsubscribing prevents a second close from the same gauge reaching this handler.
                gauge.ConnectionClosed -= Gauge_ConnectionClosed;
                // When the window is stopping or being destroyed, no scanner is started.
                if (!closing)
                {
                    IScanner scanner = GetScanner();
                    setScannerOnUI(scanner);
                    scanner?.Scan();
                }
            }
        }
    }

    private void setConnected(bool val)
	{
		// While connected, the close and key buttons replace the help button, the panel border
		// disappears and the screen is kept on.
		closeButton.IsVisible = val;
		keyButton.IsVisible = val;
		helpButton.IsVisible = !val;
		dynamicPanel.StrokeThickness = val ? 0 : 1;
		garnetLogo.IsVisible = !val;
		DeviceDisplay.Current.KeepScreenOn = val;
    }

    private async Task checkAndAskForPermissions()
    {
        // Each permission is requested only if not already granted, one after another; the request
        // outcomes are not checked here.
        if (await Permissions.CheckStatusAsync<Permissions.Bluetooth>() != PermissionStatus.Granted)
        {
            await Permissions.RequestAsync<Permissions.Bluetooth>();
        }
        if (await Permissions.CheckStatusAsync<Permissions.StorageRead>() != PermissionStatus.Granted)
        {
            await Permissions.RequestAsync<Permissions.StorageRead>();
        }
        if (await Permissions.CheckStatusAsync<Permissions.StorageWrite>() != PermissionStatus.Granted)
        {
            await Permissions.RequestAsync<Permissions.StorageWrite>();
        }
    }

    private void seeLevelTapped(object sender, TappedEventArgs e)
    {

    }

    private async void logoTapped(object sender, TappedEventArgs e)
    {
        // Only WinUI offers the wide or narrow toggle.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            string overrideString = Preferences.Default.Get("overrideWideString", "");
            bool overrideWide = overrideString.Equals("override");
            // The stored value is "override" or empty, and the prompt names the layout that
            // confirming switches to.
            if (await DisplayAlertAsync("Confirm UI Switch", "Do you want to switch UI to " + (overrideWide ? "Wide UI" : "Narrow UI" + Environment.NewLine + "(Restart Required)"), "OK", "Cancel"))
            {
                // Flips the stored value and quits the app, since the prompt says the change needs
                // a restart.
                Preferences.Default.Set("overrideWideString", (overrideWide ? "" : "override"));
                Application.Current?.Quit();
            }
        }
    }

    /// <summary>
    /// Two families; the help menu's Octane label and any unmatched label map to Octane.
    /// </summary>
    private enum DeviceFamily
    {
        Octane,
        TrailerPlex
    }
}
