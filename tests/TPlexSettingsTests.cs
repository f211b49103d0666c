/*
 * Checks that the TrailerPlex settings view mirrors a simulated device and writes settings back to
 * it. Each test builds a device with a 0.5 L per quarter inch table and connects a session. It
 * then moves sliders, check boxes and the units selector on the UI thread and compares the view's
 * labels with what the device stores or last received. Status requests carry the slider levels.
 * Write sends the settings, and the device's reply appears in a Save Dialog alert whose outcome
 * depends on the save key entered on the keypad.
 */
using CommunityToolkit.Maui.Services;
using Devices;
using ISerialMP;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class TPlexSettingsTests
    {
        public TPlexSettingsTests()
        {
            // Every test instance sets a fresh OrderedContext as the serial layer's UI context
            // before it connects.
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>
        /// Kept in the order of the device's three levels, so the i-th name pairs with
        /// LevelAlarms[i] and LastLevels[i].
        /// </summary>
        private static readonly string[] levels = { "alarmSlider", "resetSlider", "shutdownSlider" };

        /// <summary>A TrailerPlex with a table of 0.5 L per quarter inch, its level at 30".</summary>
        private static TPlexDevice device(ushort saveKey = 0) => new(4721, saveKey)
        {
            Level = 120,
            Calibration = new() { Units = 3, Points = Enumerable.Range(0, TPlexDevice.MaxLevel + 1).Select(k => ((string?)"", k * 0.5f)).ToArray() },
        };

        private static T part<T>(TPlexSession s, string name) => AppHost.Field<T>(s.Ui.SettingsView, name);

        /// <summary>Value, level and volume a slider of the settings view shows.</summary>
        private static string shown(TPlexSession s, string slider)
        {
            var v = part<SetpointSlider>(s, slider);
            return $"{v.Value} {AppHost.Field<Label>(v, "levelLabel").Text} {AppHost.Field<Label>(v, "volumeLabel").Text}";
        }

        private static Task until(TPlexSession s, Func<bool> condition, string what, int timeoutMs = 3000) =>
            Wait.Until(() => s.App.Ui(condition).Result, timeoutMs, what);

        /// <summary>
        /// Sets the inner Slider's Value on the UI thread, the value a drag would leave, so the
        /// view reacts as it would to a user.
        /// </summary>
        private static Task drag(TPlexSession s, string slider, int value) =>
            s.App.Ui(() => AppHost.Field<Slider>(part<SetpointSlider>(s, slider), "slider").Value = value);

        /// <summary>
        /// The check boxes of the "Disabled" or "Latches" row, found as a user finds them: in that
        /// label's row, under the input's name. The names of the ticked ones.
        /// </summary>
        private static string ticked(TPlexSession s, string row)
        {
            // Single throws unless exactly one label in the view carries the row's text.
            var label = AppHost.All(s.Ui.SettingsView).OfType<Label>().Single(l => l.Text == row);
            var grid = (Grid)label.Parent;
            // The column headers are the row-0 labels, taken left to right. A header's name is
            // kept when the check box in the label's row and that header's column is ticked, and
            // the kept names are joined by spaces.
            return string.Join(" ", grid.Children.OfType<Label>().Where(l => Grid.GetRow((BindableObject)l) == 0).OrderBy(l => Grid.GetColumn((BindableObject)l))
                .Where(name => grid.Children.OfType<CheckBox>().Single(c => Grid.GetRow(c) == Grid.GetRow(label) && Grid.GetColumn(c) == Grid.GetColumn((BindableObject)name)).IsChecked)
                .Select(l => l.Text));
        }

        private static CheckBox box(TPlexSession s, string name) => part<CheckBox>(s, name);

        /// <summary>The unit the units selector shows ticked.</summary>
        private static string units(TPlexSession s) =>
            AppHost.All(part<TUnitsSelector>(s, "unitsSelector")).OfType<SQRadioButton>().Single(r => r.IsChecked).Text;

        /// <summary>Presses Write and returns the Save Dialog alert that follows.</summary>
        private static async Task<(string, string)> write(TPlexSession s)
        {
            // The count is taken before pressing Write, so the wait ends on the alert this press
            // adds and not on an earlier one.
            var alerts = s.App.Host.Alerts.Count;
            await s.App.Ui(() => AppHost.Click(part<Button>(s, "writeButton")));
            await Wait.Until(() => s.App.Host.Alerts.Count > alerts, 3000, "the save answer");
            return s.App.Host.Alerts.Last();
        }

        /// <summary>
        /// The boxed values keep their byte and ushort types because comparing object arrays
        /// compares types as well; an int 1 would not equal (byte)1.
        /// </summary>
        private static object[] stored(TPlexDevice d) =>
            new object[] { d.TemperatureUnits, d.LevelAlarms[0], d.LevelAlarms[1], d.LevelAlarms[2], d.ForceDisable, d.Latches, d.PeriodExpiration, d.Threshold4to20 };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task After_connecting_the_view_shows_the_devices_settings(bool wide)
        {
            var d = device();
            d.TemperatureUnits = 2;
            new ushort[] { 100, 140, 300 }.CopyTo(d.LevelAlarms, 0);
            d.PeriodExpiration = 90000;
            d.Threshold4to20 = 1550;
            d.ForceDisable = 0b1010_0101;
            d.Latches = 0b0100_0010;
            await using var s = await TPlexSession.Connected(wide, d);

            // 300 quarter inches × 0.5 L is 150 L. Waiting on the last slider's volume makes sure
            // the volumes have come back before everything is checked at once.
            await until(s, () => shown(s, "shutdownSlider").EndsWith("150.00  L"), "the volumes at the stored levels");
            await s.App.Ui(() =>
            {
                // Each slider shows its level, level / 4 in inches and level × 0.5 in litres: 140
                // gives 35.00" and 70.00 L.
                Assert.Equal(new[] { "100 25.00\" 50.00  L", "140 35.00\" 70.00  L", "300 75.00\" 150.00  L" }, levels.Select(n => shown(s, n)));
                Assert.Equal(("3 1 min 30 sec", "1550 Level 15.50mA"), (shown(s, "inactivitySlider"), shown(s, "pressureSlider")));
                Assert.Equal("°K", units(s));
                Assert.Equal(("LV1 LV3 VV3 TKP", "LV2 LLP"), (ticked(s, "Disabled"), ticked(s, "Latches")));
            });
        }

        [Fact]
        public async Task Moving_the_level_sliders_sends_their_levels_in_the_status_requests_and_shows_the_volumes_returned()
        {
            await using var s = await TPlexSession.Connected(false, device());
            // The device's stored shutdown level is 320, shown as 80.00" and 160.00 L. The test
            // waits for it before moving anything.
            await until(s, () => shown(s, "shutdownSlider") == "320 80.00\" 160.00  L", "the stored levels");

            await drag(s, "alarmSlider", 80);
            await drag(s, "resetSlider", 60);
            // The minus button lowers the shutdown level by one, from 320 to 319.
            await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(part<SetpointSlider>(s, "shutdownSlider"), "minusButton")));

            // The new levels arrive in the device's next status request, and the 319 comes back as
            // 79.75" and 159.50 L.
            await Wait.Until(() => s.Device.LastLevels.SequenceEqual(new[] { 80, 60, 319 }), 3000, "the levels in a status request");
            await until(s, () => levels.Select(n => shown(s, n)).SequenceEqual(new[] { "80 20.00\" 40.00  L", "60 15.00\" 30.00  L", "319 79.75\" 159.50  L" }), "the volumes at the levels");
        }

        [Fact]
        public async Task The_simulated_level_once_ticked_is_the_level_the_device_reports_until_unticked()
        {
            await using var s = await TPlexSession.Connected(false, device());
            var panel = AppHost.Field<G818RTPanel>(s.Ui, "rtPanel");
            string level() => AppHost.Field<Label>(panel, "levelLabel").Text;
            await until(s, () => level() == "30.00\" in", "the device's level");
            // The simulation slider stays disabled until mockCheck is ticked.
            Assert.False(await s.App.Ui(() => part<SetpointSlider>(s, "mockSlider").IsEnabled));

            await s.App.Ui(() => box(s, "mockCheck").IsChecked = true);
            await drag(s, "mockSlider", 100);
            // With the box ticked at 100, the live panel shows 25.00" and 50.00 L instead of the
            // device's own 30.00".
            await until(s, () => level() == "25.00\" in" && AppHost.Field<Label>(panel, "volumeLabel").Text == "50.00 L", "the simulated level");
            Assert.Equal((100, "100 Level 25.00\""), (s.Device.MockLevel, await s.App.Ui(() => shown(s, "mockSlider"))));

            await s.App.Ui(() => box(s, "mockCheck").IsChecked = false);
            await until(s, () => level() == "30.00\" in", "the device's own level again");
            // Unticking sets MockLevel back to -1, and the panel has returned to the device's own
            // 30.00".
            Assert.Equal(-1, s.Device.MockLevel);
        }

        [Fact]
        public async Task Write_makes_the_device_store_the_settings_sent_and_the_Save_Dialog_shows_its_reply()
        {
            var d = device();
            d.ForceDisable = 0b0010_0000;
            d.Latches = 0b0000_0010;
            await using var s = await TPlexSession.Connected(true, d);
            await until(s, () => ticked(s, "Latches") == "LLP", "the stored latches");

            await drag(s, "alarmSlider", 80);
            await drag(s, "inactivitySlider", 0);
            await drag(s, "pressureSlider", 389);
            await s.App.Ui(() =>
            {
                // Tapping the fRadio button's inner grid picks the unit. The device then stores
                // TemperatureUnits 1, and the live temperature reads in °F.
                AppHost.Tap(AppHost.Field<Grid>(AppHost.Field<SQRadioButton>(part<TUnitsSelector>(s, "unitsSelector"), "fRadio"), "mainG"));
                box(s, "lv3d").IsChecked = false;
                box(s, "vv2d").IsChecked = true;
                box(s, "llpl").IsChecked = false;
                box(s, "tkpl").IsChecked = true;
                // An inactivity value of 0 and a pressure value of 389 both read as Disabled.
                Assert.Equal(("0  Disabled", "389 Level Disabled"), (shown(s, "inactivitySlider"), shown(s, "pressureSlider")));
            });
            Assert.Equal(("Save Dialog", "CFG OK"), await write(s));
            // The alarm level is the dragged 80, while reset and shutdown keep their stored 240
            // and 320. The inactivity 0 is stored as 0 and the pressure value as 389.
            Assert.Equal(new object[] { (byte)1, (ushort)80, (ushort)240, (ushort)320, (byte)0b0000_1000, (byte)0b0000_0001, 0, (ushort)389 }, stored(s.Device));
            await until(s, () => AppHost.Field<Label>(AppHost.Field<G818RTPanel>(s.Ui, "rtPanel"), "tempLabel").Text.EndsWith("°F"), "the temperature in °F");
        }

        [Fact]
        public async Task Write_with_a_wrong_save_key_shows_the_devices_refusal_and_the_key_entered_then_goes_with_every_save()
        {
            // The device is made with save key 0x1234 and no key has been entered yet, so the
            // first Write is refused.
            await using var s = await TPlexSession.Connected(false, device(0x1234));
            var before = stored(s.Device);
            await until(s, () => part<SetpointSlider>(s, "alarmSlider").Value == 200, "the stored alarm level");
            await drag(s, "alarmSlider", 80);
            Assert.Equal(("Save Dialog", "CFG BAD KEY"), await write(s));
            // A refused save leaves every stored value as it was.
            Assert.Equal(before, stored(s.Device));

            await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(s.App.MainPage, "keyButton")));
            await until(s, () => s.App.Host.TopPage is PopupPage { Content: Keypad }, "the keypad");
            await s.App.Ui(() =>
            {
                var keypad = ((PopupPage)s.App.Host.TopPage).Content;
                foreach (var key in new[] { "1", "2", "3", "4", "OK" }) AppHost.Click(AppHost.All(keypad).OfType<Button>().Single(b => b.Text == key));
            });
            // After OK the Key button shows the typed digits, and the next Write is accepted and
            // stores the dragged 80.
            await until(s, () => AppHost.Field<Button>(s.App.MainPage, "keyButton").Text == "Key: 1234", "the key on the button");
            Assert.Equal(("Save Dialog", "CFG OK"), await write(s));
            Assert.Equal((ushort)80, s.Device.LevelAlarms[0]);

            // connected again: the key on the Key button still goes with the save
            await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(s.App.MainPage, "closeButton")));
            await Wait.Until(() => s.Panel is TPlexScanner, 5000, "the scanner back");
            // Connect reuses the running app, keeping its entered key, instead of starting a new
            // app as Connected does.
            await s.Connect();
            await Wait.Until(() => s.Gauge != null, 8000, "the TrailerPlex view again");
            Assert.Equal(("Save Dialog", "CFG OK"), await write(s));
        }
    }
}
