/*
 * Drives the Calibration view of a connected TPlexSession against a simulated TPlexDevice. Buttons
 * are pressed on the UI thread, and the tests check what the view shows, which alerts it raises
 * and which table the device ends up storing. Each test starts a session, optionally puts a table
 * or key on the device, then reads, pastes, opens or writes and compares the results. Every view
 * access goes through s.App.Ui. The waits poll that same route with Wait.Until until the view
 * reaches the expected row count, progress or alert count.
 */
using System.Globalization;
using System.Text.Json;
using Devices;
using G818Sys;
using ISerialMP;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class TPlexCalibrationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test installs its own OrderedContext
        /// as ISerial's UI context before any session is created.
        /// </summary>
        public TPlexCalibrationTests()
        {
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>The app connected to the device with the Calibration view shown (narrow: its tab pressed).</summary>
        private static async Task<TPlexSession> start(TPlexDevice device, bool wide = false)
        {
            var s = await TPlexSession.Connected(wide, device);
            // In the narrow layout the Calibration view sits behind a tab that must be pressed
            // first; the wide layout needs no click.
            if (!wide) await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(s.Ui, "calibrationTab")));
            return s;
        }

        /// <summary>
        /// Looks up a named element on the session's CalibrationView, so every helper below reaches
        /// the same view instance.
        /// </summary>
        private static T field<T>(TPlexSession s, string name) => AppHost.Field<T>(s.Ui.CalibrationView, name);

        /// <summary>
        /// All presses run inside one UI call, so a count of 3 gives three back-to-back clicks
        /// within a single dispatch.
        /// </summary>
        private static Task click(TPlexSession s, string button, int times = 1) =>
            s.App.Ui(() => { for (int i = 0; i < times; i++) AppHost.Click(field<Button>(s, button)); });

        /// <summary>Presses a button of the view and hands back the alert it brings.</summary>
        private static async Task<(string, string)> press(TPlexSession s, string button)
        {
            // The alert count is taken before the click, so the alert returned is the first one
            // this press added (index n), not an older one still in the list.
            int n = s.App.Host.Alerts.Count;
            await click(s, button);
            await Wait.Until(() => s.App.Host.Alerts.Count > n, 5000, "an alert");
            return s.App.Host.Alerts.ElementAt(n);
        }

        /// <summary>The table's rows as shown (level, volume) and the index of the highlighted one.</summary>
        private static Task<(List<(string, string)> Rows, int Selected)> table(TPlexSession s) => s.App.Ui(() =>
        {
            // A null or differently typed ItemsSource reads as an empty table rather than
            // throwing, which the paste-refusal test relies on when it expects no rows.
            var list = field<CollectionView>(s, "table").ItemsSource as List<CalPointDisplayG818> ?? new();
            // Selected is -1 when no row has IsSelected set, which is FindIndex's result for no
            // match.
            return (list.Select(p => (p.Level, p.Volume)).ToList(), list.FindIndex(p => p.IsSelected));
        });

        /// <summary>Label, units and offset as the view shows them.</summary>
        private static Task<(string, string, string)> header(TPlexSession s) => s.App.Ui(() =>
            (field<Entry>(s, "tableLabelEntry").Text, field<PickerButton2>(s, "unitsPicker").Text, field<Label>(s, "offsetLabel").Text));

        private static async Task read(TPlexSession s, int rowCount)
        {
            await click(s, "readButton");
            // Both conditions are needed: all rows can be present before the progress bar reaches
            // 1. The .Result calls block on the UI work inside the polling predicate.
            await Wait.Until(() => table(s).Result.Rows.Count == rowCount && s.App.Ui(() => field<ProgressBar>(s, "progress").Progress).Result == 1, 5000, "the table read");
        }

        /// <summary>
        /// Display strings are the formatted volume with the dot removed, padded to four
        /// characters. For example, 2.5f with "0.0" gives "2.5", then "25", then "  25", and 100f
        /// gives "1000".
        /// </summary>
        private static TPlexDevice.Table deviceTable(IEnumerable<float> volumes, string format) => new()
        {
            Points = volumes.Select(v => ((string?)v.ToString(format).Replace(".", "").PadLeft(4), v)).ToArray(),
        };

        /// <summary>
        /// The 41 points step by 2.5 from 0 to 100. With offset 4 the header shows row 4's volume,
        /// 4 × 2.5 = 10.00, in USGal for units code 1. Levels step by 0.25, so row 40 sits at
        /// 10.00.
        /// </summary>
        [Fact]
        public async Task Read_shows_the_devices_table_with_its_units_label_and_offset()
        {
            var t = deviceTable(Enumerable.Range(0, 41).Select(k => k * 2.5f), "0.0");
            (t.Units, t.DecimalPoint, t.Label, t.TableOffset) = (1, 1, "Diesel", 4);
            await using var s = await start(new TPlexDevice(4721, 1) { Calibration = t }, wide: true);
            await read(s, 41);

            Assert.Equal(("Diesel", "USGal", "Offset: 10.00 USGal"), await header(s));
            var (rows, selected) = await table(s);
            Assert.Equal(("0.25", "2.50"), rows[1]);
            Assert.Equal(("10.00", "100.00"), rows[40]);
            Assert.Equal(4, selected);
        }

        /// <summary>
        /// Forty values from 0 to 58.5 in steps of 1.5 are pasted in the current culture, so the
        /// view parses them as they were written. Two presses of the units picker select m3, which
        /// is stored as units 2. The last point, 58.5 with two decimals, is stored as "5850". A
        /// pasted table has no offset chosen, so the header shows the bare "Table Offset".
        /// </summary>
        [Fact]
        public async Task A_pasted_column_becomes_a_table_that_Write_stores_with_the_picked_units_and_the_progress_reaches_the_end()
        {
            await using var s = await start(new TPlexDevice(4722, 0));
            var column = Enumerable.Range(0, 40).Select(k => k * 1.5f).ToList();
            await s.App.Ui(() => Clipboard.SetTextAsync(string.Join(Environment.NewLine, column.Select(v => v.ToString(CultureInfo.CurrentCulture)))));

            Assert.Equal(("Success", "Copied 40 entries into table"), await press(s, "pasteButton"));
            Assert.Equal(40, (await table(s)).Rows.Count);
            await click(s, "unitsPicker", 2);
            Assert.Equal(("Pasted Table", "m3", "Table Offset"), await header(s));

            var progress = new List<double>();
            // The handler is attached before Write, so every Progress change during the write is
            // recorded in order.
            await s.App.Ui(() => field<ProgressBar>(s, "progress").PropertyChanged += (o, e) => { if (e.PropertyName == "Progress") progress.Add(((ProgressBar)o!).Progress); });
            await click(s, "writeButton");
            // The control layout is also enabled before the write begins, so progress.Count > 0
            // keeps the wait from passing until the write has actually run and re-enabled it.
            await Wait.Until(() => s.App.Ui(() => field<VerticalStackLayout>(s, "controlLayout").IsEnabled).Result && progress.Count > 0, 5000, "the write");
            Assert.Equal(new[] { 0.5, 1 }, progress); // two CALPT packets
            // Only the paste's success alert may be present; a successful write adds none.
            Assert.Empty(s.App.Host.Alerts.Skip(1));
            var stored = s.Device.Calibration;
            Assert.Equal(column, stored.Points.Select(p => p.Value));
            Assert.Equal(("Pasted Table", (ushort)2, (ushort)2, (ushort)0), (stored.Label, stored.Units, stored.DecimalPoint, stored.TableOffset));
            Assert.Equal("5850", stored.Points[39].Display);
        }

        /// <summary>
        /// The 30 points step by 0.125 with offset 2. Three right-slider presses move the offset to
        /// 5, so the header shows 5 × 0.125 = 0.625, rounded to 0.63. Units code 3 shows as L and
        /// is written back unchanged with decimal point 3.
        /// </summary>
        [Fact]
        public async Task A_read_table_written_back_keeps_its_points_with_the_offset_moved_and_the_label_changed()
        {
            var t = deviceTable(Enumerable.Range(0, 30).Select(k => k * 0.125f), "0.000");
            (t.Units, t.DecimalPoint, t.Label, t.TableOffset) = (3, 3, "Small", 2);
            await using var s = await start(new TPlexDevice(4723, 0) { Calibration = t });
            await read(s, 30);
            await click(s, "sliderRightButton", 3);
            await s.App.Ui(() => field<Entry>(s, "tableLabelEntry").Text = "Small 2");
            Assert.Equal(("Small 2", "L", "Offset: 0.63 L"), await header(s));

            await click(s, "writeButton");
            // Completion is detected by the device's Calibration no longer being the same object
            // as t.
            await Wait.Until(() => s.Device.Calibration != t, 5000, "the table written");
            var stored = s.Device.Calibration;
            Assert.Equal(("Small 2", (ushort)3, (ushort)3, (ushort)5), (stored.Label, stored.Units, stored.DecimalPoint, stored.TableOffset));
            // The points, display strings included, come back equal to the ones read, so only the
            // label and offset changed.
            Assert.Equal(t.Points, stored.Points);
        }

        /// <summary>
        /// The device's key 0x1234 differs from the app's, so the first write is refused. The test
        /// then matches the key and removes the reference level (Level = -1), which gives the
        /// second refusal.
        /// </summary>
        [Fact]
        public async Task Write_shows_the_devices_bad_key_and_no_level_answers_and_the_device_keeps_its_table()
        {
            await using var s = await start(new TPlexDevice(4724, 0x1234)); // the app's key is 0
            var kept = s.Device.Calibration;
            await s.App.Ui(() => Clipboard.SetTextAsync(string.Join(Environment.NewLine, "0", "1", "2")));
            await press(s, "pasteButton");
            Assert.Equal(("Error", "Calibration failed, Bad BLE Key"), await press(s, "writeButton"));

            s.Device.SaveKey = 0;
            s.Device.Level = -1;
            Assert.Equal(("Error", "No reference level available, can't calibrate"), await press(s, "writeButton"));
            // Neither refused write replaced the device's table object.
            Assert.Same(kept, s.Device.Calibration);
        }

        [Fact]
        public async Task Paste_refuses_a_decreasing_or_non_numeric_column_and_an_empty_clipboard()
        {
            await using var s = await start(new TPlexDevice(4725, 0));
            Assert.Equal(("Error", "Clipboard is empty"), await press(s, "pasteButton"));
            // A clipboard holding only whitespace is refused the same way as an empty one.
            await s.App.Ui(() => Clipboard.SetTextAsync(" "));
            Assert.Equal(("Error", "Clipboard is empty"), await press(s, "pasteButton"));
            await s.App.Ui(() => Clipboard.SetTextAsync(string.Join(Environment.NewLine, "1", "3", "2")));
            Assert.Equal(("Error", "Row values do not increase progressively"), await press(s, "pasteButton"));
            await s.App.Ui(() => Clipboard.SetTextAsync(string.Join(Environment.NewLine, "1", "2", "abc")));
            Assert.Equal(("Error", $"Incompatible clipboard contents,{Environment.NewLine}There is at least one non-numeric line"), await press(s, "pasteButton"));
            // Every refused paste leaves the table empty; nothing partial is loaded.
            Assert.Empty((await table(s)).Rows);
        }

        [Fact]
        public async Task Copy_puts_the_volumes_of_the_table_on_the_clipboard()
        {
            await using var s = await start(new TPlexDevice(4726, 0) { Calibration = deviceTable(new[] { 0f, 1.25f, 2.5f, 10f }, "0.00") });
            await read(s, 4);
            await click(s, "copyButton");
            // Volumes are copied one per line with two decimals, and the text ends with a line
            // break after the last value. The trailing empty string in the Join reproduces that
            // break.
            Assert.Equal(string.Join(Environment.NewLine, "0.00", "1.25", "2.50", "10.00", ""), await Clipboard.GetTextAsync());
        }

        [Fact]
        public async Task Open_shows_an_ncal_and_a_tgp_file_and_an_invalid_file_gives_the_codes_alert_and_Save_is_refused_on_this_platform()
        {
            await using var s = await start(new TPlexDevice(4727, 0));
            // Files go into a fresh temporary folder, so the view sees exactly the names and
            // extensions given here.
            var folder = Directory.CreateTempSubdirectory().FullName;
            string file(string name, params string[] lines)
            {
                var path = Path.Combine(folder, name);
                File.WriteAllText(path, string.Join(Environment.NewLine, lines));
                return path;
            }
            // PickFile is replaced, so the next Open press receives this path without a file
            // dialog.
            void pick(string path) => s.App.Host.PickFile = o => Task.FromResult<string?>(path);
            async Task<(List<(string, string)>, int)> opened(string path, int rowCount)
            {
                pick(path);
                await click(s, "openButton");
                // Waiting on the row count is how the new file is told apart from the one already
                // shown. Consecutive successful opens therefore need differing row counts (5 then
                // 3).
                await Wait.Until(() => table(s).Result.Rows.Count == rowCount, 5000, "the file opened");
                return await table(s);
            }
            Task<(string, string)> refused(string path)
            {
                pick(path);
                return press(s, "openButton");
            }
            // Save's serialisation (Save itself answers that this platform may not save files).
            var cal = new CalibrationFile(new List<float> { 0, 20, 40, 60, 80 }) { Label = "From file", Units = VolumeUnits.Gal, TableOffset = 3 };
            var ncal = file("tank.ncal", JsonSerializer.Serialize(cal, new JsonSerializerOptions { WriteIndented = true }));

            var (rows, selected) = await opened(ncal, 5);
            // Offset 3 selects row 3, whose volume is 3 × 20 = 60.00.
            Assert.Equal(("From file", "Gal", "Offset: 60.00 Gal"), await header(s));
            Assert.Equal(new[] { ("0.00", "0.00"), ("0.25", "20.00"), ("0.50", "40.00"), ("0.75", "60.00"), ("1.00", "80.00") }, rows);
            Assert.Equal(3, selected);

            (rows, selected) = await opened(file("trailer.tgp", "Trailer 9,1", "0,a,b,c,US Gal,0,0,48", "0,FALSE,FALSE,FALSE,FALSE",
                "12.5,FALSE,FALSE,FALSE,FALSE", "25,FALSE,TRUE,FALSE,FALSE", "FULL,TRUE,FALSE,FALSE,FALSE"), 3);
            // The tgp's first line gives the label, and its second line gives mode 0 and the "US
            // Gal" units. Of the four data rows the FULL row is dropped, leaving three points. The
            // tgp carries no offset, so the header shows the bare "Offset" and row 0 is selected.
            Assert.Equal(("Trailer 9", "USGal", "Offset"), await header(s));
            Assert.Equal(new[] { ("0.00", "0.00"), ("0.25", "12.50"), ("0.50", "25.00") }, rows);
            Assert.Equal(0, selected);
            Assert.Empty(s.App.Host.Alerts);

            // A level mode of 6 makes the file invalid, and Open reports it under an Exception
            // title.
            Assert.Equal(("Exception", "Invalid calibration file"), await refused(file("sixth.tgp", "Trailer 9,1", "6,a,b,c,US Gal,0,0,48", "12.5,FALSE,FALSE,FALSE,FALSE")));
            // Flag columns of 0 instead of TRUE or FALSE also make the file invalid.
            Assert.Equal(("Exception", "Invalid calibration file"), await refused(file("noflags.tgp", "TGP TANK,1", "0,0,0,0,US Gal,0,0,24", "1.5,0,0,0,0", "3,0,0,0,0")));
            // A CalibrationFile with no points serialises, but opening it reports a
            // de-serialisation failure.
            Assert.Equal(("Error", "Calibration de-serialization failed"), await refused(file("empty.ncal", JsonSerializer.Serialize(new CalibrationFile()))));
            // A .csv file is refused with its own message.
            Assert.Equal(("Error", "Not a calibration file"), await refused(file("tank.csv", "0", "1")));
            // The refused opens left the last good table, the three-row tgp, in place.
            Assert.Equal(3, (await table(s)).Rows.Count);
            // Save reports missing file permission on this test platform, so only the
            // serialisation above is exercised.
            Assert.Equal(("Error", "No permission to save files"), await press(s, "saveButton"));
        }
    }
}
