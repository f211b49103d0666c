/*
 * Runs the firmware update popup end to end against a simulated TPlexDevice over BLE. A test
 * scans, opens the popup from the device's scanner row, feeds it an image through the host's file
 * picker and presses Update. The device logs every command, and bootCommands decodes the
 * bootloader packets after AT+BOOTL so their order, sector addresses and final jump can be
 * checked. Each test then checks the popup's log, the device's flash and bootloader state, and
 * whether closing the popup brings the scanner back.
 */
using System.Text;
using CommunityToolkit.Maui.Services;
using Devices;
using ISerialMP;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class TPlexFirmwareTests
    {
        /// <summary>
        /// A new instance per test installs its own OrderedContext before any session exists.
        /// </summary>
        public TPlexFirmwareTests()
        {
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>
        /// An unset log label reads as empty, so the Contains checks inside waits never meet null.
        /// </summary>
        private static string log(G818FwUpdatePopup popup) => AppHost.Field<Label>(popup, "logLabel").Text ?? "";

        private static Task click(TPlexSession s, G818FwUpdatePopup popup, string button) => s.App.Ui(() => AppHost.Click(AppHost.Field<Button>(popup, button)));

        private static Task until(TPlexSession s, Func<bool> condition, string what, int timeoutMs = 5000) =>
            Wait.Until(() => s.App.Ui(condition).Result, timeoutMs, what);

        /// <summary>Taps the device's scanner row and presses its Update button; the popup that opens.</summary>
        private static async Task<(G818FwUpdatePopup, string)> update(TPlexSession s)
        {
            var (model, row) = await s.Row();
            await s.App.Ui(() =>
            {
                // Tapping the row's Border comes before the Update click. Single makes the helper
                // fail if the row has no Update button or several.
                AppHost.Tap(AppHost.All(row).OfType<Border>().First());
                AppHost.Click(AppHost.All(row).OfType<Button>().Single(b => b.Text == "Update"));
            });
            // The popup counts as open only when the top page is a PopupPage whose content is the
            // firmware popup.
            await until(s, () => s.App.Host.TopPage is PopupPage { Content: G818FwUpdatePopup }, "the firmware popup");
            return (await s.App.Ui(() => (G818FwUpdatePopup)((PopupPage)s.App.Host.TopPage).Content), model.Record.Description);
        }

        /// <summary>Select Firmware File: the host's file picker answers with a file of that name.</summary>
        private static async Task pick(TPlexSession s, G818FwUpdatePopup popup, string name, byte[] image)
        {
            // Each pick writes into its own fresh temporary folder, so a later pick never
            // overwrites an earlier file.
            var path = Path.Combine(Directory.CreateTempSubdirectory("fw").FullName, name);
            File.WriteAllBytes(path, image);
            s.App.Host.PickFile = o => Task.FromResult<string?>(path);
            await click(s, popup, "fileName");
        }

        /// <summary>The bootloader commands the device took (after AT+BOOTL and the second @?), decoded.</summary>
        private static byte[][] bootCommands(TPlexDevice device) =>
            device.Commands.SkipWhile(c => c != "AT+BOOTL").Skip(2).Select(Convert.FromBase64String).ToArray();

        [Fact]
        public async Task Update_flashes_a_g818_image_over_BLE_last_sector_first_verifies_it_and_the_device_runs_it_after_Close()
        {
            await using var s = await new TPlexSession(new TPlexDevice(4720, 1)).Scan(wide: true);
            var (popup, description) = await update(s);
            Assert.Equal(description, await s.App.Ui(() => AppHost.Field<Label>(popup, "deviceInfo").Text));
            // The scanner is stopped while the popup holds the device.
            Assert.False(AppX.ISerial.BLE.ScannerRunning);

            var image = new byte[5000];
            Random.Shared.NextBytes(image);
            // The version string is embedded at offset 4000 of random data; after the jump the
            // connected view shows it as FW:3.0.1.
            Encoding.ASCII.GetBytes("G818_TPlex_3.0.1\0").CopyTo(image, 4000);
            await pick(s, popup, "new.g818", image);
            await until(s, () => AppHost.Field<Button>(popup, "updateButton").IsEnabled, "the file loaded");
            // 5000 bytes fill three sectors, as the log reports: two full ones of 2048 bytes and a
            // part one.
            Assert.StartsWith("new.g818 Loaded\nSize: 5000\nSectors: 3\nCRC: ", (await s.App.Ui(() => log(popup))).ReplaceLineEndings("\n"));

            await click(s, popup, "updateButton");
            // The 15-second timeout covers the full flash; cancelButton being enabled again marks
            // the popup as finished.
            await until(s, () => log(popup).Contains("JUMP") && AppHost.Field<Button>(popup, "cancelButton").IsEnabled, "the jump to the application", 15000);
            var shown = await s.App.Ui(() => log(popup));
            Assert.Contains("G818_BOOT", shown);
            Assert.Contains("CRC Matches\nFirmware update successful", shown.ReplaceLineEndings("\n"));
            Assert.DoesNotContain("ERROR", shown);
            Assert.Equal(1.0, await s.App.Ui(() => AppHost.Field<ProgressBar>(popup, "progress").Progress));
            var commands = bootCommands(s.Device);
            // Each packet's first 16-bit value is its command. After the initial 0, the last
            // sector's 5000 − 2 × 2048 = 904 bytes take four 256-byte slice packets (2) and a CRC
            // packet (3). Each full sector takes eight slices and a CRC, and 5 and 10 close the
            // sequence.
            Assert.Equal("0 2 2 2 2 3 2 2 2 2 2 2 2 2 3 2 2 2 2 2 2 2 2 3 5 10", string.Join(" ", commands.Select(c => BitConverter.ToInt16(c))));
            // CRC packets carry their sector's address at byte 4. The addresses step down by 0x800
            // (2048), so the highest sector is flashed first.
            Assert.Equal(new uint[] { 0x08011000, 0x08010800, 0x08010000 }, commands.Where(c => c[0] == 3).Select(c => BitConverter.ToUInt32(c, 4)));
            // Flash beyond the image length is not compared.
            Assert.Equal(image, s.Device.Flash[..image.Length]);
            Assert.False(s.Device.InBootloader);

            // Close: the scanner scans again; connecting shows the new firmware's version.
            await click(s, popup, "cancelButton");
            await until(s, () => s.App.Host.TopPage == s.App.MainPage, "the popup to close");
            await Wait.Until(() => AppX.ISerial.BLE.ScannerRunning, 3000, "the scanner to scan again");
            await s.Connect();
            await Wait.Until(() => s.Gauge != null, 8000, "the connected view");
            var panel = AppHost.Field<G818RTPanel>(s.Ui, "rtPanel");
            // The serial label shows the version embedded in the image, so the device is running
            // the new firmware.
            await until(s, () => AppHost.Field<Label>(panel, "snLabel").Text == "818-Plex-004720 - FW:3.0.1", "the new version shown");
        }

        [Fact]
        public async Task Only_a_g818_file_loads_a_device_that_never_reports_BOOT_leaves_the_failure_and_Close_rescans()
        {
            await using var s = await new TPlexSession(new TPlexDevice(4721, 1) { NeverBoots = true }).Scan(wide: false);
            var (popup, _) = await update(s);

            // The .bin file does not load, but the next pick's uppercase .G818 extension does.
            await pick(s, popup, "new.bin", new byte[3000]);
            await pick(s, popup, "new.G818", new byte[3000]);
            await until(s, () => AppHost.Field<Button>(popup, "updateButton").IsEnabled, "the file loaded");
            Assert.StartsWith("new.G818 Loaded", await s.App.Ui(() => log(popup)));

            await click(s, popup, "updateButton");
            await until(s, () => log(popup).Contains("Failed to invoke bootloader") && AppHost.Field<Button>(popup, "updateButton").IsEnabled, "the failure");
            // NeverBoots answers AT+BOOTL but never reports BOOT on the second @?, so the popup
            // aborts before sending any bootloader packet.
            Assert.EndsWith("BOOTL OK\nBootloader failed to identify itself, aborting.\nFailed to invoke bootloader\n", (await s.App.Ui(() => log(popup))).ReplaceLineEndings("\n"));
            // Exactly three commands reached the device, and its flash stays erased at 0xFF
            // throughout.
            Assert.Equal(["@?", "AT+BOOTL", "@?"], s.Device.Commands.ToArray());
            Assert.All(s.Device.Flash, b => Assert.Equal(0xFF, b));

            await click(s, popup, "cancelButton");
            await until(s, () => s.App.Host.TopPage == s.App.MainPage, "the popup to close");
            await Wait.Until(() => AppX.ISerial.BLE.ScannerRunning, 3000, "the scanner to scan again");
            await s.Row(); // listed again: the popup let go of the device
        }

        [Fact]
        public async Task A_device_that_stops_answering_mid_flash_is_not_sent_to_the_partial_image()
        {
            await using var s = await new TPlexSession(new TPlexDevice(4722, 1)).Scan(wide: false);
            var (popup, _) = await update(s);
            await pick(s, popup, "new.g818", new byte[5000]);
            await until(s, () => AppHost.Field<Button>(popup, "updateButton").IsEnabled, "the file loaded");
            // Silent once the last sector's CRC is answered (@?, AT+BOOTL, @?, setup, 4 slices, CRC: 9 lines).
            s.Device.Peripheral!.Received += _ => s.Device.Responsive = s.Device.Commands.Count < 9;

            // Responsive is recomputed on every received packet. The device answers while fewer
            // than nine commands are logged and is silent from then on.
            await click(s, popup, "updateButton");
            await until(s, () => log(popup).Contains("Firmware update failed") && AppHost.Field<Button>(popup, "updateButton").IsEnabled, "the failure", 15000);
            Assert.Contains("No response to sector setup command", await s.App.Ui(() => log(popup)));
            // No command 10 was sent, so the device was never started on the half-written image
            // and stays in its bootloader.
            Assert.DoesNotContain(bootCommands(s.Device), c => c[0] == 10);
            Assert.True(s.Device.InBootloader);
        }
    }
}
