/*
 * Runs the Octane screens against simulated gauges through OctaneSession: the scanner list, the
 * connection popup and its log, the live tank view, key entry with a settings save, and Close. The
 * private helpers read what a user would see, such as labels whose whole parent chain is visible,
 * the tank captions, or the newest alert's message.
 */
using ISerialMP;
using ISerialMP.Interop;
using Microsoft.Maui.Controls;
using TransportApp.Popup;

namespace TransportApp.Tests
{
    public class OctaneAppTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test sets a fresh OrderedContext
        /// before its session starts.
        /// </summary>
        public OctaneAppTests()
        {
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>The texts of the labels a user sees in a view (the label and its parents visible).</summary>
        private static List<string> shown(View root) =>
            AppHost.All(root).OfType<Label>().Where(l => visible(l, root)).Select(l => l.Text).ToList();

        /// <summary>
        /// An element counts only if it and each parent up to root is a visible VisualElement. The
        /// root itself always counts, and an element not under root reaches a null parent and gives
        /// false.
        /// </summary>
        private static bool visible(Element e, Element root) => e == root || e is VisualElement { IsVisible: true } && visible(e.Parent, root);

        private static Button button(Element view, string name) => AppHost.Field<Button>(view, name);

        private static List<string> captions(OctaneSession s) => AppHost.All(s.Ui).OfType<TankUI>().Select(t => t.Caption).ToList();

        /// <summary>Key button, the digits on the Keypad, then OK or Cancel.</summary>
        private static async Task enterKey(OctaneSession s, string digits, string finish)
        {
            await s.App.Ui(() => AppHost.Click(button(s.App.MainPage, "keyButton")));
            var keypad = await s.Popup<Keypad>();
            await s.App.Ui(() =>
            {
                // Each key is clicked by its text, and Single throws unless exactly one keypad
                // button has it; "AB12" with OK clicks A, B, 1, 2, then OK.
                foreach (var key in digits.Select(d => d.ToString()).Append(finish)) AppHost.Click(AppHost.All(keypad).OfType<Button>().Single(b => b.Text == key));
            });
            await s.Until(() => s.App.Host.TopPage == s.App.MainPage, "the keypad to close");
        }

        /// <summary>Settings' Write: the gauge's answer as the app shows it.</summary>
        private static async Task<string> save(OctaneSession s)
        {
            // The count taken before the click keeps an older alert from passing for this save's
            // answer.
            var alerts = s.App.Host.Alerts.Count;
            await s.App.Ui(() => AppHost.Click(button(s.Ui.SettingsUI, "writeButton")));
            await Wait.Until(() => s.App.Host.Alerts.Count > alerts, 3000, "the save answer");
            return s.App.Host.Alerts.Last().Message;
        }

        [Fact]
        public async Task Scanner_lists_gauges_with_their_advertised_tanks_expands_a_tapped_row_keeps_HID_G812_only_and_drops_a_gone_gauge()
        {
            await using var s = await OctaneSession.Scanning(false);
            var g808 = s.Add("G808", 4, d => { d.Tanks[0].Level = 40; d.Tanks[1].BarState = -4; d.Tanks[3].Level = 10; });
            var g812 = s.Add("G812", 2, d => { d.Tanks[1].Level = 80; d.WarningEdge = 2; });
            var row = await s.Row(g808);
            // Collapsed, a row shows only its family and serial, the port type and the PTO line.
            Assert.Equal(new[] { $"Flair SN: {g808.Serial}", "BLE", "PTO " }, await s.App.Ui(() => shown(row)));

            await s.App.Ui(() => AppHost.Tap(row));
            // Expanded, it adds one line per tank in order; the second tank, with BarState -4,
            // reads NoL instead of a volume.
            await s.Until(() => shown(row).SequenceEqual(new[] { $"Flair SN: {g808.Serial}", "BLE", "PTO ",
                "20.000 us_gal (10.00\") 21.50 °C", "NoL", "0.000 us_gal (0.00\") 21.50 °C", "5.000 us_gal (2.50\") 21.50 °C" }), "the G808's 4 tanks");
            var row812 = await s.Row(g812);
            await s.App.Ui(() => AppHost.Tap(row812));
            await s.Until(() => shown(row812).SequenceEqual(new[] { $"Octane SN: {g812.Serial}", "BLE", "Horn", "PTO False",
                "0.000 us_gal (0.00\") 21.50 °C", "40.000 us_gal (20.00\") 21.50 °C" }), "the G812's tanks");
            // Expanding the G812's row has folded the G808's back, so only one row is open at a
            // time.
            Assert.Equal(new[] { $"Flair SN: {g808.Serial}", "BLE", "PTO " }, await s.App.Ui(() => shown(row)));

            // USB HID: the HID service reports two devices; only the G812 is listed.
            var hid = (NativeHID)AppX.ISerial.HID;
            // The private discovery handler is invoked on the UI thread, as the HID service would
            // call it.
            var report = typeof(NativeHID).GetMethod("onNewDeviceDiscovered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            await s.App.Ui(() =>
            {
                foreach (var name in new[] { "G812 Octane", "G818 TrailerPlex" })
                    report.Invoke(hid, new object[] { new NativeHID.DeviceRecord(new HIDPort.DeviceRecord(0x483, 0x5750, name, name[..4], "/dev/hidraw0"), DevicePresence.New) });
            });
            var listed = await s.App.Ui(() => ((IEnumerable<G808BT3Sys.UIRecord>)s.List.ItemsSource).Where(r => r.PortType == IType.HID).Select(r => r.DeviceRecord.Description).ToList());
            Assert.Equal(new[] { "G812 Octane [G812]" }, listed);

            g812.TakeOffRadio();
            // A gauge taken off the radio leaves the list only after a while, hence 15000 ms here;
            // the G808, still on the radio, must stay.
            await s.Until(() => s.Record(g812) == null, "the gone G812 to drop out", 15000);
            Assert.NotNull(await s.App.Ui(() => s.Record(g808)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Connect_logs_its_steps_and_shows_the_live_tanks_of_the_gauge_and_a_tapped_tank_is_selected(bool wide)
        {
            await using var s = await OctaneSession.Scanning(wide);
            var device = s.Add("G808", 3, d => { d.Tanks[0].Level = 40; d.Tanks[1].Level = 80; d.WarningEdge = 1; });
            await s.Press(device, "Connect");
            var popup = await s.Popup<OctaneConnectionPopup>();
            var view = await s.Connected();

            Assert.IsType(wide ? typeof(G808UiWide) : typeof(G808Ui), view);
            var log = await s.App.Ui(() => AppHost.Field<Label>(popup, "log").Text);
            Assert.Contains(wide ? "G808W Found" : "G808 Found", log);
            Assert.Contains("Requesting configuration", log);
            Assert.Contains("Got configuration", log);
            await s.Until(() => captions(s).SequenceEqual(new[] { "20.000 us_gal", "40.000 us_gal", "0.000 us_gal" }), "the tank volumes");
            // Only the horn LED is on here, and ptoLed's IsActive stays null rather than true or
            // false.
            Assert.Equal(new bool?[] { false, true, false, false, null },
                await s.App.Ui(() => new[] { "permitLed", "hornLed", "ssLed", "battLed", "ptoLed" }.Select(l => AppHost.Field<LedIndicator>(s.Ui, l).IsActive).ToArray()));

            // The new simulated level reaches the screen through the live status: level 20 gives
            // 10.000 us_gal, half, just as 40 and 80 gave 20.000 and 40.000.
            device.Tanks[1].Level = 20;
            await s.Until(() => captions(s)[1] == "10.000 us_gal", "the new volume", 2000);

            // Tapping the last TankUI selects tank index 2, which goes out in the gauge's status
            // request; the selected tank stays opaque and the others fade to 0.5.
            await s.App.Ui(() => AppHost.Tap((View)AppHost.All(s.Ui).OfType<TankUI>().Last().Content));
            await Wait.Until(() => device.SelectedTank == 2, 2000, "tank 3 in the status request");
            Assert.Equal(new[] { 0.5, 0.5, 1.0 }, await s.App.Ui(() => AppHost.All(s.Ui).OfType<TankUI>().Select(t => t.Opacity).ToArray()));
        }

        [Fact]
        public async Task A_gauge_without_configuration_answer_leaves_the_popup_with_its_log_and_Dismiss_brings_the_scanner_back()
        {
            await using var s = await OctaneSession.Scanning(false);
            var device = s.Add("G808", 2, d => d.AnswersConfiguration = false);
            await s.Press(device, "Connect");
            var popup = await s.Popup<OctaneConnectionPopup>();
            await s.Until(() => button(popup, "closeButton").IsVisible, "Dismiss");

            await s.Until(() => AppHost.Field<Label>(popup, "log").Text.Contains("No response to configuration request"), "the log");
            // The popup stays on top over a panel that already holds the scanner again, and the
            // port closes without waiting for Dismiss.
            Assert.True(await s.App.Ui(() => s.App.Host.TopPage == popup.Parent && s.Panel is OctaneScanner));
            await Wait.Until(() => !device.Peripheral!.Connected, 2000, "the port closed");

            await s.App.Ui(() => AppHost.Click(button(popup, "closeButton")));
            await s.Row(device);
            Assert.Same(s.App.MainPage, s.App.Host.TopPage);
        }

        [Fact]
        public async Task The_key_entered_shows_on_the_Key_button_and_goes_with_the_next_save_and_Cancel_keeps_it()
        {
            // The gauge accepts saves only with key 0xAB12, so a save before any key is entered is
            // refused.
            await using var s = await OctaneSession.Start(false, "G808", 2, d => d.SaveKey = 0xAB12);
            Assert.Equal("WRONG KEY", await save(s));

            await enterKey(s, "AB12", "OK");
            await s.Until(() => button(s.App.MainPage, "keyButton").Text == "Key: AB12", "the key on the button");
            Assert.Equal("SETTINGS SAVED", await save(s));

            // Cancel drops the digits typed, so the key entered before still goes with the save
            // and stays on the button.
            await enterKey(s, "77", "Cancel");
            Assert.Equal("SETTINGS SAVED", await save(s));
            Assert.Equal("Key: AB12", await s.App.Ui(() => button(s.App.MainPage, "keyButton").Text));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Close_disconnects_the_gauge_and_the_scanner_scans_again(bool wide)
        {
            await using var s = await OctaneSession.Start(wide, "G808", 2);
            await s.App.Ui(() => AppHost.Click(button(s.App.MainPage, "closeButton")));

            // The row coming back shows that scanning has restarted; AT+DISC was sent on the way.
            await s.Row(s.Device);
            Assert.Contains("AT+DISC", s.Device.Commands);
            Assert.Equal(new[] { false, false, true }, await s.App.Ui(() => new[] { "closeButton", "keyButton", "helpButton" }.Select(b => button(s.App.MainPage, b).IsVisible).ToArray()));
            var count = s.Device.Commands.Count;
            // 700 ms with no new commands shows that nothing keeps talking to the disconnected
            // gauge.
            await Task.Delay(700);
            Assert.Equal(count, s.Device.Commands.Count);
        }
    }
}
