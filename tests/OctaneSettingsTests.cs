/*
 * Tests the settings view of a connected simulated gauge. Helpers find named controls in
 * s.Ui.SettingsUI, drag setpoint sliders, tap the °C/°F boxes and press Write. The checks read
 * back the gauge's recorded status requests (pointers and override mask), the values it stores and
 * the Save Dialog alert. Control access runs on the UI context through s.App.Ui or s.Until.
 */
using ISerialMP;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class OctaneSettingsTests
    {
        public OctaneSettingsTests()
        {
            // A fresh UI context per test instance, set before the session starts.
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>
        /// The level sliders, in the order each shown() comparison lists them.
        /// </summary>
        private static readonly string[] setpoints = { "resetSlider", "warningSlider", "shutdownSlider" };

        private static T part<T>(OctaneSession s, string name) => AppHost.Field<T>(s.Ui.SettingsUI, name);

        /// <summary>Drags a setpoint slider of the settings view to a value.</summary>
        private static Task drag(OctaneSession s, string slider, int value) =>
            s.App.Ui(() => AppHost.Field<Slider>(part<SetpointSlider>(s, slider), "slider").Value = value);

        /// <summary>Value, level and volume a setpoint slider shows.</summary>
        private static string shown(OctaneSession s, string slider)
        {
            var v = part<SetpointSlider>(s, slider);
            // For pointer 4 this reads 4 1.00" 2.00. The checks below all follow level = pointer /
            // 4 and volume = 2 × level.
            return $"{v.Value} {AppHost.Field<Label>(v, "levelLabel").Text} {AppHost.Field<Label>(v, "volumeLabel").Text}";
        }

        /// <summary>Taps the °C or °F box of the units selector.</summary>
        private static Task choose(OctaneSession s, string radio) =>
            s.App.Ui(() => AppHost.Tap(AppHost.Field<Grid>(AppHost.Field<SQRadioButton>(part<TUnitsSelector>(s, "unitsSelector"), radio), "mainG")));

        /// <summary>Presses Write and returns the Save Dialog alert that follows.</summary>
        private static async Task<(string, string)> write(OctaneSession s)
        {
            var alerts = s.App.Host.Alerts.Count;
            await s.App.Ui(() => AppHost.Click(part<Button>(s, "writeButton")));
            await Wait.Until(() => s.App.Host.Alerts.Count > alerts, 3000, "the save answer");
            // The last alert, as a title and message pair.
            return s.App.Host.Alerts.Last();
        }

        /// <summary>The override mask of every status request the gauge received.</summary>
        private static List<int> overrides(OctaneSession s) =>
            s.Device.Commands.Where(c => c.StartsWith("AT+STA")).Select(c => (int)BitConverter.ToUInt16(Convert.FromBase64String(c[6..]), 10)).ToList();

        /// <summary>
        /// Values are boxed so Assert.Equal also compares types: (byte)1 would not equal 1. With
        /// two tanks this is 5 gauge values plus 4 per tank, 13 in all.
        /// </summary>
        private static object[] stored(Devices.OctaneGauge d) =>
            new object[] { d.Fahrenheit, d.ResetEdge, d.WarningEdge, d.ShutdownEdge, d.TemperatureEdge }
                .Concat(d.Tanks.SelectMany(t => new object[] { t.Reset, t.Warning, t.Overflow, t.TemperatureSetpoint })).ToArray();

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Moving_the_setpoint_sliders_sends_their_pointers_and_shows_the_volumes_the_gauge_returns_for_them(bool wide)
        {
            await using var s = await OctaneSession.Start(wide, "G808", 2, d => { d.Tanks[0].Reset = 4; d.Tanks[0].Warning = 30; d.Tanks[0].Overflow = 90; });
            await s.Until(() => setpoints.Select(n => shown(s, n)).SequenceEqual(new[] { "4 1.00\" 2.00", "30 7.50\" 15.00", "90 22.50\" 45.00" }), "the stored setpoints");

            await drag(s, "resetSlider", 10);
            await drag(s, "warningSlider", 20);
            await drag(s, "shutdownSlider", 60);
            // Minus lowers the shutdown slider one step, from 60 to 59.
            await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(part<SetpointSlider>(s, "shutdownSlider"), "minusButton")));

            // The dragged values reach the gauge as pointers in a status request.
            await Wait.Until(() => s.Device.LastPointers.SequenceEqual(new ushort[] { 10, 20, 59, 0 }), 2000, "the pointers in a status request");
            // Volumes come back from the gauge for the new pointers: 10 gives 2.50" and 5.00.
            await s.Until(() => setpoints.Select(n => shown(s, n)).SequenceEqual(new[] { "10 2.50\" 5.00", "20 5.00\" 10.00", "59 14.75\" 29.50" }), "the volumes at the pointers", 2000);
        }

        [Fact]
        public async Task R_and_W_send_their_override_bit_in_one_status_request_each()
        {
            await using var s = await OctaneSession.Start(false, "G808", 2);
            await s.App.Ui(() => AppHost.Click(part<Button>(s, "riseButton")));
            await Wait.Until(() => overrides(s).Contains(1), 2000, "the rise override");
            await s.App.Ui(() => AppHost.Click(part<Button>(s, "warningButton")));
            await Wait.Until(() => overrides(s).Contains(2), 2000, "the warning override");

            // Requests sent after the buttons must carry mask 0. Waiting for more than two more
            // and dropping zero masks leaves each bit exactly once, in order.
            await drag(s, "resetSlider", 10);
            var count = overrides(s).Count;
            await Wait.Until(() => overrides(s).Count > count + 2, 3000, "more status requests");
            Assert.Equal(new[] { 1, 2 }, overrides(s).Where(m => m != 0));
        }

        [Fact]
        public async Task Choosing_F_or_C_and_Write_stores_the_alarms_edges_and_units_sent_and_the_Save_Dialog_shows_the_gauges_reply()
        {
            await using var s = await OctaneSession.Start(true, "G808", 2, d =>
            {
                d.SaveKey = 0;
                d.Tanks[1].Reset = 4; d.Tanks[1].Warning = 30; d.Tanks[1].Overflow = 90; d.Tanks[1].TemperatureSetpoint = 4000;
                d.ResetEdge = 1; d.WarningEdge = 2; d.TemperatureEdge = 3;
            });
            // Tapping the last TankUI selects tank 2, so the sliders show its setpoints.
            await s.App.Ui(() => AppHost.Tap((View)AppHost.All(s.Ui).OfType<TankUI>().Last().Content));
            // Setpoint 4000 hundredths shows as 40; its level label is empty, hence the double
            // space.
            await s.Until(() => shown(s, "temperatureSlider") == "40  40.00 C", "tank 2's setpoints");

            await drag(s, "warningSlider", 20);
            // -10 is stored as -1000, in hundredths of a degree.
            await drag(s, "temperatureSlider", -10);
            await choose(s, "fRadio");
            Assert.Equal(("Save Dialog", "SETTINGS SAVED"), await write(s));
            // Edges go back as they were, with ShutdownEdge staying 0. Tank 1 keeps zeros, and
            // tank 2 has its dragged warning 20 and setpoint -1000.
            Assert.Equal(new object[] { true, (byte)1, (byte)2, (byte)0, (byte)3, (ushort)0, (ushort)0, (ushort)0, (short)0, (ushort)4, (ushort)20, (ushort)90, (short)-1000 }, stored(s.Device));
            // The tank label converts its temperature once °F is stored.
            await s.Until(() => part<Label>(s, "tankLabel").Text.EndsWith(" 70.70 °F"), "the temperature in °F", 2000);

            // Choosing °C and writing again clears the stored Fahrenheit flag.
            await choose(s, "cRadio");
            Assert.Equal(("Save Dialog", "SETTINGS SAVED"), await write(s));
            Assert.False(s.Device.Fahrenheit);
        }

        [Fact]
        public async Task Write_with_a_wrong_save_key_shows_the_gauges_refusal_and_the_gauge_keeps_its_settings()
        {
            // A narrow session that keeps the save key Add gave the gauge.
            await using var s = await OctaneSession.Start(false, "G808", 2, d => d.Tanks[0].Warning = 30);
            var before = stored(s.Device);
            await drag(s, "warningSlider", 20);
            await choose(s, "fRadio");

            Assert.Equal(("Save Dialog", "WRONG KEY"), await write(s));
            // Neither the warning 20 nor °F reached the stored settings.
            Assert.Equal(before, stored(s.Device));
        }
    }
}
