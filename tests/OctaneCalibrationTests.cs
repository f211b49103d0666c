/*
 * Drives the app's calibration view through an OctaneSession connected to a two-tank G808 test
 * gauge, then checks what the view shows and what the gauge stores. Each test begins with start,
 * which lets the test configure the gauge and waits for both tank tiles. In the narrow layout
 * start also opens the view with calButton. The helpers find controls of s.Ui.CalUi by name and
 * run every read and click through s.App.Ui, so the view is touched only on its UI dispatch. press
 * counts the alerts before clicking, so it returns the alert that click raised and not an earlier
 * one.
 */
using System.Globalization;
using System.Text.Json;
using Devices;
using G808Cal;
using ISerialMP;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class OctaneCalibrationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own
        /// OrderedContext as the serial library's UI context.
        /// </summary>
        public OctaneCalibrationTests()
        {
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>The app connected to a two-tank gauge with the Calibration view shown (narrow: its tab pressed).</summary>
        private static async Task<OctaneSession> start(Action<OctaneGauge> setup, bool wide = false)
        {
            // setup receives the gauge, so a test can set its tables, keys or bar lengths before
            // the app connects.
            var s = await OctaneSession.Start(wide, "G808", 2, setup);
            // Both TankUI tiles, one per tank, must exist before the view is used, because tests
            // tap or read them.
            await s.Until(() => AppHost.All(s.Ui).OfType<TankUI>().Count() == 2, "the tanks");
            // In the wide layout the view is already on screen, so only the narrow one presses
            // calButton.
            if (!wide) await s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(s.Ui, "calButton")));
            return s;
        }

        /// <summary>
        /// Names are resolved inside the calibration view, s.Ui.CalUi, not in the whole page.
        /// </summary>
        private static T field<T>(OctaneSession s, string name) => AppHost.Field<T>(s.Ui.CalUi, name);

        /// <summary>
        /// All presses run in one UI dispatch, and times lets a picker or slider button be stepped
        /// several places, as the units and offset are below.
        /// </summary>
        private static Task click(OctaneSession s, string button, int times = 1) =>
            s.App.Ui(() => { for (int i = 0; i < times; i++) AppHost.Click(field<Button>(s, button)); });

        /// <summary>Presses a button of the view and hands back the alert it brings.</summary>
        private static async Task<(string, string)> press(OctaneSession s, string button)
        {
            // Taking the count first makes ElementAt(n) the first alert after this click; the wait
            // gives up after 5000 ms.
            int n = s.App.Host.Alerts.Count;
            await click(s, button);
            await Wait.Until(() => s.App.Host.Alerts.Count > n, 5000, "an alert");
            return s.App.Host.Alerts.ElementAt(n);
        }

        /// <summary>The table's rows as shown: level and volume.</summary>
        private static List<(string, string)> rows(OctaneSession s) =>
            (field<CollectionView>(s, "table").ItemsSource as List<CalPointDisplayG800> ?? new()).Select(p => (p.Level, p.Volume)).ToList();

        /// <summary>Label, units, level mode and offset as the view shows them.</summary>
        private static Task<(string, string, string, string)> header(OctaneSession s) => s.App.Ui(() => (field<Entry>(s, "tableLabelEntry").Text,
            field<PickerButton2>(s, "unitsPicker").Text, field<PickerButton2>(s, "levelPicker").Text, field<Label>(s, "offsetLabel").Text));

        private static Task<bool> writable(OctaneSession s) => s.App.Ui(() => field<Button>(s, "writeButton").IsEnabled);

        private static Task clipboard(OctaneSession s, string text) => s.App.Ui(() => Clipboard.SetTextAsync(text));

        private static async Task read(OctaneSession s, int rowCount)
        {
            await click(s, "readButton");
            // The read counts as finished only when the progress bar is at 1 as well as the row
            // count matching, so no test inspects a table whose read is still running.
            await s.Until(() => rows(s).Count == rowCount && field<ProgressBar>(s, "progress").Progress == 1, "the table read");
        }

        [Fact]
        public async Task Read_shows_the_selected_tanks_table_from_the_gauge()
        {
            // 150 volumes, 0, 0.25, … 37.25, placed on the second tank (index 1) only.
            var values = Enumerable.Range(0, 150).Select(i => i * 0.25f).ToList();
            await using var s = await start(d => d.Tanks[1].Table = new OctaneGauge.Table { Units = 2, DecPoint = 2, LevelMode = 3, TableOffset = 12, Label = "Diesel", Values = values }, true);
            // Tapping the last tile selects tank 2, the tank whose table was set; the title
            // checked below confirms it.
            await s.App.Ui(() => AppHost.Tap((View)AppHost.All(s.Ui).OfType<TankUI>().Last().Content));
            await read(s, 150);

            // The offset label shows the volume of row TableOffset: row 12 holds 12 × 0.25 = 3.00
            // m3.
            Assert.Equal(("Diesel", "m3", "1/3\" (X)", "Offset: 3.00 m3"), await header(s));
            Assert.Equal("Tank 2 Calibration Table", await s.App.Ui(() => field<Label>(s, "title").Text));
            var shown = await s.App.Ui(() => rows(s));
            // Levels step by a third of an inch. Row 1 shows 0.33", and row 149 is 149/3 =
            // 49.666…, shown as 49.66, so the level is cut to two decimals rather than rounded.
            Assert.Equal(("0.33\"", "0.250"), shown[1]);
            Assert.Equal(("49.66\"", "37.250"), shown[149]);
            // Volumes appear with three decimals even though the table's DecPoint is 2.
            Assert.Equal(values.Select(v => v.ToString("0.000")), shown.Select(r => r.Item2));
            // The row at the offset, row 12, is the one marked as selected.
            Assert.Equal(12, await s.App.Ui(() => ((List<CalPointDisplayG800>)field<CollectionView>(s, "table").ItemsSource).FindIndex(p => p.IsSelected)));
        }

        [Fact]
        public async Task A_pasted_column_becomes_a_table_that_Write_stores_with_the_chosen_level_units_offset_and_label_and_a_wrong_key_is_refused()
        {
            // The first Write is accepted with this key setting; a later change of the gauge's key
            // to 0x4321 makes the same Write refused.
            await using var s = await start(d => d.SaveKey = 0);
            // 90 volumes, 0, 1.5, … 133.5.
            var column = Enumerable.Range(0, 90).Select(i => i * 1.5f).ToList();
            // The values are written in the current culture, so their decimal separator matches
            // the culture the app runs under.
            await clipboard(s, string.Join(Environment.NewLine, column.Select(v => v.ToString(CultureInfo.CurrentCulture))));
            // Waiting for the first tile's status text means the connection is up and reporting
            // before Paste is pressed.
            await s.Until(() => AppHost.All(s.Ui).OfType<TankUI>().First().Caption == "0.000 us_gal", "a status update");

            Assert.Equal(("Success", "Copied 90 entries into table"), await press(s, "pasteButton"));
            await s.Until(() => rows(s).Count == 90, "the pasted table");
            // A pasted table brings no label, units or level mode of its own, so it gets the label
            // "Pasted Table", units Custom, level mode ?? and offset 0.
            Assert.Equal(("Pasted Table", "Custom", "??", "Offset: 0.00 Custom"), await header(s));
            // While the level mode is unknown, Write stays off.
            Assert.False(await writable(s));

            // The gauge's bar is a TX: Write is offered as soon as the level mode picked matches it.
            var picked = await s.App.Ui(() => Enumerable.Range(0, 3).Select(_ =>
            {
                // Each click moves the picker to the next mode, and Write's state is read after
                // every step.
                AppHost.Click(field<PickerButton2>(s, "levelPicker"));
                return (field<PickerButton2>(s, "levelPicker").Text, field<Button>(s, "writeButton").IsEnabled);
            }).ToList());
            Assert.Equal(new[] { ("1/10\" (HX)", false), ("1/6\" (XD)", false), ("1/4\" (TX/TE)", true) }, picked);
            // Four steps move the units from Custom to liters.
            await click(s, "unitsPicker", 4);
            // Three steps put the offset on row 3, whose volume is 3 × 1.5 = 4.50 liters.
            await click(s, "sliderRightButton", 3);
            await s.App.Ui(() => field<Entry>(s, "tableLabelEntry").Text = "Water");
            Assert.Equal(("Water", "liters", "1/4\" (TX/TE)", "Offset: 4.50 liters"), await header(s));
            // Under the quarter-inch mode, row 3's level is 3 × 0.25 = 0.75".
            Assert.Equal("0.75\"", (await s.App.Ui(() => rows(s)))[3].Item1);

            var progress = new List<double>();
            // Every change of Progress is recorded, so the steps of the write can be checked
            // afterwards.
            await s.App.Ui(() => field<ProgressBar>(s, "progress").PropertyChanged += (o, e) => { if (e.PropertyName == "Progress") progress.Add(((ProgressBar)o!).Progress); });
            string? dismiss = null;
            // The answer records the Cancel caption of the alert it is shown and accepts the
            // alert.
            s.App.Host.AnswerAlert = a => { dismiss = a.Cancel; return Task.FromResult(true); };
            Assert.Equal(("", "CAL OK"), await press(s, "writeButton"));
            // Progress runs 0, 1/3, 2/3, 1, which is three steps of the write.
            Assert.Equal(new[] { 0, 0.33, 0.67, 1 }, progress.Select(p => Math.Round(p, 2)));
            Assert.Equal("Calibration OK", dismiss);
            var t = s.Device.Tanks[0].Table;
            Assert.Equal(column, t.Values);
            // The gauge stores units 3, level mode 2 and offset row 3, one decimal place, and
            // MaxVolume 133.5 = 89 × 1.5, the last volume. Display 10 is " 150": the volume 15.0
            // with its point dropped, padded to four characters.
            Assert.Equal((3, 2, 3, "Water", 1, 133.5f, " 150"), (t.Units, t.LevelMode, t.TableOffset, t.Label, t.DecPoint, t.MaxVolume, t.Displays[10]));

            // The gauge's key now differs from the one the app writes with, so the next Write is
            // refused.
            s.Device.SaveKey = 0x4321;
            // A new label makes the refusal visible, because the gauge must still hold "Water".
            await s.App.Ui(() => field<Entry>(s, "tableLabelEntry").Text = "Other");
            Assert.Equal(("Error", "WRONG KEY"), await press(s, "writeButton"));
            Assert.Equal("Water", s.Device.Tanks[0].Table.Label);
        }

        [Fact]
        public async Task Paste_refuses_a_column_that_decreases_or_does_not_parse_and_a_blank_clipboard()
        {
            await using var s = await start(d => { });
            await clipboard(s, "");
            Assert.Equal(("Error", "Clipboard is empty"), await press(s, "pasteButton"));
            await clipboard(s, string.Join(Environment.NewLine, "1", "3", "2"));
            Assert.Equal(("Error", "Row values do not increase progressively"), await press(s, "pasteButton"));
            await clipboard(s, string.Join(Environment.NewLine, "1", "2", "abc"));
            // Lines are counted from zero: "abc" is the third line, yet the message calls it line
            // number 2.
            Assert.Equal(("Error", $"Incompatible clipboard contents,{Environment.NewLine}Line number 2 can't be parsed, contents: abc"), await press(s, "pasteButton"));
            // None of the three refused pastes leaves any rows in the table.
            Assert.Empty(await s.App.Ui(() => rows(s)));
        }

        [Fact]
        public async Task A_table_longer_than_the_bar_gets_TALL_TANK_and_once_confirmed_loses_the_rows_below_the_offset_and_is_rewritten()
        {
            // Tank 0's bar length of 100 is set against the 101-row table that the read below
            // returns.
            await using var s = await start(d => { d.SaveKey = 0; d.Tanks[0].BarLength = 100; });
            await read(s, 101);
            await s.App.Ui(() =>
            {
                var slider = field<Slider>(s, "offsetSlider");
                // Setting Value and then raising DragCompleted acts as a drag that ends on row 5.
                slider.Value = 5;
                ((ISlider)slider).DragCompleted();
            });
            await s.Until(() => field<Button>(s, "writeButton").IsEnabled, "Write offered");
            await click(s, "writeButton");

            // The wait allows 8000 ms, because the confirmation is followed by a rewrite of the
            // table.
            await s.Until(() => s.App.Host.Alerts.Any(a => a.Message == "CAL OK"), "the rewrite", 8000);
            // Exactly one alert, titled Attention, warns that the table is longer.
            Assert.Equal("Attention", s.App.Host.Alerts.Single(a => a.Message.StartsWith("Calibration table is longer")).Title);
            var t = s.Device.Tanks[0].Table;
            // Rows 0–4 are dropped, so the gauge keeps 101 − 5 = 96 volumes, from 2.5 to 50 in
            // steps of 0.5, and its offset returns to 0.
            Assert.Equal(Enumerable.Range(5, 96).Select(i => i * 0.5f), t.Values);
            Assert.Equal(0, t.TableOffset);
            Assert.Equal(96, (await s.App.Ui(() => rows(s))).Count);
            // The label now shows the first kept volume, 5 × 0.5 = 2.50.
            Assert.Equal("Offset: 2.50 US Gal", (await header(s)).Item4);
        }

        [Fact]
        public async Task Copy_puts_the_volumes_of_the_table_on_the_clipboard()
        {
            await using var s = await start(d => d.Tanks[0].Table.Values = new() { 0f, 1.25f, 2.5f, 10f });
            await read(s, 4);
            await click(s, "copyButton");
            // Each volume is given three decimals and followed by a newline, so the text also ends
            // with one.
            var lines = new[] { "0.000", "1.250", "2.500", "10.000", "" };
            Assert.Equal(string.Join(Environment.NewLine, lines), await Clipboard.GetTextAsync());
        }

        [Fact]
        public async Task Open_shows_a_cal2_file_as_Save_writes_it_and_refuses_a_file_that_is_not_a_calibration_and_Save_is_refused_on_this_platform()
        {
            await using var s = await start(d => { });
            // The header gives m3, two decimals, five points, offset row 2 and the sixth-inch
            // mode; the points are 0–4, with displays " 000" to " 400".
            var cal = new Calibration { Header = new Calibration.CHeader { units = VolumeUnits.m3, decPoint = 2, length = 5, tableOffset = 2, levelMode = LevelMode.Sixth, maxVolume = 4, label = "From file" } };
            for (int i = 0; i < 5; i++) cal.Points.Add(new Calibration.Point { Value = i, Display = $"{i}00".PadLeft(4) });
            // Each run writes into its own temporary folder.
            var folder = Directory.CreateTempSubdirectory().FullName;
            string file(string name, string text) { var p = Path.Combine(folder, name); File.WriteAllText(p, text); return p; }
            // Save's serialisation (Save itself answers that this platform may not save files).
            var saved = file("tank.cal2", JsonSerializer.Serialize(cal, new JsonSerializerOptions { WriteIndented = true }));

            // When Open asks, the host's file picker answers with the saved file.
            s.App.Host.PickFile = o => Task.FromResult<string?>(saved);
            await click(s, "openButton");
            await s.Until(() => rows(s).Count == 5, "the table opened");
            // Offset 2 shows row 2's volume, 2.00 m3.
            Assert.Equal(("From file", "m3", "1/6\" (XD)", "Offset: 2.00 m3"), await header(s));
            // Row 4's level is 4/6 = 0.666…, shown as 0.66, and its volume 4 is shown as 4.000.
            Assert.Equal(("0.66\"", "4.000"), (await s.App.Ui(() => rows(s)))[4]);

            // A .csv file is answered with "Not a calibration file", while a .cal2 file whose text
            // is not JSON ends in an Exception alert.
            s.App.Host.PickFile = o => Task.FromResult<string?>(file("tank.csv", "0\n1\n2"));
            Assert.Equal(("Error", "Not a calibration file"), await press(s, "openButton"));
            s.App.Host.PickFile = o => Task.FromResult<string?>(file("log.cal2", "0,1,2"));
            Assert.Equal("Exception", (await press(s, "openButton")).Item1);
            // Neither failed Open replaces the five rows already shown.
            Assert.Equal(5, (await s.App.Ui(() => rows(s))).Count);
            Assert.Equal(("Error", "No permission to save files"), await press(s, "saveButton"));
        }
    }
}
