/*
 * Exercises the gauge library, G800Gauge and G800Firmware, without the app's views, against test
 * gauges that advertise over BLE or serve a pseudo-terminal. The constructor starts the BLE
 * scanner with product filters and queues every record it discovers. seen finds a device's record
 * by name, and connect opens that record's port in synchronous line mode, reads the version, and
 * calls G800Gauge.Open. Tests then check advertisement decoding, configuration, real-time updates,
 * settings, calibration tables, logs, Close and firmware flashing. Each gauge from onRadio is kept
 * in devices, so Dispose can dispose it after the scanner stops.
 */
using System.Collections.Concurrent;
using Devices;
using G808BT3Sys;
using G808Cal;
using ISerialMP;
using ISerialMP.Interop;

namespace TransportApp.Tests
{
    public class OctaneLibraryTests : IDisposable
    {
        /// <summary>
        /// Serial numbers start at a random point and rise atomically, so each gauge made in this
        /// process gets a different serial and name.
        /// </summary>
        private static int nextSerial = Random.Shared.Next(100000, 400000);
        private readonly NativeService native = new();
        /// <summary>
        /// The discovery event adds to this queue while tests enumerate it, which ConcurrentQueue
        /// allows.
        /// </summary>
        private readonly ConcurrentQueue<UniversalDeviceRecord> records = new();
        private readonly List<OctaneGauge> devices = new();
        /// <summary>
        /// Only report fills this list, and only with the messages that come with negative
        /// progress.
        /// </summary>
        private readonly List<string> messages = new();

        public OctaneLibraryTests()
        {
            ISerial.UIContext = new OrderedContext();
            // The filters include B808 and B806, so devices in their bootloader are found too.
            native.BLE.ScanFilters = new List<string> { "G808", "G806", "G812", "B808", "B806" };
            native.BLE.NewDeviceDiscovered += (s, r) => records.Enqueue(r);
            native.BLE.StartScanner();
        }

        public void Dispose()
        {
            native.BLE.StopScanner();
            // Every gauge that onRadio created is disposed once scanning has stopped.
            devices.ForEach(d => d.Dispose());
        }

        private OctaneGauge onRadio(string product, int channels, ushort key = 0x1234)
        {
            // The key defaults to 0x1234, the value tests give gauge.SaveKey to have their writes
            // accepted.
            var device = new OctaneGauge(product, channels, Interlocked.Increment(ref nextSerial), key);
            devices.Add(device);
            // From here on the scanner can see the device, which is what seen waits for.
            device.PutOnRadio();
            return device;
        }

        private async Task<UniversalDeviceRecord> seen(OctaneGauge device)
        {
            // The space after the name keeps one device from matching another whose name merely
            // begins with it; the wait gives up after 5000 ms.
            await Wait.Until(() => records.Any(r => r.Description.StartsWith(device.Name + " ")), 5000, device.Name);
            // The queue keeps every advertisement, so First returns the oldest record of the
            // device.
            return records.First(r => r.Description.StartsWith(device.Name + " "));
        }

        /// <summary>As OctaneConnectionPopup: the row's port in line mode, the version, then G800Gauge.Open.</summary>
        private async Task<(G800Gauge gauge, bool opened)> connect(OctaneGauge device)
        {
            // A test that opens the same device again after Close must first see the previous link
            // gone.
            await Wait.Until(() => !device.Peripheral!.Connected, 3000, "a free link");
            var port = (await seen(device)).MakePort;
            // Replies end in '\r' and are read synchronously, so ReadLine returns the reply to its
            // own command.
            port.LineTerminator = '\r';
            port.Mode = RxMode.Synchronous;
            Assert.True((await port.Open()).Result);
            // The version reply is split on commas, and its second field is handed to G800Gauge.
            var version = await port.ReadLine("AT+VERSTR?\r", 500u);
            var gauge = new G800Gauge(port, version.String.Split(',')[1]);
            // The gauge is returned even when Open fails, so a test can check the failure.
            return (gauge, await gauge.Open());
        }

