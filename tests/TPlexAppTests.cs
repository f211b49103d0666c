/*
 * Tests the TrailerPlex side of the app with simulated TPlexDevice units on the radio. It covers
 * the scanner's list built from advertisements, its one-open-row expansion, the drop-out of silent
 * devices and the firmware update popup. It also covers the connect flow's log, the live panel
 * following device changes, a failed connect and Close. TPlexSession starts the app and scans or
 * connects; text and led read labels and LED colours and are called inside s.App.Ui.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Services;
using Devices;
using ISerialMP;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TransportApp.Tests
{
    public class TPlexAppTests
    {
        public TPlexAppTests()
        {
            // Each test instance sets its own ordered UI context first.
            ISerial.UIContext = new OrderedContext();
        }

        private static string text(object view, string name) => AppHost.Field<Label>(view, name).Text;
        /// <summary>
        /// An LED's colour is the solid brush of the Border inside its TriStateLed.
        /// </summary>
        private static Color led(G818RTPanel panel, string name) =>
            ((SolidColorBrush)AppHost.Field<Border>(AppHost.Field<TriStateLed>(panel, name), "led").Background).Color;

        [Fact]
        public async Task Scanner_lists_the_device_with_its_advertisement_a_tap_extends_one_row_and_a_gone_device_drops_out()
        {
            using var other = new TPlexDevice(815, 1);
            await using var s = await new TPlexSession(new TPlexDevice(4711, 1) { Level = 200 }).Scan(wide: false);
            // The second device goes on the radio only after scanning has begun.
            other.PutOnRadio();
            var scanner = (TPlexScanner)s.Panel!;
            var (model, row) = await s.Row();
            // This is the scanner's own model list, read through App.Ui like every view access.
            var devices = AppHost.Field<IList<DeviceModel>>(scanner, "devices");
            await Wait.Until(() => s.App.Ui(() => devices.Count).Result == 2, 5000, "both devices listed");
            var otherModel = await s.App.Ui(() => devices.Single(d => d != model));
            var otherRow = await s.App.Ui(() => AppHost.Row(AppHost.Field<CollectionView>(scanner, "devicesView"), otherModel));
            var panel = await s.App.Ui(() => AppHost.All(row).OfType<G818RTPanel>().Single());

            await s.App.Ui(() =>
            {
                Assert.Contains(AppHost.All(row).OfType<Label>(), l => l.Text == "TrailerPlex 004711");
                // The live panel's parent is the part of the row that a tap extends.
                Assert.False(((View)panel.Parent).IsVisible);
                AppHost.Tap(AppHost.All(row).OfType<Border>().First());
                Assert.True(((View)panel.Parent).IsVisible);
                // Level 200 reads 50.00" in; later, 100 reads 25.00", a quarter of the raw value.
                Assert.Equal(("SN: 818-Plex-004711", "50.00\" in", "12.50mA"), (text(panel, "snLabel"), text(panel, "levelLabel"), text(panel, "currentLabel")));
                AppHost.Tap(AppHost.All(otherRow).OfType<Border>().First());
                Assert.False(((View)panel.Parent).IsVisible); // one row extended at a time
            });

            // Input 7 set to 1 is what turns the lv1 LED OrangeRed in the row.
            s.Device.SetInput(7, 1);
            s.Device.Level = 100;
            await Wait.Until(() => s.App.Ui(() => text(panel, "levelLabel")).Result == "25.00\" in", 3000, "the row to follow the advertisement");
            Assert.Equal(Colors.OrangeRed, await s.App.Ui(() => led(panel, "lv1")));

            AppX.ISerial.BLE.AdvertisementTimeout = 2000; // the scanner's 10 s, shortened
            // After other is disposed, the shortened timeout lets it leave the list within the
            // wait.
            other.Dispose();
            await Wait.Until(() => s.App.Ui(() => devices.Count).Result == 1, 5000, "the gone device to drop out");
            // The remaining device keeps the same model instance rather than a rebuilt one.
            Assert.Same(model, await s.App.Ui(() => devices.Single()));

            await s.App.Ui(() =>
            {
                AppHost.Tap(AppHost.All(row).OfType<Border>().First());
                // Update opens the firmware popup, and the scanner has stopped by then.
                AppHost.Click(AppHost.All(row).OfType<Button>().Single(b => b.Text == "Update"));
            });
            await Wait.Until(() => s.App.Ui(() => s.App.Host.TopPage is PopupPage { Content: G818FwUpdatePopup }).Result, 5000, "the firmware update popup");
            Assert.False(AppX.ISerial.BLE.ScannerRunning);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Connect_logs_its_steps_and_the_live_panel_shows_and_follows_the_device(bool wide)
        {
            // TemperatureUnits 1 shows temperatures in °F. The 301-point liter table maps entry k
            // to k × 2.5, consistent with level 200 reading 500.00 L below.
            var device = new TPlexDevice(4712, 1) { TemperatureUnits = 1, Calibration = new() { Units = 3, Points = Enumerable.Range(0, 301).Select(k => ((string?)"", k * 2.5f)).ToArray() } };
            device.SetInput(7, 1);
            await using var s = await TPlexSession.Connected(wide, device);

            Assert.IsType(wide ? typeof(TPlexUIWide) : typeof(TPlexUI), s.Gauge);
            // Durations vary, so every run of digits before ms becomes Nms, and line endings are
            // normalised before comparing.
            var log = Regex.Replace(await s.App.Ui(() => text(s.Popup!, "log")), @"\d+ms", "Nms").ReplaceLineEndings("\n");
            Assert.Equal("Opening Port\nUsing service Nordic UART\nOpen took Nms\nG818_TPlex_2.1.0\nSettings retrieved successfully\nConnected to device", log);
            var panel = AppHost.Field<G818RTPanel>(s.Ui, "rtPanel");
            // The volume label filling marks the first status answer.
            await Wait.Until(() => s.App.Ui(() => text(panel, "volumeLabel")).Result == "300.00 L", 3000, "the first status");
            await s.App.Ui(() =>
            {
                Assert.Equal(("818-Plex-004712 - FW:2.1.0", "30.00\" in", "70.70 °F", "12.50mA"), (text(panel, "snLabel"), text(panel, "levelLabel"), text(panel, "tempLabel"), text(panel, "currentLabel")));
                // lv1 is OrangeRed from input 7 being set before connecting.
                Assert.Equal((Colors.OrangeRed, Colors.Lime, Colors.Gray), (led(panel, "lv1"), led(panel, "tp"), led(panel, "permit")));
                Assert.Equal("TrailerPlex", AppHost.Field<Label>(s.App.MainPage, "familyLabel").Text);
                Assert.True(AppHost.Field<Button>(s.App.MainPage, "closeButton").IsVisible);
            });

            device.Level = 200;
            // Clearing input 7 turns lv1 Lime, and setting input 2 to 3 turns vv3 Orange.
            device.SetInput(7, 0);
            device.SetInput(2, 3);
            await Wait.Until(() => s.App.Ui(() => text(panel, "levelLabel")).Result == "50.00\" in", 3000, "the panel to follow the level");
            await s.App.Ui(() =>
            {
                Assert.Equal("500.00 L", text(panel, "volumeLabel"));
                Assert.Equal((Colors.Lime, Colors.Orange), (led(panel, "lv1"), led(panel, "vv3")));
            });
        }

        [Fact]
        public async Task A_device_that_does_not_answer_the_settings_request_leaves_the_popup_on_Failed_to_connect_and_Dismiss_rescans()
        {
            await using var s = await new TPlexSession(new TPlexDevice(4713, 1) { AnswersSettings = false }).Scan(wide: false);
            // The connection popup's log ends in Failed to connect, and its close button turns
            // into Dismiss.
            var popup = await s.Connect();
            var dismiss = AppHost.Field<Button>(popup, "closeButton");
            await Wait.Until(() => s.App.Ui(() => dismiss.IsVisible).Result, 5000, "the Dismiss button");
            Assert.Equal("Dismiss", await s.App.Ui(() => dismiss.Text));
            Assert.EndsWith("Failed to connect", await s.App.Ui(() => text(popup, "log")));
            // Scanning stays stopped while the failed popup is open.
            Assert.False(AppX.ISerial.BLE.ScannerRunning);

            // Dismiss closes the popup and restarts scanning; Row waits until the device is listed
            // again.
            await s.App.Ui(() => AppHost.Click(dismiss));
            await Wait.Until(() => s.App.Ui(() => s.App.Host.TopPage == s.App.MainPage).Result, 3000, "the popup to close");
            await Wait.Until(() => AppX.ISerial.BLE.ScannerRunning, 3000, "the scanner to scan again");
            await s.Row();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Close_sends_AT_DISC_after_the_last_status_request_and_the_scanner_scans_again(bool wide)
        {
            await using var s = await TPlexSession.Connected(wide);
            // Checking mockCheck makes the device report a simulated level, seen as MockLevel
            // turning non-negative.
            await s.App.Ui(() => AppHost.Field<CheckBox>(s.Ui.SettingsView, "mockCheck").IsChecked = true); // a simulated level
            await Wait.Until(() => s.Device.MockLevel >= 0, 3000, "the simulated level");
            await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(s.App.MainPage, "closeButton")));
            await Wait.Until(() => s.Panel is TPlexScanner, 5000, "the scanner back");

            var commands = s.Device.Commands.ToArray();
            // AT+DISC is the last command, sent after a final status request.
            Assert.Equal("AT+DISC", commands[^1]);
            Assert.StartsWith("AT+STA?", commands[^2]);
            Assert.Equal(-1, s.Device.MockLevel); // the last status request turned it off
            Assert.True(AppX.ISerial.BLE.ScannerRunning);
            Assert.False(await s.App.Ui(() => AppHost.Field<Button>(s.App.MainPage, "closeButton").IsVisible));
            await s.Row();
            var scanner = s.Panel!;
            // The delay gives a duplicate listing time to appear before checking there is just
            // one.
            await Task.Delay(500);
            Assert.Single(await s.App.Ui(() => AppHost.Field<IList<DeviceModel>>(scanner, "devices").ToArray()));
        }
    }
}
