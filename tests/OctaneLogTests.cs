/*
 * Drives the log view against a simulated Octane gauge. Each test fills the gauge's tanks and log
 * before it goes on the radio, reaches the log view, types a count and presses Read. It then
 * compares the gauge's AT+GETLOGS commands, the listed entries, and their row labels or CSV lines
 * with the gauge's records. Every view access runs inside s.App.Ui, and read returns only once the
 * Read button is enabled again.
 */
using System.Collections.ObjectModel;
using Devices;
using G808BT3Sys;
using ISerialMP;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class OctaneLogTests
    {
        public OctaneLogTests()
        {
            // xUnit builds a new instance per test, so each test gets its own single-thread
            // context for posted callbacks.
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>Tanks 1-3 of a gauge in °F: 20 us_gal at 21.5 °C, 10.5 liters at -10 °C (below its temperature setpoint), no calibration and no temperature.</summary>
        private static void tanks(OctaneGauge d)
        {
            d.Fahrenheit = true;
            d.Tanks[0].Level = 40;
            d.Tanks[1].Table.Units = 3;
            d.Tanks[1].Level = 21;
            // Temperatures are hundredths of a degree Celsius: -1000 is the -10 °C later listed as
            // 14.00 °F.
            d.Tanks[1].Temperature = -1000;
            d.Tanks[2].BarState = -5;
            d.Tanks[2].Temperature = d.Tanks[2].TemperatureSetpoint = -6000;
        }

        /// <summary>The log view as a user reaches it: the Log tab when narrow, beside the tanks when wide.</summary>
        private static async Task<G800LogUi> logView(OctaneSession s)
        {
            // The Log tab button is visible only in the narrow layout. In the wide layout the log
            // is already beside the tanks, so no click is needed.
            await s.App.Ui(() => { var tab = AppHost.Field<Button>(s.Ui, "logButton"); if (tab.IsVisible) AppHost.Click(tab); });
            return s.Ui.LogUi;
        }

        /// <summary>Types the count, presses Read and waits until the button is enabled again; the list's entries.</summary>
        private static async Task<List<BasicLogEntry>> read(OctaneSession s, G800LogUi log, string count)
        {
            await s.App.Ui(() =>
            {
                AppHost.Field<Entry>(log, "logRequestCount").Text = count;
                AppHost.Click(AppHost.Field<Button>(log, "readButton"));
            });
            // Read stays disabled while batches are fetched, so its return to enabled marks the
            // end of the read.
            await s.Until(() => AppHost.Field<Button>(log, "readButton").IsEnabled, "the read to end");
            return await s.App.Ui(() => ((ObservableCollection<BasicLogEntry>)AppHost.Field<CollectionView>(log, "eventsView").ItemsSource).ToList());
        }

        /// <summary>The addresses of each AT+GETLOGS the gauge received.</summary>
        private static List<uint[]> requests(OctaneGauge d) => d.Commands.Where(c => c.StartsWith("AT+GETLOGS=")).Select(c =>
        {
            // After the 11-character prefix comes base64 whose bytes are an Int32 count, then that
            // many UInt32 addresses.
            var b = Convert.FromBase64String(c[11..]);
            return Enumerable.Range(0, BitConverter.ToInt32(b)).Select(i => BitConverter.ToUInt32(b, 4 + 4 * i)).ToArray();
        }).ToList();

        private static double progress(G800LogUi log) => AppHost.Field<ProgressBar>(log, "pBar").Progress;

        /// <summary>The texts of the visible labels of the list's row for an entry.</summary>
        private static List<string> row(G800LogUi log, BasicLogEntry e) =>
            AppHost.All(AppHost.Row(AppHost.Field<CollectionView>(log, "eventsView"), e)).OfType<Label>().Where(l => l.IsVisible).Select(l => l.Text).ToList();

        /// <summary>
        /// Record times are seconds after 2020-01-01 UTC, shown in local time.
        /// </summary>
        private static string stamp(uint seconds, string format) =>
            new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime().ToString(format);

        [Fact]
        public async Task Read_fetches_the_N_newest_records_in_batches_of_16_and_lists_them_with_their_units_and_the_progress_at_the_end()
        {
            await using var s = await OctaneSession.Start(false, "G808", 3, d => { tanks(d); d.FillLog(40); });
            var log = await logView(s);
            await s.Until(() => s.Ui.LogUi == AppHost.Field<Border>(s.Ui, "multiPanel").Content, "the Log tab");
            await s.Until(() => AppHost.Field<Label>(log, "availableLabel").Text == "from 40 available", "the count of the gauge's logs");

            var entries = await read(s, log, "20");
            // Address of record 39, the newest, with records 16 address units apart from LogBase.
            var top = OctaneGauge.LogBase + 16 * 39u;
            // Twenty records take two requests walking down from the newest: 16 addresses from top
            // to top-240, then 4 from top-256 to top-304.
            Assert.Equal(new[] { Enumerable.Range(0, 16), Enumerable.Range(16, 4) }.Select(r => r.Select(i => (uint)(top - 16 * i)).ToArray()), requests(s.Device));
            // Entries are listed newest first, so they match the log's last 20 records reversed.
            Assert.Equal(s.Device.Log.AsEnumerable().Reverse().Take(20).Select(r => r.Time), entries.Select(e => e.Timestamp));
            Assert.Equal(1.0, await s.App.Ui(() => progress(log)));

            // Newest: record 39 (event 9, tanks 1 and 2); next: record 38 (tanks 3 and 1).
            var time = s.Device.Log[39].Time;
            // Only visible labels count. 21.5 °C and -10 °C read as 70.70 °F and 14.00 °F because
            // the gauge is set to Fahrenheit.
            Assert.Equal(new[] { stamp(time, "dd-MM-yyyy HH:mm"), "TemperatureAlarm", "Tank 1", "20 us_gal / 70.70 °F", "Tank 2", "10.5 liters / 14.00 °F", "Temp" },
                await s.App.Ui(() => row(log, entries[0])));
            Assert.Equal(new[] { "OverflowReset", "Tank 3", "NoCal", "Tank 1", "20 us_gal / 70.70 °F" }, (await s.App.Ui(() => row(log, entries[1]))).Skip(1));
        }

        [Fact]
        public async Task Read_stops_at_what_the_gauge_holds_and_an_empty_log_lists_nothing_and_Save_says_so_then_this_platform_refuses_it()
        {
            await using var s = await OctaneSession.Start(true, "G808", 2);
            var log = await logView(s);
            Assert.Empty(await read(s, log, "5"));
            // An empty log sends no AT+GETLOGS at all.
            Assert.Empty(requests(s.Device));
            // Counting the alerts first lets the wait see the alert Save raises, not an earlier
            // one.
            var alerts = s.App.Host.Alerts.Count;
            await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(log, "saveButton")));
            await Wait.Until(() => s.App.Host.Alerts.Count > alerts, 3000, "the Save answer");
            Assert.Equal("Nothing to save", s.App.Host.Alerts.Last().Message);

            s.Device.FillLog(5);
            var entries = await read(s, log, "8");
            Assert.Equal(s.Device.Log.AsEnumerable().Reverse().Select(r => r.Time), entries.Select(e => e.Timestamp));
            // A request for 8 is cut to the 5 records held and fetched in a single batch; Single
            // also shows the empty read sent none.
            Assert.Equal(5, requests(s.Device).Single().Length);
            Assert.Equal(1.0, await s.App.Ui(() => progress(log)));
            await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(log, "saveButton")));
            await Wait.Until(() => s.App.Host.Alerts.Last().Message == "Platform not supported", 3000, "the platform's refusal");
        }

        [Theory]
        [InlineData(true, "70.70 F", "14.00 F")]
        [InlineData(false, "21.50 C", "-10.00 C")]
        public async Task The_CSV_that_Save_writes_holds_the_records_read_with_temperatures_in_the_unit_it_labels(bool fahrenheit, string t1, string t2)
        {
            await using var s = await OctaneSession.Start(true, "G808", 3, d => { tanks(d); d.Fahrenheit = fahrenheit; d.FillLog(3); });
            var entries = await read(s, await logView(s), "3");
            // Entries, and so these lines, are newest first.
            var lines = entries.Select(e => e.GetCSV().Split(',')).ToList();

            Assert.Equal(BasicLogEntry.Header.Split(',').Length, lines[0].Length);
            Assert.Equal(s.Device.Log.AsEnumerable().Reverse().Select(r => stamp(r.Time, "dd-MM-yyyy HH:mm (z)")), lines.Select(l => l[0]));
            // Each tank block is number, volume with unit, temperature and four states. Tank 1's
            // 21.5 °C follows the chosen unit, and tank 3's temperature is N/A.
            Assert.Equal(new[] { "PeriodicLog", "3", "0.00 us_gal", "N/A", "Ok", "Ok", "Ok", "Ok", "1", "20.00 us_gal", t1, "Ok", "Ok", "Ok", "Ok" }, lines[0].Skip(1));
            // Take(9) checks just the first block: tank 2 at 10.50 liters, whose fourth state is
            // Tripped.
            Assert.Equal(new[] { "RebootAfterUpdate", "2", "10.50 liters", t2, "Ok", "Ok", "Ok", "Tripped", "3" }, lines[1].Skip(1).Take(9));
        }
    }
}