        private async Task<G800Gauge> open(OctaneGauge device)
        {
            var (gauge, opened) = await connect(device);
            Assert.True(opened);
            return gauge;
        }

        /// <summary>As G800LogUi's Read: the newest n entries, 16 addresses a request.</summary>
        private static async Task<List<BasicLogEntry>> readLogs(G800Gauge gauge, int n)
        {
            var (address, available) = await gauge.GetNumberOfLogsAvailable();
            // Addresses step down by 16 from the newest. For n = 18 with 20 available, that gives
            // 18 addresses, newest first.
            var addresses = Enumerable.Range(0, Math.Min(n, available)).Select(i => address - 16 * (uint)i).ToList();
            var entries = new List<BasicLogEntry>();
            // Each request takes at most 16 addresses, so 18 addresses make two requests, of 16
            // and of 2.
            foreach (var chunk in addresses.Chunk(16)) entries.AddRange(await gauge.RetrieveEvents(chunk.ToList()));
            return entries;
        }

        /// <summary>The calibration progress callback: what G800CalUi would show in an alert.</summary>
        private void report(double progress, string message)
        {
            // Only negative progress carries a message worth keeping, such as "CAL OK" or an
            // error; ordinary progress steps are dropped.
            if (progress < 0) messages.Add(message);
        }

        private static Calibration table(int points, LevelMode mode, float step)
        {
            var cal = new Calibration();
            // maxVolume is the last point's volume, (points − 1) × step, and the offset is row 5.
            cal.Header = new Calibration.CHeader { units = VolumeUnits.m3, decPoint = 2, length = (ushort)points, tableOffset = 5, levelMode = mode, maxVolume = (points - 1) * step, label = "Test tank" };
            // Each display is the volume to two decimals without its point, padded to four
            // characters: step 0.25 at i = 3 gives 0.75, then "075", then " 075".
            for (int i = 0; i < points; i++) cal.Points.Add(new Calibration.Point { Value = i * step, Display = (i * step).ToString("0.00").Replace(".", "").PadLeft(4) });
            return cal;
        }

        [Fact]
        public async Task Scanner_rows_decode_every_tank_of_the_alternating_advertisements_and_the_bootloader()
        {
            var device = onRadio("G808", 4);
            device.Tanks[0].Level = 40;
            device.Tanks[2].Level = 90;
            device.Tanks[2].Temperature = -1000;
            device.Tanks[3].BarState = -4;
            // The first record seen starts the row, and later records are merged into it.
            var row = new UIRecord(await seen(device));
            await Wait.Until(() =>
            {
                // Advertisements alternate between tank pairs, so records are merged until tank 0
                // and tank 3 both carry their values.
                foreach (var r in records.Where(r => r.Description.StartsWith(device.Name + " "))) row.Update(new UIRecord(r));
                return row.BLEPacket.BarState[0] == 0 && row.BLEPacket.BarState[3] == -4;
            }, 5000, "both tank pairs");

            Assert.Equal($"Flair SN: {device.Serial}", row.Description);
            // The volumes are half the levels here: 40 gives 20 and 90 gives 45. Tank 3's bar
            // state of -4 shows up unchanged as its volume.
            Assert.Equal(new[] { 20f, 0f, 45f, -4f }, row.BLEPacket.Volume[..4]);
            Assert.Equal("20.000 us_gal (10.00\") 21.50 °C", row.BLEPacket.Tank0String);
            // A temperature of -1000 is decoded as -10.
            Assert.Equal(-10f, row.BLEPacket.Temperature[2]);
            Assert.Equal("NoL", row.BLEPacket.Tank3String);
            Assert.True(row.BLEPacket.IsNotInBootloader);

            // As the scanner's rows take a newer advertisement of their device.
            device.Tanks[0].Level = 60;
            await Wait.Until(() =>
            {
                // This time only NativeBLE.DeviceRecord entries are merged, the way the scanner's
                // rows receive them.
                foreach (var r in records.OfType<NativeBLE.DeviceRecord>().Where(r => r.Description.StartsWith(device.Name + " "))) row.Update(r);
                return row.BLEPacket.Volume[0] == 30f;
            }, 5000, "the new volume");

            // A device in its bootloader advertises again, under a FlairBoot description.
            device.InBootloader = true;
            var boot = new UIRecord(await seen(device));
            Assert.Equal($"FlairBoot SN: {device.Serial}", boot.Description);
            // At least one tank's status line reports the bootloader.
            Assert.Contains("Bootloader", Enumerable.Range(0, 4).Select(boot.BLEPacket.getTankStatusLine));
            Assert.False(boot.BLEPacket.IsNotInBootloader);
        }

