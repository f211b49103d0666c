/*
 * Hosts a device's settings, calibration and log views behind three tab buttons, showing the
 * chosen view in dynamicPanel and highlighting its button. Both constructors map each button to
 * its view, subscribe to the model's connection and update events, and subscribe to the settings
 * view's save and mock-level events. On Loaded, the model's settings are pushed into the settings
 * view and a starting tab is chosen by screen width. Each update packet from the model is stamped
 * with the device version and passed to the real-time panel, the settings view and the log view.
 * When the model reports a failed connection, the handlers are detached and ConnectionClosed is
 * raised.
 */
using System;
using System.Collections.Generic;
using ISerialMP;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using G818Sys;

namespace TransportApp
{
    public partial class TPlexUI : ContentView, IGauge
    {
        /// <summary>
        /// Maps each tab button to the view that dynamicPanel shows when it is selected; selectTab
        /// indexes this directly, so only these three buttons may be passed to it.
        /// </summary>
        Dictionary<Button, ContentView> tabViews;
        EmbeddedModel dev;
        Button selectedTab;
        public G818SettingsUi SettingsView { get; set; }
        public G818CalUi CalibrationView { get; set; }
        public LogUI LogView { get; set; }
        public ISerial Port { get { return dev.Port; } }
        public ushort SaveKey { get { return dev.SaveKey; } set { dev.SaveKey = value; } }
        public event EventHandler ConnectionClosed;

        public void GiveUpPanels(bool giveup, Border panel1, Border panel2)
        {
            // Calibration is selected first so that dynamicPanel holds neither the settings view
            // nor the log view before those move into the host's panels.
            selectTab(calibrationTab);
            if (giveup)
            {
                settingsTab.IsVisible = false;
                calibrationTab.IsVisible = false;
                logTab.IsVisible = false;
                panel1.Content = SettingsView;
                panel2.Content = LogView;
            }
            else
            {
                // The host panels are emptied before any tab can show these views again, so each
                // view is detached from its outside panel first.
                panel1.Content = null;
                panel2.Content = null;
                // Selecting log and then calibration leaves calibration shown, and the
                // previous-tab check in selectTab makes rtPanel visible again.
                selectTab(logTab);
                selectTab(calibrationTab);
                settingsTab.IsVisible = true;
                calibrationTab.IsVisible = true;
                logTab.IsVisible = true;
            }
        }

        /// <summary>
        /// Uses settings and log views supplied by the caller and builds only the calibration view;
        /// the tabs start hidden and calibration is the starting selection.
        /// </summary>
        public TPlexUI(EmbeddedModel m, G818SettingsUi settingsView_, LogUI logview_)
        {
            InitializeComponent();
            SettingsView = settingsView_;
            CalibrationView = new G818CalUi( m );
            LogView = logview_;

            tabViews = new Dictionary<Button, ContentView>
            {
                { settingsTab, SettingsView },
                { calibrationTab, CalibrationView },
                { logTab, LogView }
            };
            dev = m;
            m.ConnectionChanged += M_ConnectionChanged;
            m.NewUpdateAvailable += M_NewUpdateAvailable;
            settingsTab.Clicked += Tab_Clicked;
            calibrationTab.Clicked += Tab_Clicked;
            logTab.Clicked += Tab_Clicked;

            settingsTab.IsVisible = false;
            calibrationTab.IsVisible = false;
            logTab.IsVisible = false;

            // Initialize selectedTab
            selectedTab = calibrationTab; // Default selected tab
            // selectedTab must already be non-null here, because TPlexUI_Loaded calls selectTab,
            // which clears the previous tab's background.
            this.Loaded += TPlexUI_Loaded;
            m.Port.LogEvent += Port_LogEvent;
            SettingsView.ButtonClicked += SettingsView_ButtonClicked;
            SettingsView.MockLevelChanged += SettingsView_MockLevelChanged;
        }
        /// <summary>
        /// Builds all three views from the model itself, leaves the tabs' visibility unchanged and
        /// starts with log selected.
        /// </summary>
        public TPlexUI(EmbeddedModel m)
        {
            InitializeComponent();
            dev = m;
            SettingsView = new G818SettingsUi(dev);
            CalibrationView = new G818CalUi(dev);
            LogView = new LogUI(dev);
            tabViews = new Dictionary<Button, ContentView>
            {
                { settingsTab, SettingsView },
                { calibrationTab, CalibrationView },
                { logTab, LogView }
            };
            m.ConnectionChanged += M_ConnectionChanged;
            m.NewUpdateAvailable += M_NewUpdateAvailable;
            settingsTab.Clicked += Tab_Clicked;
            calibrationTab.Clicked += Tab_Clicked;
            logTab.Clicked += Tab_Clicked;

            // Initialize selectedTab
            selectedTab = logTab; // Default selected tab
            this.Loaded += TPlexUI_Loaded;
            m.Port.LogEvent += Port_LogEvent;
            SettingsView.ButtonClicked += SettingsView_ButtonClicked;
            SettingsView.MockLevelChanged += SettingsView_MockLevelChanged;

        }

        private void SettingsView_MockLevelChanged(object sender, int e)
        {
            dev.MockLevel = e;

        }

        private async void SettingsView_ButtonClicked(object sender, G818SettingsUi.ButtonClickMessage e)
        {
            dev.SaveKey = this.SaveKey;
            // Shows the message returned by the save in an alert once the save completes.
            string result = await dev.SaveSettings();
            await AppX.Page.DisplayAlertAsync("Save Dialog", result, "OK");
        }

        private void Port_LogEvent(object sender, string text )
        {
        }

        private void TPlexUI_Loaded(object sender, EventArgs e)
        {
            SettingsView.Settings = dev.Settings;
            // Wide screens start on calibration; other screens start on settings.
            selectTab(AppX.WideScreen ? calibrationTab : settingsTab);
        }

        private void Tab_Clicked(object sender, EventArgs e)
        {
            if (sender is Button tab)
            {
                selectTab(tab);
            }
        }

        public void Close()
        {
            dev.Disconnect();
        }
        protected void selectTab(Button tab)
        {
            Color c = Colors.White;
            // Uses the app's LightFore resource as the highlight colour when it exists, otherwise
            // white; under the dark theme the highlight is always black.
            if (Application.Current.Resources.TryGetValue("LightFore", out var val))
                c = (Color)val;

            // This tests the tab being left, before reassignment, so leaving the log tab is what
            // makes rtPanel visible.
            if (selectedTab == logTab) rtPanel.IsVisible = true;
            Color selClr = Application.Current.RequestedTheme == AppTheme.Dark ? Colors.Black : c; // Selected tab color

            selectedTab.Background = Brush.Transparent;
            selectedTab = tab;
            selectedTab.Background = selClr;

            dynamicPanel.Content = tabViews[selectedTab];
        }

        private void M_NewUpdateAvailable(object sender, RTUpdatePacket e)
        {
            // The packet is stamped before the fan-out so all three receivers see the device's
            // short version string.
            e.SerialVersionString = dev.ShortVersionString;
            rtPanel.Update = e;
            SettingsView.Update = e;
            LogView.Update = e;
        }

        private void M_ConnectionChanged(object sender, OperationResult e)
        {
            // A failed result detaches all three handlers from the model so this view stops
            // receiving events, then tells the owner through ConnectionClosed.
            if (!e.Result)
            {
                dev.Port.LogEvent -= Port_LogEvent;
                dev.ConnectionChanged -= M_ConnectionChanged;
                dev.NewUpdateAvailable -= M_NewUpdateAvailable;
                ConnectionClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void ChangeOrientation(bool landscape)
        {
        }
    }
}
