/*
 * Starts the app through AppHost with a simulated Octane gauge already on the radio and checks
 * what launch sets up: a window of one fixed size per layout, the main page and UI context shared
 * through AppX and ISerial, and the Octane scanner running until it lists the gauge. A second test
 * writes the override preference before launch and expects the narrow layout even on a WinUI
 * desktop.
 */
using Devices;
using G808BT3Sys;
using ISerialMP;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class AppStartTests
    {
        /// <summary>
        /// WinUI desktop and Android tablet take the wide layout; the Android phone takes the
        /// narrow one.
        /// </summary>
        [Theory]
        [InlineData("WinUI", "Desktop", true)]
        [InlineData("Android", "Phone", false)]
        [InlineData("Android", "Tablet", true)]
        public async Task The_app_starts_with_a_fixed_window_in_the_layout_of_its_platform_and_the_Octane_scanner_listing_a_gauge(string platform, string idiom, bool wide)
        {
            using var gauge = new OctaneGauge("G808", 2, Random.Shared.Next(500000, 600000), 0x1234);
            // The gauge goes on the radio before Start, so the scanner's first pass can already
            // see it.
            gauge.PutOnRadio();
            await using var app = await new AppHost().Start(platform, idiom);
            var window = app.Host.Window;
            Assert.Equal("SeeLeveL Command", window.Title);
            var width = wide ? 1200 : 450;
            // Minimum, maximum and actual size are equal, so the window cannot be resized: 1200 by
            // 800 when wide, 450 by 800 when narrow.
            Assert.Equal(new double[] { width, width, width, 800, 800, 800 }, new[] { window.Width, window.MinimumWidth, window.MaximumWidth, window.Height, window.MinimumHeight, window.MaximumHeight });
            Assert.Equal(wide, AppX.WideScreen);
            Assert.IsType<MainPage>(app.Host.MainPage);
            Assert.Same(app.MainPage, AppX.Page);
            Assert.Same(AppX.UIContext, ISerial.UIContext);
            Assert.IsType<ISerialMP.Interop.NativeService>(AppX.ISerial);
            Assert.True(await app.Ui(() => AppX.UIContext == SynchronizationContext.Current));

            // MainPage's Loaded handler (past the permission check) shows the Octane scanner, scanning.
            var scanner = await app.Ui(() => AppHost.Field<Border>(app.MainPage, "dynamicPanel").Content);
            Assert.IsType<OctaneScanner>(scanner);
            Assert.True(AppX.ISerial.BLE.ScannerRunning);
            await Wait.Until(() => app.Ui(() => ((IEnumerable<UIRecord>)AppHost.Field<CollectionView>(scanner, "devicesView").ItemsSource)
                .Any(r => r.DeviceRecord.Description.StartsWith(gauge.Name + " "))).Result, 5000, "the gauge listed");
        }

        [Fact]
        public async Task The_override_preference_forces_the_narrow_layout()
        {
            var prefs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(prefs, "{\"/overrideWideString\":\"override\"}");
            await using var app = await new AppHost(prefs).Start("WinUI", "Desktop");
            Assert.Equal(450, app.Host.Window.Width);
            Assert.False(AppX.WideScreen);
        }
    }
}