        [Fact]
        public async Task Open_decodes_the_configuration_clamps_a_selected_tank_past_the_channels_and_fails_without_an_answer()
        {
            var device = onRadio("G812", 3);
            device.Tanks[2].Warning = 300;
            device.Tanks[2].TemperatureSetpoint = -500;
            device.WarningEdge = 4;
            device.Fahrenheit = true;
            device.SelectedTank = 2;
            var gauge = await open(device);
            // Three channels are reported, the selected tank 2 is kept because it lies within
            // them, and HasPto is true for this G812.
            Assert.Equal((3, device.Serial, 2, "G812 1.0.0", true), (gauge.Channels, gauge.SerialNumber, gauge.SelectedTankPointer, gauge.Version, gauge.HasPto));
            Assert.Equal((300, -500), (gauge.Settings.Alarms[2].Warning, gauge.Settings.Alarms[2].Temperature));
            // WarningEdge 4 is bit 2, so only the third tank's edge is above.
            Assert.Equal(new[] { false, false, true }, gauge.Settings.WarningEdgeAbove);
            Assert.True(gauge.Settings.Fahrenheit);
            await gauge.Close();

            // Tank 3 lies past channels 0–2, so Open resets the selection to 0.
            device.SelectedTank = 3;
            gauge = await open(device);
            Assert.Equal(0, gauge.SelectedTankPointer);
            await gauge.Close();

            // With no answer to the configuration request, Open returns false; connect is called
            // directly so that result is not asserted true.
            device.AnswersConfiguration = false;
            Assert.False((await connect(device)).opened);
        }

        [Fact]
        public async Task RTUpdateReceived_delivers_the_tank_volumes_and_the_gauge_takes_pointers_selected_tank_and_overrides()
        {
            var device = onRadio("G806", 2);
            device.Tanks[0].Level = 40;
            device.Tanks[1].Level = 80;
            var gauge = await open(device);
            var packets = new ConcurrentQueue<RTPacketV1>();
            gauge.RTUpdateReceived += (s, p) => packets.Enqueue(p);
            // The pointers, the selected tank and an override are all set before ForceUpdate sends
            // them.
            gauge.ResetPointer = 10;
            gauge.WarningPointer = 20;
            gauge.OverflowPointer = 30;
            gauge.SelectedTankPointer = 1;
            gauge.Overrides[1] = true;
            gauge.ForceUpdate();
            // The wait looks for a packet that reports tank index 1, the selection just sent.
            await Wait.Until(() => packets.Any(p => p.SelectedTankRemote == 1), 3000, "a status of tank 2");

            var packet = packets.First(p => p.SelectedTankRemote == 1);
            // Levels 40 and 80 give volumes of 20 and 40.
            Assert.Equal(new[] { 20f, 40f }, packet.Volume);
            // Pointers 10, 20 and 30 give volumes 5, 10 and 15, and the selected level is tank 2's
            // 80.
            Assert.Equal((5f, 10f, 15f, 80), (packet.ResetVolume, packet.WarningVolume, packet.OverflowVolume, packet.Level_Selected));
            // The gauge received the three pointers followed by a 0.
            Assert.Equal(new ushort[] { 10, 20, 30, 0 }, device.LastPointers);
            // Overrides[1] arrives as bit 1, the value 2.
            Assert.Equal((1, 2), (device.SelectedTank, device.OverrideBits));

            device.Tanks[0].Level = 60;
            // A later level change reaches the newest packet without another ForceUpdate.
            await Wait.Until(() => packets.Last().Volume[0] == 30f, 3000, "the new volume");
            await gauge.Close();
        }

