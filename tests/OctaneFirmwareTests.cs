/*
 * Drives the app's firmware popup, G808FwUpdatePopup, against test gauges that the scanner finds
 * or that serve a pseudo-terminal. update waits for the device's scanner row, reads its
 * description and presses Update, then returns the popup that opens. pick writes an image under a
 * chosen name into a new temporary folder, makes the host's file picker answer with it, and
 * presses fileName. Outcomes are read from the popup's log label, its buttons and the commands the
 * gauge received.
 */
using Devices;
using ISerialMP;
using ISerialMP.Interop;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class OctaneFirmwareTests
    {
        /// <summary>
        /// Each test instance sets its own OrderedContext before any session starts.
        /// </summary>
        public OctaneFirmwareTests()
        {
            ISerial.UIContext = new OrderedContext();
        }

        private static T field<T>(G808FwUpdatePopup popup, string name) => AppHost.Field<T>(popup, name);

        /// <summary>
        /// A label with no text reads as an empty string, so the Contains checks never meet null.
        /// </summary>
        private static string log(G808FwUpdatePopup popup) => field<Label>(popup, "logLabel").Text ?? "";

        private static Task click(OctaneSession s, G808FwUpdatePopup popup, string button) => s.App.Ui(() => AppHost.Click(field<Button>(popup, button)));

        /// <summary>Select Firmware File: the host's file picker answers with a file of that name.</summary>
        private static async Task pick(OctaneSession s, G808FwUpdatePopup popup, string name, byte[] image)
        {
            // A fresh folder for each pick keeps the file name exactly as given, extension and
            // letter case included.
            var path = Path.Combine(Directory.CreateTempSubdirectory("fw").FullName, name);
            File.WriteAllBytes(path, image);
            s.App.Host.PickFile = o => Task.FromResult<string?>(path);
            await click(s, popup, "fileName");
        }

        /// <summary>Update on the device's scanner row; the firmware popup it opens.</summary>
        private static async Task<(G808FwUpdatePopup, string)> update(OctaneSession s, OctaneGauge device)
        {
            await s.Row(device);
            // The description is read before pressing Update, so the popup's deviceInfo line can
            // be compared with it.
            var description = await s.App.Ui(() => s.Record(device)!.DeviceRecord.Description);
            await s.Press(device, "Update");
            return (await s.Popup<G808FwUpdatePopup>(), description);
        }

        [Fact]
        public async Task Update_on_a_G812_row_shows_device_and_port_refuses_a_g808_file_and_the_BLE_port_and_Close_rescans()
        {
            await using var s = await OctaneSession.Scanning(false);
            var g812 = s.Add("G812", 2);
            var (popup, description) = await update(s, g812);
            // deviceInfo joins the row's description to the port type, which is BluetoothLE here.
            Assert.Equal(description + " : BluetoothLE", await s.App.Ui(() => field<Label>(popup, "deviceInfo").Text));

            // The .g808 extension names a different product than the G812, so the file is refused
            // and Update stays off.
            await pick(s, popup, "image.g808", new byte[3000]);
            await s.Until(() => log(popup).Contains("Selected firmware is not meant for this device expected G812 got: G808"), "the refusal");
            Assert.False(await s.App.Ui(() => field<Button>(popup, "updateButton").IsEnabled));

            await pick(s, popup, "image.g812", new byte[3000]);
            await s.Until(() => field<Button>(popup, "updateButton").IsEnabled, "the file loaded");
            await click(s, popup, "updateButton");
            // Even a loaded file is refused over BLE, and Cancel becomes usable again.
            await s.Until(() => log(popup).Contains("Firmware update is not supported on port type: BluetoothLE") && field<Button>(popup, "cancelButton").IsEnabled, "the BLE refusal");
            // The refusal comes before any update or bootloader command reaches the gauge.
            Assert.DoesNotContain(g812.Commands, c => c.StartsWith("AT+UPDATE") || c.StartsWith("BOOT+"));

            // Cancel closes the popup: the scanner lists the gauge again, the main page is back on
            // top, and the BLE link drops within 2000 ms.
            await click(s, popup, "cancelButton");
            await s.Row(g812);
            Assert.Same(s.App.MainPage, s.App.Host.TopPage);
            await Wait.Until(() => !g812.Peripheral!.Connected, 2000, "the BLE port closed");
        }

        [Fact]
        public async Task A_B806_bootloader_row_is_a_G806_and_takes_a_G806_file_only()
        {
            await using var s = await OctaneSession.Scanning(true);
            // A gauge in its bootloader still counts as a G806 for the product check.
            var g806 = s.Add("G806", 2, d => d.InBootloader = true);
            var (popup, _) = await update(s, g806);

            await pick(s, popup, "image.g812", new byte[100]);
            await s.Until(() => log(popup).Contains("expected G806 got: G812"), "the refusal");
            // IMAGE.G806, in capitals, is accepted, so the extension check ignores case.
            await pick(s, popup, "IMAGE.G806", new byte[100]);
            await s.Until(() => field<Button>(popup, "fileName").Text == "IMAGE.G806 Loaded", "the file loaded");
        }

        [Fact]
        public async Task A_G812_on_a_serial_port_is_flashed_from_a_g812_file_and_runs_the_verified_image_after_a_failed_try()
        {
            await using var s = await OctaneSession.Scanning(true);
            // The gauge does not answer at first, so the first attempt fails.
            var g812 = s.Add("G812", 2, d => d.Responsive = false);
            using var pty = new PseudoTerminal();
            // The gauge answers on the device side, while the app opens the other side through the
            // link made below.
            g812.ServeSerial(pty.DevicePath);
            // The port's name carries the product, as a Linux /dev/serial/by-id link does.
            var link = Path.Combine(Path.GetDirectoryName(pty.AppPath)!, $"usb-G812_{g812.Serial}-if00");
            File.CreateSymbolicLink(link, pty.AppPath);
            // The record is built from the link's path, so its name carries G812 and the serial.
            var record = new NativeSerial.DeviceRecord(new SerialPort.DeviceRecord(link), DevicePresence.New);
            // A branch a user cannot reach here (the scanner lists no serial ports): the popup opened as MainPage opens it.
            await s.App.Ui(() => { _ = new G808FwUpdatePopup(record).Open(); });
            var popup = await s.Popup<G808FwUpdatePopup>();
            // On a serial port, deviceInfo shows the port type as UART.
            Assert.Equal(record.Description + " : UART", await s.App.Ui(() => field<Label>(popup, "deviceInfo").Text));

            var image = new byte[5000];
            // Random bytes make the later comparison with the gauge's flash a check of the whole
            // content.
            Random.Shared.NextBytes(image);
            await pick(s, popup, "image.g812", image);
            await s.Until(() => field<Button>(popup, "fileName").Text == "image.g812 Loaded", "the file loaded");
            // The log reports the size of the loaded file.
            Assert.Contains("5000 bytes", await s.App.Ui(() => log(popup)));

            // A gauge that does not answer: the bootloader is not reached and the popup is usable again.
            await click(s, popup, "updateButton");
            await s.Until(() => log(popup).Contains("Failed to Invoke Bootloader") && field<Button>(popup, "updateButton").IsEnabled, "the failure");

            // Once the gauge answers again, the same loaded file is flashed without being picked
            // again.
            g812.Responsive = true;
            await click(s, popup, "updateButton");
            // The whole transfer is allowed up to 15000 ms.
            await s.Until(() => log(popup).Contains("Firmware update successful") && field<Button>(popup, "cancelButton").IsEnabled, "the update", 15000);
            Assert.Contains("VERIFY OK", await s.App.Ui(() => log(popup)));
            Assert.Equal(1.0, await s.App.Ui(() => field<ProgressBar>(popup, "progress").Progress));
            // The gauge ends with the file's bytes in flash and out of its bootloader.
            Assert.Equal(image, g812.FlashImage);
            Assert.False(g812.InBootloader);
        }
    }
}
