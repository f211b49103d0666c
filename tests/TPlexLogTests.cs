/*
 * Drives the TrailerPlex log view against a simulated device. Each test fills the device's log,
 * connects a session and opens the log view. It then checks the AT+GETLOGS address batches the
 * device received against the listed entries, their timestamps and their row contents. Other tests
 * tap rows to check the expanded input LEDs, and erase the log to check the confirmation, the
 * device's reply and that a later read sends no requests. Helpers run view queries on the UI
 * thread and poll until a condition holds.
 */
using System.Collections.ObjectModel;
using Devices;
using ISerialMP;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TransportApp.Tests
{
    public class TPlexLogTests
    {
        public TPlexLogTests()
        {
            // xUnit builds a new instance for each test, so every test sets a fresh OrderedContext
            // as the serial layer's UI context before it connects.
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>
        /// The condition runs on the UI thread while the poller blocks on its result, and the wait
        /// fails after 5000 ms with the given description.
        /// </summary>
        private static Task until(TPlexSession s, Func<bool> onUi, string what) => Wait.Until(() => s.App.Ui(onUi).Result, 5000, what);

        /// <summary>The log view as a user reaches it: the Log tab when narrow, the third panel when wide.</summary>
        private static async Task<LogUI> logView(TPlexSession s)
        {
            var log = s.Ui.LogView;
            // On a narrow layout the Log tab button is visible and must be clicked to bring up the
            // log. On a wide layout the tab is hidden and nothing is clicked.
            await s.App.Ui(() => { if (AppHost.Field<Button>(s.Ui, "logTab").IsVisible) AppHost.Click(AppHost.Field<Button>(s.Ui, "logTab")); });
            // A wide gauge holds the log in its own panel2, while a narrow one swaps it into the
            // TPlexUI's dynamicPanel. The wait ends when that border holds this very LogUI
            // instance.
            await until(s, () => AppHost.Field<Border>(s.Gauge is TPlexUIWide ? s.Gauge : s.Ui, s.Gauge is TPlexUIWide ? "panel2" : "dynamicPanel").Content == log, "the log view shown");
            return log;
        }

        /// <summary>Types the count, presses Read and waits until the button is enabled again; the list's entries.</summary>
        private static async Task<List<LogEntry>> read(TPlexSession s, LogUI log, string count)
        {
            await s.App.Ui(() =>
            {
                AppHost.Field<Entry>(log, "logsToGet").Text = count;
                AppHost.Click(AppHost.Field<Button>(log, "readButton"));
            });
            await until(s, () => AppHost.Field<Button>(log, "readButton").IsEnabled, "the read to end");
            return await s.App.Ui(() => ((ObservableCollection<LogEntry>)AppHost.Field<CollectionView>(log, "table").ItemsSource).ToList());
        }

        /// <summary>The addresses of each AT+GETLOGS the device received.</summary>
        private static List<uint[]> requests(TPlexDevice d) => d.Commands.Where(c => c.StartsWith("AT+GETLOGS=")).Select(c =>
        {
            // "AT+GETLOGS=" is 11 characters, so the rest is the Base64 payload: a 32-bit count,
            // then that many 32-bit addresses from byte 4 on. A count of 2 reads bytes 4–7 and
            // 8–11.
            var b = Convert.FromBase64String(c[11..]);
            return Enumerable.Range(0, BitConverter.ToInt32(b)).Select(i => BitConverter.ToUInt32(b, 4 + 4 * i)).ToArray();
        }).ToList();

        /// <summary>A row's label texts (not the LEDs' own) and its LED colors, each with whether it is shown.</summary>
        private static List<(string, bool)> labels(View row) =>
            AppHost.All(row).OfType<Label>().Except(AppHost.All(row).OfType<TriStateLed>().SelectMany(AppHost.All)).Cast<Label>().Select(l => (l.Text, shown(l))).ToList();
        private static List<(Color, bool)> leds(View row) =>
            AppHost.All(row).OfType<TriStateLed>().Select(t => (((SolidColorBrush)AppHost.Field<Border>(t, "led").Background).Color, shown(t))).ToList();
        /// <summary>
        /// A non-visual element counts as shown. A visual one must be visible along with each
        /// parent, up to either the root or the enclosing CollectionView. Stopping at the list
        /// means a row's items are judged by the row alone, not by where the list itself sits.
        /// </summary>
        private static bool shown(Element e) => e is not VisualElement v || v.IsVisible && (v.Parent == null || v.Parent is CollectionView || shown(v.Parent));

        /// <summary>FillLog right after the device is made: its clock (until AT+RTC=) stands at 2020-01-01 00:00:00 UTC, one record a minute up to it.</summary>
        private static string stamp(int minutesBefore) =>
            new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(-minutesBefore).ToLocalTime().ToString("MM/dd/yy HH:mm:ss");

        [Fact]
        public async Task Read_fetches_the_N_newest_records_in_batches_of_four_and_lists_their_time_event_and_values_up_to_what_the_device_holds()
        {
            // The 301 calibration points are k × 2.5, so the Level of 100 becomes the 250.00 shown
            // in the row.
            var device = new TPlexDevice(4721, 1) { Level = 100, TemperatureUnits = 1, Calibration = new() { Units = 3, Points = Enumerable.Range(0, 301).Select(k => ((string?)"", k * 2.5f)).ToArray() } };
            device.FillLog(10);
            await using var s = await TPlexSession.Connected(false, device);
            var log = await logView(s);
            await until(s, () => AppHost.Field<Label>(log, "availableLabel").Text == "logs from 10 available", "the count of the device's logs");

            var entries = await read(s, log, "6");
            // With 10 records the newest sits 9 records of 64 bytes above LogAddress. A read of 6
            // asks for records 9–6 in the first batch and 5–4 in the second, newest first.
            var top = TPlexDevice.LogAddress + 64 * 9u;
            Assert.Equal(new[] { Enumerable.Range(0, 4), Enumerable.Range(4, 2) }.Select(r => r.Select(i => (uint)(top - 64 * i)).ToArray()), requests(device));
            Assert.Equal(new[] { "TerminalConnected", "UnexpectedReset", "WarningOverride", "WarningReset", "Warning", "PermitReset" }, entries.Select(e => e.Message));
            Assert.Equal(1.0, await s.App.Ui(() => AppHost.Field<ProgressBar>(log, "pbar").Progress));
            var list = AppHost.Field<CollectionView>(log, "table");
            await s.App.Ui(() =>
            {
                var row = AppHost.Row(list, entries[1]);
                // entries[1] was written one minute before the device clock. The row is collapsed,
                // so only its time and event are shown, and its four values are present but
                // hidden.
                Assert.Equal(new[] { (stamp(1), true), ("UnexpectedReset", true), ("250.00", false), ("25.00", false), ("70.70 °F", false), ("12.50", false) }, labels(row));
            });

            entries = await read(s, log, "50");
            // Skip(2) drops the first read's two requests. Asking for 50 when only 10 exist yields
            // batches of 4, 4 and 2, stopping at what the device holds.
            Assert.Equal(new[] { 4, 4, 2 }, requests(device).Skip(2).Select(r => r.Length));
            Assert.Equal(Enumerable.Range(0, 10).Select(stamp), entries.Select(e => e.TimeStamp));
            Assert.Equal("Reboot", entries[^1].Message);
        }

        [Fact]
        public async Task Read_goes_on_from_the_bottom_of_the_log_area_to_the_top_of_its_last_sector()
        {
            var device = new TPlexDevice(4721, 1);
            device.FillLog(6);
            // The first record is placed three slots before the end of the log area. The six
            // records therefore fill the last three slots and the first three, with the newest at
            // LogAddress + 128.
            device.LogFirst = TPlexDevice.LogSlots - 3;
            await using var s = await TPlexSession.Connected(false, device);
            var log = await logView(s);

            var entries = await read(s, log, "6");
            // The first batch reads slots 2, 1 and 0 from LogAddress, then wraps to the address 64
            // bytes below 0x433000 and goes on downward from there.
            Assert.Equal(new[] { TPlexDevice.LogAddress + 128, TPlexDevice.LogAddress + 64, TPlexDevice.LogAddress, 0x433000u - 64 }, requests(device)[0]);
            Assert.Equal(Enumerable.Range(0, 6).Select(stamp), entries.Select(e => e.TimeStamp));
        }

        [Fact]
        public async Task Tapping_an_entry_expands_it_with_its_input_states_and_collapses_the_one_expanded_before()
        {
            var device = new TPlexDevice(4722, 1);
            device.SetInput(7, 1); // LV1 tripped: no permit
            device.SetInput(1, 2); // LLP disabled
            // The first record is written with LV1 tripped and LLP disabled, and the second after
            // LV1 clears. So entries[1] holds the trip and entries[0], the newest, does not.
            device.FillLog(1);
            device.SetInput(7, 0);
            device.FillLog(1);
            await using var s = await TPlexSession.Connected(true, device);
            var log = await logView(s);
            var entries = await read(s, log, "2");
            var list = AppHost.Field<CollectionView>(log, "table");

            await s.App.Ui(() =>
            {
                var (newest, older) = (AppHost.Row(list, entries[0]), AppHost.Row(list, entries[1]));
                Assert.Equal(new[] { (Colors.OrangeRed, true) }, leds(older).Where(l => l.Item2)); // only its permit, tripped
                AppHost.Tap(older);
                var (r, g, o) = (Colors.OrangeRed, Colors.Lime, Colors.Gray);
                // LV1 LV2 LV3 VV1 VV2 VV3 LLP TKP PTO, then Warning, Shutdown and Permit
                Assert.Equal(new[] { r, g, g, g, g, g, o, g, g }, leds(older).Where(l => l.Item2).Select(l => l.Item1).Take(9));
                Assert.Equal(r, leds(older).Last().Item1);
                // Skip(2) drops the time and event labels, leaving only the values that expanding
                // the row made visible.
                Assert.Equal(new[] { "0.00", "30.00", "21.50 °C", "12.50" }, labels(older).Skip(2).Where(l => l.Item2).Select(l => l.Item1));

                AppHost.Tap(newest);
                Assert.Equal(new[] { g, g, g, g, g, g, o, g, g }, leds(newest).Where(l => l.Item2).Select(l => l.Item1).Take(9));
                Assert.Equal(g, leds(newest).Last().Item1);
                Assert.Equal(new[] { (r, true) }, leds(older).Where(l => l.Item2)); // collapsed again
            });
        }

        [Fact]
        public async Task Erase_asks_first_then_the_device_clears_its_log_its_reply_is_shown_and_a_later_Read_finds_no_records()
        {
            var device = new TPlexDevice(4723, 1);
            device.FillLog(5);
            await using var s = await TPlexSession.Connected(true, device);
            var log = await logView(s);
            Assert.Equal(5, (await read(s, log, "50")).Count);
            var erase = AppHost.Field<Button>(log, "clearLogButton");

            // The first press answers the confirmation with Cancel. Only the question alert
            // appears and no command goes to the device.
            s.App.Host.AnswerAlert = a => Task.FromResult(false);
            await s.App.Ui(() => AppHost.Click(erase));
            await Wait.Until(() => s.App.Host.Alerts.Count == 1, 3000, "the question");
            Assert.Equal(("Device Log Erase", "This will erase the log event cache in the device, do you want to procceed?"), s.App.Host.Alerts.Single());

            s.App.Host.AnswerAlert = a => Task.FromResult(true);
            await s.App.Ui(() => AppHost.Click(erase));
            await Wait.Until(() => s.App.Host.Alerts.Count == 3, 3000, "the device's reply");
            Assert.Equal(("Device Response", "CLEARLOG OK"), s.App.Host.Alerts.Last());
            Assert.Single(device.Commands, "AT+CLEARLOG"); // none after the Cancel
            Assert.Empty(device.Log);
            await until(s, () => AppHost.Field<Label>(log, "availableLabel").Text == "logs from 0 available", "the count of the device's logs");

            // With 0 records available, Read sends no AT+GETLOGS at all. The request count stays
            // the same and the list comes back empty.
            var gets = requests(device).Count;
            Assert.Empty(await read(s, log, "50"));
            Assert.Equal(gets, requests(device).Count);

            // An unresponsive device still produces the question (alert 4), then a no-response
            // alert (alert 5) within the 5 s wait.
            device.Responsive = false;
            await s.App.Ui(() => AppHost.Click(erase));
            await Wait.Until(() => s.App.Host.Alerts.Count == 5, 5000, "no answer");
            Assert.Equal(("", "No response from device"), s.App.Host.Alerts.Last());
        }
    }
}