        [Fact]
        public async Task SaveSettings_is_stored_by_the_gauge_and_a_wrong_key_is_refused()
        {
            var device = onRadio("G808", 2, 0x1234);
            var gauge = await open(device);
            // The gauge was made with key 0x1234, so this save is accepted.
            gauge.SaveKey = 0x1234;
            gauge.Settings.Alarms[1].Warning = 300;
            gauge.Settings.Alarms[1].Temperature = 4000;
            gauge.Settings.WarningEdgeAbove[1] = true;
            gauge.Settings.Fahrenheit = true;
            Assert.Equal("SETTINGS SAVED", await gauge.SaveSettings());
            // WarningEdgeAbove[1] is stored as bit 1, which makes WarningEdge 2.
            Assert.Equal(((ushort)300, (short)4000, (byte)2, true), (device.Tanks[1].Warning, device.Tanks[1].TemperatureSetpoint, device.WarningEdge, device.Fahrenheit));

            gauge.SaveKey = 0x4321;
            gauge.Settings.Alarms[1].Warning = 100;
            Assert.Equal("WRONG KEY", await gauge.SaveSettings());
            // The refused save leaves the stored warning at 300.
            Assert.Equal(300, device.Tanks[1].Warning);
            await gauge.Close();
        }

        [Fact]
        public async Task Calibration_written_reads_back_and_a_wrong_key_is_refused()
        {
            var device = onRadio("G808", 2);
            var gauge = await open(device);
            gauge.SaveKey = 0x1234;
            await gauge.WriteCalibration(1, table(120, LevelMode.Quarter, 0.25f), report);
            // A successful write reports only CAL OK.
            Assert.Equal(new[] { "CAL OK" }, messages);
            Assert.Equal(Enumerable.Range(0, 120).Select(i => i * 0.25f), device.Tanks[1].Table.Values);

            var read = await gauge.ReadCalibrationTable(1, report);
            // A successful read adds no message.
            Assert.Single(messages);
            var h = read!.Header;
            // maxVolume is 119 × 0.25 = 29.75, the last of the 120 points.
            Assert.Equal((VolumeUnits.m3, (ushort)2, (ushort)120, (ushort)5, LevelMode.Quarter, 29.75f, "Test tank"), (h.units, h.decPoint, h.length, h.tableOffset, h.levelMode, h.maxVolume, h.label));
            Assert.Equal(device.Tanks[1].Table.Values, read.Points.Select(p => p.Value));

            gauge.SaveKey = 0x1111;
            await gauge.WriteCalibration(0, table(10, LevelMode.Quarter, 1f), report);
            Assert.Equal("WRONG KEY", messages.Last());
            // Tank 0 keeps its 101-entry table after the refused write.
            Assert.Equal(101, device.Tanks[0].Table.Values.Count);
            await gauge.Close();
        }

        [Fact]
        public async Task Calibration_read_and_write_end_in_an_error_when_the_gauge_goes_quiet_and_a_late_status_is_no_answer()
        {
            var device = onRadio("G808", 2);
            var gauge = await open(device);
            gauge.SaveKey = 0x1234;
            // From here the gauge gives no answer to table reads.
            device.SilentTo = "AT+CALPT?";
            var read = gauge.ReadCalibrationTable(1, report);
            // The read must end on its own within 15000 ms, reporting that none of the 101 entries
            // arrived.
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(15000)));
            Assert.Equal("Incomplete table, expected 101 entries, received 0", messages.Single());

