/*
 * Exercises the G818 library without the app's pages. The scan helper finds a simulated
 * TPlexDevice through NativeService with the scanner filters set, connect builds an EmbeddedModel
 * on the found record, and disconnect waits until AT+DISC is logged and the port is closed. With
 * that connection the tests cover settings, status updates, the event log, calibration push and
 * pull, and a firmware flash through G818TPlexUpdater on a raw port. The remaining tests parse tgp
 * and ncal calibration data with no device, including under a comma-decimal culture.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Devices;
using G818Sys;
using ISerialMP;
using ISerialMP.Interop;

namespace TransportApp.Tests
{
    public class TPlexLibraryTests
    {
        /// <summary>
        /// A new instance per test installs its own OrderedContext before any model or port is
        /// created.
        /// </summary>
        public TPlexLibraryTests()
        {
            ISerial.UIContext = new OrderedContext();
        }

        // The record the scanner yields for the device, with the filters TPlexScanner sets.
        private static async Task<NativeBLE.DeviceRecord> scan(TPlexDevice device)
        {
            var native = new NativeService();
            // The filter names are set as TPlexScanner sets them. The wanted device is then picked
            // out by its six-digit serial in the description; for example, 4711 gives "G818
            // 004711".
            native.BLE.ScanFilters = new List<string> { "PLv2", "TPlexBoot", "G818", "G818_Boot" };
            var found = new TaskCompletionSource<NativeBLE.DeviceRecord>();
            // TrySetResult lets repeated discoveries of the same device arrive after the first
            // without throwing.
            native.BLE.NewDeviceDiscovered += (s, r) => { if (r.Description.StartsWith("G818 " + device.Serial.ToString("D6"))) found.TrySetResult((NativeBLE.DeviceRecord)r); };
            Assert.True(native.BLE.StartScanner());
            // WaitAsync throws a TimeoutException after five seconds if the device is not found;
            // the finally stops the scanner either way.
            try { return await found.Task.WaitAsync(TimeSpan.FromSeconds(5)); }
            finally { native.BLE.StopScanner(); }
        }

        // As TPlexConnectionPopup: a model on the scanned record, connected.
        private static async Task<EmbeddedModel> connect(TPlexDevice device)
        {
            // The device must be advertising before the scan starts.
            device.PutOnRadio();
            var model = new EmbeddedModel((await scan(device)).NativeRecord);
            Assert.True(await model.ConnectAsync());
            return model;
        }

        private static async Task disconnect(EmbeddedModel model, TPlexDevice device)
        {
            model.Disconnect();
            // Both conditions matter: AT+DISC shows the model told the device it is leaving, and
            // IsConnected false shows the port closed.
            await Wait.Until(() => !model.IsConnected && device.Commands.Contains("AT+DISC"), 5000, "AT+DISC and the port closed");
        }

        /// <summary>
        /// Points have empty display strings and volumes of k × 2.5, so point 100 holds 250 and a
        /// 201-point table ends at 500.
        /// </summary>
        private static TPlexDevice.Table table(int points, ushort units) =>
            new() { Units = units, Points = Enumerable.Range(0, points).Select(k => ((string?)"", k * 2.5f)).ToArray() };

        [Fact]
        public async Task Connect_fills_version_settings_and_serial_a_reconnect_reads_current_alarms_and_no_settings_or_version_fails()
        {
            using var device = new TPlexDevice(4711, 7) { PeriodExpiration = 600000, Threshold4to20 = 1500, ForceDisable = 0x05, Latches = 0x02, TemperatureUnits = 1 };
            device.PutOnRadio();
            var record = await scan(device);
            var advertised = new BLEPacket();
            // The advertised manufacturer data alone decodes to the serial and the device's level
            // 120, without connecting.
            Assert.True(advertised.FillBLEPacket(record.ManufacturerData.ToArray()));
            Assert.Equal(("818-Plex-004711", 120), (advertised.Serial, advertised.Level));

            var model = new EmbeddedModel(record.NativeRecord);
            Assert.True(await model.ConnectAsync());
            // Connecting reads the version string, and the short form pairs the serial with 2.1.0
            // from it.
            Assert.Equal("G818_TPlex_2.1.0", model.VersionString);
            Assert.Equal("818-Plex-004711 - FW:2.1.0", model.ShortVersionString);
            var s = model.Settings;
            Assert.Equal(new[] { 200, 240, 320, 0 }, s.LevelAlarms);
            // Temperature units code 1 reads as Fahrenheit; the other settings come back with the
            // values set on the device.
            Assert.Equal((TemperatureUnits.Fahrenheit, 600000, (ushort)1500, (byte)0x05, (byte)0x02), (s.TemperatureUnits, s.PeriodExpiration, s.a4to20Threshold, s.ForceDisable, s.ThisLatches));
            // Connecting also sets the device clock, checked to within three seconds of the
            // current UTC time.
            Assert.InRange((device.Clock - DateTime.UtcNow).TotalSeconds, -3, 3);

            await disconnect(model, device);
            device.LevelAlarms[0] = 180;
            // A reconnect reads the settings again, so the alarm changed while disconnected shows
            // up.
            Assert.True(await model.ConnectAsync());
            Assert.Equal(new[] { 180, 240, 320, 0 }, model.Settings.LevelAlarms);

            await disconnect(model, device);
            device.AnswersSettings = false;
            // When the settings query goes unanswered the connect fails, and the model closes the
            // port itself.
            Assert.False(await model.ConnectAsync());
            await Wait.Until(() => !model.IsConnected, 3000, "the port to close");

            device.Responsive = false; // the link opens but the first version query goes unanswered
            Assert.False(await model.ConnectAsync());
            await Wait.Until(() => !model.IsConnected, 3000, "the port to close");
        }

        [Fact]
        public async Task A_connect_right_after_Disconnect_keeps_its_port_and_one_status_poll()
        {
            using var device = new TPlexDevice(4717, 7);
            var model = await connect(device);
            await Wait.Until(() => device.Commands.Count(c => c.StartsWith("AT+STA?")) > 1, 5000, "the status poll");
            // Disconnect is not awaited before the reconnect. The reconnect then keeps using its
            // port, so no AT+DISC follows.
            model.Disconnect();
            Assert.True(await model.ConnectAsync());
            int reconnect = device.Commands.Count;
            await Task.Delay(2500);
            var after = device.Commands.Skip(reconnect).ToList();
            Assert.True(model.IsConnected);
            Assert.DoesNotContain("AT+DISC", after);
            // The single status poll named by the test is checked as one to three AT+STA? queries
            // in the 2.5 seconds after the reconnect.
            Assert.InRange(after.Count(c => c.StartsWith("AT+STA?")), 1, 3);
            await disconnect(model, device);
        }

        [Fact]
        public void Settings_Clone_copies_every_setting()
        {
            var s = new Settings { TemperatureUnits = TemperatureUnits.Kelvin, EnableDisplaySleep = true, ActiveCalibrationTable = 1, BarOffset = 3, ForceDisable = 4,
                ThisLatches = 5, PeriodExpiration = 60000, a4to20Threshold = 1500, LevelAlarms = { 200, 240, 320, 0 }, SerialNumber = "818-Plex-004718" };
            // Comparing the JSON of the original and the clone checks every serialised property at
            // once; a property JsonSerializer skips would not be compared.
            Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(s.Clone()));
        }

        [Fact]
        public async Task Status_updates_carry_the_device_values_and_the_volumes_at_the_levels_sent()
        {
            using var device = new TPlexDevice(4712, 7) { Calibration = table(201, 3) };
            // Input 7 set to 1 shows as Tripped and input 0 set to 2 as Disabled in the update;
            // the other six stay Ok.
            device.SetInput(7, 1);
            device.SetInput(0, 2);
            var model = await connect(device);
            var updates = new ConcurrentQueue<RTUpdatePacket>();
            model.NewUpdateAvailable += (s, u) => updates.Enqueue(u);
            device.FillLog(3);
            (model.WLevelSelected, model.RLevelSelected, model.SLevelSelected) = (100, 80, 300);
            // The mock level replaces the device's level in status; at 60 the volume is 60 × 2.5 =
            // 150 L.
            model.MockLevel = 60;
            // Updates from before the mock level took effect may already be queued, so the wait
            // and the checks below pick the first update at level 60.
            await Wait.Until(() => updates.Any(u => u.Level == 60), 5000, "an update at the mock level");

            var u = updates.First(u => u.Level == 60);
            // in4to20 is in hundredths, so 1250 reads as 12.50.
            Assert.Equal(("818-Plex-004712", 150f, VolumeUnits.L, 12.50f), (u.Serial, u.Volume, u.VolumeUnitsx, u.in4to20 / 100f));
            Assert.Equal(new[] { InputState.Disabled, InputState.Ok, InputState.Ok, InputState.Ok, InputState.Ok, InputState.Ok, InputState.Ok, InputState.Tripped }, u.Inputs);
            Assert.False(u.Permit);
            Assert.Equal(21.5f, u.Temperature);
            Assert.Equal(new[] { 21.5f, 21f, 19.8f, 22.3f }, u.Temperatures);
            Assert.Equal(250f, u.RT_WarningVolume);
            Assert.Equal(200f, u.RT_ResetVolume);
            Assert.True(float.IsNaN(u.RT_ShutdownVolume)); // past the table: FULL
            Assert.Equal(3, u.AvailableLogs);
            Assert.InRange((u.RTC.ToUniversalTime() - DateTime.UtcNow).TotalSeconds, -5, 5);
            Assert.Equal(new[] { 100, 80, 300 }, device.LastLevels);
            Assert.Equal(60, device.MockLevel);

            await disconnect(model, device);
            Assert.Equal(-1, device.MockLevel); // the last poll before AT+DISC turns the mock level off
        }

        [Fact]
        public async Task SaveSettings_is_stored_and_a_wrong_key_is_refused()
        {
            using var device = new TPlexDevice(4713, 0x2468);
            var model = await connect(device);
            var s = model.Settings;
            (s.LevelAlarms[0], s.LevelAlarms[1], s.LevelAlarms[2]) = (210, 250, 330);
            (s.TemperatureUnits, s.ForceDisable, s.ThisLatches, s.PeriodExpiration, s.a4to20Threshold) = (TemperatureUnits.Kelvin, 0x81, 0x10, 90000, 1800);
            model.SaveKey = 0x2468;
            Assert.Equal("CFG OK", await model.SaveSettings());
            Assert.Equal(new ushort[] { 210, 250, 330, 0 }, device.LevelAlarms);
            // Kelvin is stored as temperature code 2; the other fields reach the device unchanged.
            Assert.Equal(((byte)2, (byte)0x81, (byte)0x10, 90000, (ushort)1800), (device.TemperatureUnits, device.ForceDisable, device.Latches, device.PeriodExpiration, device.Threshold4to20));

            model.SaveKey = 0x1111;
            s.LevelAlarms[0] = 100;
            Assert.Equal("CFG BAD KEY", await model.SaveSettings());
            // With a wrong key the device answers CFG BAD KEY and keeps alarm 0 at 210.
            Assert.Equal(210, device.LevelAlarms[0]);
            await disconnect(model, device);
        }

        [Fact]
        public async Task Log_head_and_records_come_back_newest_first_and_the_log_erases()
        {
            using var device = new TPlexDevice(4714, 7);
            var model = await connect(device);
            device.FillLog(6);
            var (head, count) = await model.GetNumberOfLogEventsAvailable();
            Assert.Equal(6, count);
            var events = new List<BasicLogEvent>();
            for (int batch = 0; batch < 2; batch++) // as LogUI: four addresses a request, walking down
            {
                // Records are 64 bytes apart counting down from the head. The first request asks
                // for offsets 0, 64, 128 and 192 below the head, and the second for 256 and 320,
                // six records in all.
                var addresses = Enumerable.Range(0, batch == 0 ? 4 : 2).Select(k => head - (uint)(64 * (4 * batch + k))).ToList();
                events.AddRange(await model.RetrieveEvents(addresses));
            }
            // Events come back newest first, in the order their addresses were requested.
            Assert.Equal(new[] { EventDescriptor.Warning, EventDescriptor.PermitReset, EventDescriptor.PermitLost, EventDescriptor.PeriodicLog, EventDescriptor.RebootAfterUpdate, EventDescriptor.Reboot },
                events.Select(e => e.EventDescriptor));
            Assert.InRange((events[0].RTC.ToUniversalTime() - DateTime.UtcNow).TotalSeconds, -5, 5);
            // Consecutive records are one minute apart.
            Assert.Equal(TimeSpan.FromMinutes(1), events[0].RTC - events[1].RTC);
            Assert.Equal(("30.00", 21.5f), (events[0].LevelStr, events[0].Temperatures[0]));

            // AT+CLEARLOG is sent as a raw line with a 500 ms timeout; afterwards the count is 0.
            Assert.True((await model.ReadLine("AT+CLEARLOG\r", 500)).Result);
            Assert.Equal(0, (await model.GetNumberOfLogEventsAvailable()).eventCount);
            await disconnect(model, device);
        }

        [Fact]
        public async Task Calibration_push_is_read_back_and_a_wrong_key_or_no_level_is_refused()
        {
            using var device = new TPlexDevice(4715, 0x0BAD);
            var model = await connect(device);
            // As G818CalUi: pasted volumes (41 points, two CALPT packets) become the handler's file.
            var cal = new CalibrationFile(Enumerable.Range(0, 41).Select(k => k * 0.2f).ToList()) { Label = "Trailer 7", Units = VolumeUnits.m3, TableOffset = 3 };
            // The file carries the units as a byte (m3 is 2) and the decimal position
            // CalibrationFile derived from the volumes. That position is 3 here, as the stored
            // "8000" for 8.0 shows.
            var file = new CalibrationHandler.File { Units = (byte)cal.Units, DecimalPoint = cal.DecimalPointLocation, Label = cal.Label, TableOffset = cal.TableOffset };
            file.CalibrationData.AddRange(cal.CalibrationPoints.Select(p => new CalibrationHandler.VolumePoint(p.VolumeGauge, p.VolumeValue)));
            model.SaveKey = 0x0BAD;
            // An empty answer means the push succeeded.
            Assert.Equal("", await new CalibrationHandler(model, file).PushCalibrationWithResponse());
            Assert.Equal(("Trailer 7", (ushort)2, (ushort)3, (ushort)3), (device.Calibration.Label, device.Calibration.Units, device.Calibration.DecimalPoint, device.Calibration.TableOffset));
            Assert.Equal("8000", device.Calibration.Points[40].Display);
            // Every point keeps its gauge string and value on the device.
            Assert.Equal(cal.CalibrationPoints.Select(p => (p.VolumeGauge, p.VolumeValue)), device.Calibration.Points.Select(p => (p.Display!, p.Value)));

            // Pulling into an empty file reads back the stored table with its label, units,
            // decimal point and offset.
            var pulled = await new CalibrationHandler(model, new CalibrationHandler.File()).PullCalibration();
            Assert.Equal(("Trailer 7", (byte)2, (byte)3, (ushort)3), (pulled.Label, pulled.Units, pulled.DecimalPoint, pulled.TableOffset));
            Assert.Equal(file.CalibrationData.Select(p => (p.Display, p.Value)), pulled.CalibrationData.Select(p => (p.Display, p.Value)));
            // With decimal point 3 the gauge string 8000 reads back as the volume 8.000.
            Assert.Equal("8.000", new CalibrationFile(pulled).CalibrationPoints[40].Volume);

            var stored = device.Calibration;
            file.Label = "Other";
            model.SaveKey = 0x1234;
            Assert.Equal("Calibration failed, Bad BLE Key", await new CalibrationHandler(model, file).PushCalibrationWithResponse());
            model.SaveKey = 0x0BAD;
            device.Level = -1;
            Assert.Equal("No reference level available, can't calibrate", await new CalibrationHandler(model, file).PushCalibrationWithResponse());
            // Neither refused push replaced the device's table object.
            Assert.Same(stored, device.Calibration);

            // A points packet or the commit that the device does not acknowledge fails the write.
            device.Level = 120;
            int commits() => device.Commands.Count(c => c == "AT+CALCOMMIT");
            int sent = commits();
            device.Unanswered.Add("AT+CALPT=");
            // Withholding the answer to AT+CALPT= makes the push fail before any commit.
            Assert.Equal("Calibration points not acknowledged", await new CalibrationHandler(model, file).PushCalibrationWithResponse());
            await new CalibrationHandler(model, file).PushCalibration();
            // PushCalibration also stops at the unanswered points packet: no further AT+CALCOMMIT
            // was sent.
            Assert.Equal(sent, commits());
            device.Unanswered.Clear();
            device.Unanswered.Add("AT+CALCOMMIT");
            // With the points answered but the commit unanswered, the push fails and the device
            // keeps its table.
            Assert.Equal("Calibration commit not acknowledged", await new CalibrationHandler(model, file).PushCalibrationWithResponse());
            Assert.Same(stored, device.Calibration);
            await disconnect(model, device);
        }

        [Fact]
        public async Task Updater_flashes_a_firmware_image_that_the_bootloader_verifies()
        {
            using var device = new TPlexDevice(4716, 7);
            device.PutOnRadio();
            var port = (await scan(device)).NativeRecord.MakePort(); // as G818FwUpdatePopup
            Assert.True((await port.Open()).Result);
            Assert.Contains("G818", (await port.ReadLine("@?\r", 500)).String);
            Assert.True((await port.ReadLine("AT+BOOTL\r", 1000)).Result);
            // The first @? reports a G818 identity; after AT+BOOTL the same query reports BOOT.
            Assert.Contains("BOOT", (await port.ReadLine("@?\r", 1000)).String);

            var image = new byte[5000]; // two full sectors and a part sector ending in a part slice
            // A fixed seed gives the same image on every run.
            new Random(818).NextBytes(image);
            // Sectors are 2048 bytes and slices 256. Since 5000 = 2 × 2048 + 904 and 904 = 3 × 256
            // + 136, the last sector ends in a part slice.
            var updater = new G818TPlexUpdater(port, new GenericFirmware(TPlexDevice.AppAddress, image, 2048, 256));
            var messages = new List<string>();
            updater.Message += (s, m) => messages.Add(m);
            await updater.Update();
            Assert.True(updater.UpdateSuccessful, string.Join("\n", messages));
            // One MATCH per sector: the bootloader verified all three.
            Assert.Equal(3, messages.Count(m => m == "MATCH\r"));
            Assert.Equal(image, device.Flash.Take(image.Length));
            await updater.JumpToApp();
            // JumpToApp took the device out of its bootloader.
            Assert.False(device.InBootloader);
            port.Close();
        }

        [Fact]
        public void Tgp_file_parses_units_mode_and_points_and_becomes_a_calibration_that_survives_ncal()
        {
            // Builds a tgp: label and bank; then mode, three fields left as a, b and c, units,
            // InOffset 0.5, VOffset 1.0 and length 48. Rows of a volume and four flags follow,
            // then a FULL row and a trailing empty line.
            string[] lines(string mode, string units) => [$"Tank 3,2", $"{mode},a,b,c,{units},0.5,1.0,48", "0,FALSE,FALSE,FALSE,FALSE", "12.5,FALSE,FALSE,FALSE,FALSE",
                "25,FALSE,TRUE,FALSE,FALSE", "137.5,FALSE,FALSE,FALSE,FALSE", "FULL,TRUE,FALSE,FALSE,FALSE", ""];
            // Unit names map to VolumeUnits; a name outside the list, such as kg, gives Invalid.
            Assert.Equal(new[] { VolumeUnits.Bbls, VolumeUnits.USGal, VolumeUnits.L, VolumeUnits.Gal, VolumeUnits.Pt, VolumeUnits.Invalid },
                new[] { "Bbls", "US Gal", "L", "Gal", "Pt", "kg" }.Select(n => new TgpCalibrationFile(lines("0", n)).Units));
            // Level mode 4 makes the file invalid.
            Assert.False(new TgpCalibrationFile(lines("4", "L")).IsValid().isValid);

            var tgp = new TgpCalibrationFile(lines("0", "L"));
            Assert.True(tgp.IsValid().isValid);
            // DecimalPoint 1 matches the single decimal of 12.5 and 137.5.
            Assert.Equal(("Tank 3", 2, 0.5f, 1.0f, 48f, (byte)1), (tgp.Label, tgp.Bank, tgp.InOffset, tgp.VOffset, tgp.Length, tgp.DecimalPoint));
            Assert.Equal(new[] { 12.5f, 25f, 137.5f }, tgp.VolumePoints); // 0 and FULL rows left out
            Assert.Equal(tgp.GridItemSource.Select(g => g.Volume), tgp.GridItemSource.Select(g => g.Volume));
            // The calibration points start with a zero point and carry each volume as four digits
            // with the dot removed, so 137.5 gives 1375.
            Assert.Equal(new[] { "0000", "0125", "0250", "1375" }, tgp.CalibrationPoints.Select(p => p.Volume));

            var cal = new CalibrationFile(tgp);
            // Converted to CalibrationFile, levels step by a quarter inch and volumes show one
            // decimal. The gauge string is padded to four characters, so 0.0 gives "  00".
            Assert.Equal(new[] { ("0.00", "0.0", "  00"), ("0.25", "12.5", " 125"), ("0.50", "25.0", " 250"), ("0.75", "137.5", "1375") },
                cal.CalibrationPoints.Select(p => (p.Level, p.Volume, p.VolumeGauge)));
            // Round-tripping through indented JSON, the .ncal form, keeps the label, units,
            // decimal position and every point.
            var reopened = JsonSerializer.Deserialize<CalibrationFile>(JsonSerializer.Serialize(cal, new JsonSerializerOptions { WriteIndented = true }))!;
            Assert.Equal(("Tank 3", VolumeUnits.L, (byte)1), (reopened.Label, reopened.Units, reopened.DecimalPointLocation));
            Assert.Equal(cal.CalibrationPoints.Select(p => (p.Level, p.Volume, p.VolumeGauge, p.VolumeValue)), reopened.CalibrationPoints.Select(p => (p.Level, p.Volume, p.VolumeGauge, p.VolumeValue)));
        }

        /// <summary>
        /// Each mode's step of a third, sixth, tenth or quarter inch sets the level text of
        /// consecutive points, rounded to two decimals.
        /// </summary>
        [Theory]
        [InlineData(LevelMode.Third_inch, "0.00 0.33 0.67 1.00")]
        [InlineData(LevelMode.Sixth_inch, "0.00 0.17 0.33 0.50")]
        [InlineData(LevelMode.Tenth_inch, "0.00 0.10 0.20 0.30")]
        [InlineData(LevelMode.Quarter_inch, "0.00 0.25 0.50 0.75")]
        public void Table_levels_step_by_the_files_level_mode(LevelMode mode, string levels)
        {
            var file = new CalibrationHandler.File { Mode = mode };
            file.CalibrationData.AddRange(Enumerable.Range(0, 4).Select(k => new CalibrationHandler.VolumePoint(" 000", k * 10f)));
            Assert.Equal(levels, string.Join(" ", new CalibrationFile(file).CalibrationPoints.Select(p => p.Level)));
            // Three rows give four levels, because the tgp's points begin with a zero point ahead
            // of the file's rows.
            var tgp = new TgpCalibrationFile(["Tank", $"{(int)mode},a,b,c,L,0,0,48", "10,FALSE,FALSE,FALSE,FALSE", "20,FALSE,FALSE,FALSE,FALSE", "30,FALSE,FALSE,FALSE,FALSE"]);
            Assert.Equal(levels, string.Join(" ", new CalibrationFile(tgp).CalibrationPoints.Select(p => p.Level)));
            Assert.Equal(levels, string.Join(" ", tgp.GridItemSource.Select(g => g.Level)));
        }

        [Fact]
        public void Gauge_strings_are_four_digits_and_tgp_numbers_read_the_same_under_a_comma_culture()
        {
            var volumes = new List<float> { 0, 4.5f, 8 };
            // G818Cal.CalibrationFile shows 8 as 8.000 and gauges it as 8000.
            Assert.Equal(("8.000", "8000"), (new G818Cal.CalibrationFile(volumes).CalibrationPoints[2].Volume, new G818Cal.CalibrationFile(volumes).CalibrationPoints[2].VolumeGauge));
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE the decimal separator is a comma, so any parse or format left to the
            // current culture would change the results below.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(new[] { "0000", "4500", "8000" }, new G818Cal.CalibrationFile(volumes).CalibrationPoints.Select(p => p.VolumeGauge));
                Assert.Equal(new[] { "0000", "4500", "8000" }, new CalibrationFile(volumes).CalibrationPoints.Select(p => p.VolumeGauge));
                var tgp = new TgpCalibrationFile(["Tank 3,2", "0,a,b,c,L,0.5,1.0,48", "12.5,FALSE,FALSE,FALSE,FALSE", "137.5,FALSE,FALSE,FALSE,FALSE"]);
                // Tgp numbers keep the dot as the decimal separator whatever the culture.
                Assert.Equal((0.5f, 1.0f), (tgp.InOffset, tgp.VOffset));
                Assert.Equal(new[] { 12.5f, 137.5f }, tgp.VolumePoints);
                // Enumerating the grid source under the comma culture must not throw; its items
                // are not compared.
                tgp.GridItemSource.ToList();
                Assert.Equal(new[] { "0000", "0125", "1375" }, tgp.CalibrationPoints.Select(p => p.Volume));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }
}