            // The status poll must run again after the failed read before the next step.
            await Wait.Until(() => device.Commands.Any(c => c.StartsWith("AT+STA")), 3000, "the status poll");
            (device.SilentTo, device.LateStatus) = ("AT+CALPT=", 1500);
            // Point writes now go unanswered, and a status reply comes 1500 ms late; that reply is
            // not taken as an acknowledgement of the point.
            await gauge.WriteCalibration(1, table(120, LevelMode.Quarter, 0.25f), report);
            Assert.Equal("No CALPT Ack, Aborted", messages.Last());
            // The write aborts before sending the final AT+CALWR.
            Assert.DoesNotContain(device.Commands, c => c.StartsWith("AT+CALWR"));
            await gauge.Close();
        }

        [Fact]
        public async Task Calibration_longer_than_its_level_mode_is_trimmed_or_refused_as_tall_tank()
        {
            var device = onRadio("G808", 1);
            var gauge = await open(device);
            gauge.SaveKey = 0x1234;
            // 300 points in the third-inch mode are cut to 256, and the last kept volume is 255.
            await gauge.WriteCalibration(0, table(300, LevelMode.Third, 1f), report);
            Assert.Equal((256, 255f), (device.Tanks[0].Table.Values.Count, device.Tanks[0].Table.MaxVolume));

            // With an unknown level mode the same table is refused as TALL TANK, and the gauge
            // keeps its 256 entries.
            await gauge.WriteCalibration(0, table(300, LevelMode.Unknown, 1f), report);
            Assert.Equal(new[] { "CAL OK", "TALL TANK" }, messages);
            Assert.Equal(256, device.Tanks[0].Table.Values.Count);
            await gauge.Close();
        }

        [Fact]
        public async Task Logs_return_the_newest_records_of_the_gauge()
        {
            var device = onRadio("G808", 3);
            device.Tanks[1].Level = 30;
            device.Tanks[1].BarState = -5;
            // Twenty log records are created, each 16 addresses after the one before.
            device.FillLog(20);
            var gauge = await open(device);
            // The newest record sits at LogBase + 16 × 19, and 20 records are available.
            Assert.Equal((OctaneGauge.LogBase + 16 * 19, 20), await gauge.GetNumberOfLogsAvailable());

            var entries = await readLogs(gauge, 18);
            Assert.Equal(18, entries.Count);
            for (int i = 0; i < 18; i++)
            {
                // Entries come newest first, so entry i matches log record 19 − i.
                var (e, r) = (entries[i], device.Log[19 - i]);
                Assert.Equal((r.Time, (EventDescriptor)r.Event, r.TankIds[0], r.TankIds[1]), (e.Timestamp, e.Event, (int)e.TankIds[0], (int)e.TankIds[1]));
                Assert.Equal(r.Volumes, e.Volume);
                Assert.Equal(r.States.Select(s => (BarLogMode)s), e.TankState);
            }
            Assert.Equal("NoCal", entries[0].Tank1String);
            await gauge.Close();
        }

        [Fact]
        public async Task Log_csv_shows_temperatures_converted_as_the_list_does()
        {
            var device = onRadio("G808", 2);
            device.Fahrenheit = true;
            device.FillLog(1);
            var gauge = await open(device);
            // isFahrenheit is static, so it is shared by every entry; it is set from the gauge's
            // settings before the read.
            BasicLogEntry.isFahrenheit = gauge.Settings.Fahrenheit;
            var entry = (await readLogs(gauge, 1)).Single();
            // 21.5 °C converts to 21.5 × 1.8 + 32 = 70.70 °F, and the CSV column drops the degree
            // sign.
            Assert.EndsWith("70.70 °F", entry.Tank1String);
            Assert.Equal("70.70 F", entry.GetCSV().Split(',')[4]);
            BasicLogEntry.isFahrenheit = false;
            // The CSV is converted when GetCSV runs, so clearing the flag gives Celsius for the
            // same entry.
            Assert.Equal("21.50 C", entry.GetCSV().Split(',')[4]);
            BasicLogEntry.isFahrenheit = true;
            await gauge.Close();
        }

        [Fact]
        public async Task Close_sends_AT_DISC_drops_the_link_and_stops_the_status_poll()
        {
            var device = onRadio("G808", 1);
            var gauge = await open(device);
            // Waiting for the poll first makes it possible to see it stop.
            await Wait.Until(() => device.Commands.Any(c => c.StartsWith("AT+STA")), 3000, "the status poll");
            await gauge.Close();
            Assert.Contains("AT+DISC", device.Commands);
            await Wait.Until(() => !device.Peripheral!.Connected, 3000, "the link to drop");
            // After the link drops, 700 ms pass without a new command, which shows the polling
            // stopped.
            var count = device.Commands.Count;
            await Task.Delay(700);
            Assert.Equal(count, device.Commands.Count);
        }

        /// <summary>A gauge that serves a pseudo-terminal, a random image made into firmware, and the firmware's update messages.</summary>
        private async Task<(OctaneGauge, PseudoTerminal, byte[], G800Firmware, ConcurrentQueue<string>)> serialFlash()
        {
            var device = onRadio("G808", 2);
            var pty = new PseudoTerminal();
            // The gauge serves the device side of the pseudo-terminal, and tests open the app
            // side.
            device.ServeSerial(pty.DevicePath);
            var image = new byte[5000];
            Random.Shared.NextBytes(image);
            // The firmware is made from the random image, whose bytes the gauge's flash must end
            // up holding.
            var fw = await G800Firmware.Make(new MemoryStream(image));
            var log = new ConcurrentQueue<string>();
            fw.UpdateEvent += (s, m) => log.Enqueue(m.Message);
            return (device, pty, image, fw, log);
        }

        [Fact]
        public async Task Firmware_flashes_over_uart_into_a_verified_image_and_is_refused_over_ble()
        {
            var (device, pty, image, fw, log) = await serialFlash();
            using var _ = pty;

            await fw.Flash(new UniversalDeviceRecord(new SerialPort.DeviceRecord(pty.AppPath)).MakePort);
            Assert.Equal(image, device.FlashImage);
            Assert.False(device.InBootloader);
            Assert.Contains("AT+UPDATE", device.Commands);
            // The 5000-byte image is sent in three BOOT+FLASH commands.
            Assert.Equal(3, device.Commands.Count(c => c.StartsWith("BOOT+FLASH,")));
            Assert.Contains(log, m => m.StartsWith("Firmware update successful"));

            // The same gauge's BLE record gives a port that the firmware refuses.
            var port = (await seen(device)).MakePort;
            var before = device.Commands.Count;
            await fw.Flash(port);
            port.Close();
            Assert.Contains(log, m => m.StartsWith("Firmware update is not supported on port type: BluetoothLE"));
            // Not one command reaches the gauge over BLE.
            Assert.Equal(before, device.Commands.Count);
        }

        [Fact]
        public async Task Firmware_closes_its_port_when_prepare_gets_no_answer_and_the_same_image_flashes_again()
        {
            var (device, pty, image, fw, log) = await serialFlash();
            using var _ = pty;
            var port = new UniversalDeviceRecord(new SerialPort.DeviceRecord(pty.AppPath)).MakePort;

            // The gauge ignores BOOT+PREPARE, so the flash fails and the port is closed.
            device.SilentTo = "BOOT+PREPARE";
            await fw.Flash(port);
            await Wait.Until(() => !port.IsOpen, 3000, "the port closed");
            device.SilentTo = null;
            // The same G800Firmware and port then flash twice more, and each run adds one success
            // message.
            for (int i = 1; i <= 2; i++)
            {
                await fw.Flash(port);
                Assert.Equal(i, log.Count(m => m.StartsWith("Firmware update successful")));
            }
            Assert.Equal(image, device.FlashImage);
        }
    }
}
