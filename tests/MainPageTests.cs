/*
 * Drives MainPage through its help menu, its logo tap and the window's lifecycle events. The menu
 * tests swap Host.AnswerActionSheet for a handler that records the offered buttons and picks one.
 * The lifecycle tests start a connected Octane session and watch the simulated device's commands
 * for AT+DISC.
 */
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class MainPageTests
    {
        /// <summary>
        /// Casting through object lets any T be asked for, but a panel of another type throws
        /// InvalidCastException, so the waits below use Panel&lt;object&gt; with an is check.
        /// </summary>
        private static T Panel<T>(AppHost app) => (T)(object)AppHost.Field<Border>(app.MainPage, "dynamicPanel").Content;

        [Fact]
        public async Task Help_menu_switches_the_family_and_its_scanner()
        {
            await using var app = await new AppHost().Start("Android", "Phone");
            var octane = await app.Ui(() => Panel<OctaneScanner>(app));
            Assert.True(AppX.ISerial.BLE.ScannerRunning);

            string[] offered = [];
            // The answer picks the other family by its button text, while offered keeps every
            // button of the sheet for the check below.
            app.Host.AnswerActionSheet = a => { offered = a.Buttons.ToArray(); return Task.FromResult<string?>("TrailerPlex"); };
            await app.Ui(() => AppHost.Click(AppHost.Field<Button>(app.MainPage, "helpButton")));
            await Wait.Until(() => app.Ui(() => app.MainPage.Content != null && Panel<object>(app) is TPlexScanner).Result, 5000, "the TrailerPlex scanner");
            Assert.Equal(new[] { "TrailerPlex", "Switch to Dark Theme" }, offered);
            Assert.Equal("TrailerPlex", await app.Ui(() => AppHost.Field<Label>(app.MainPage, "familyLabel").Text));
            Assert.True(AppX.ISerial.BLE.ScannerRunning);
            Assert.Contains("G818", AppX.ISerial.BLE.ScanFilters);

            // Picking offered[0] takes whatever the first button is now, which must be the Octane
            // family for the checks below to hold.
            app.Host.AnswerActionSheet = a => { offered = a.Buttons.ToArray(); return Task.FromResult<string?>(offered[0]); };
            await app.Ui(() => AppHost.Click(AppHost.Field<Button>(app.MainPage, "helpButton")));
            await Wait.Until(() => app.Ui(() => Panel<object>(app) is OctaneScanner).Result, 5000, "the Octane scanner");
            Assert.Equal("Octane / Flair / Vision", offered[0]);
            Assert.Equal("Octane", await app.Ui(() => AppHost.Field<Label>(app.MainPage, "familyLabel").Text));
            Assert.True(AppX.ISerial.BLE.ScannerRunning);
            Assert.Contains("G808", AppX.ISerial.BLE.ScanFilters);
        }

        /// <summary>
        /// On each row the light system theme shows seelevel_logo.png and the dark one
        /// seelevel_logo_w.png, both before and after the switch.
        /// </summary>
        [Theory]
        [InlineData(AppTheme.Light, "Switch to Dark Theme", AppTheme.Dark, "seelevel_logo_w.png", "seelevel_logo.png")]
        [InlineData(AppTheme.Dark, "Switch to Light Theme", AppTheme.Light, "seelevel_logo.png", "seelevel_logo_w.png")]
        public async Task Help_menu_switches_the_theme_and_the_logo_follows(AppTheme system, string choice, AppTheme chosen, string chosenLogo, string systemLogo)
        {
            await using var app = await new AppHost { Theme = system }.Start();
            // Reads the logo's file name on the UI thread and blocks on Result, so it can serve as
            // a plain condition for Wait.Until.
            string logo() => app.Ui(() => ((FileImageSource)AppHost.Field<Image>(app.MainPage, "seeLevelLogo").Source).File).Result;
            Assert.Equal(systemLogo, logo());

            string[] offered = [];
            app.Host.AnswerActionSheet = a => { offered = a.Buttons.ToArray(); return Task.FromResult<string?>(offered[1]); };
            await app.Ui(() => AppHost.Click(AppHost.Field<Button>(app.MainPage, "helpButton")));
            await Wait.Until(() => offered.Length > 0);
            Assert.Equal(choice, offered[1]);
            await Wait.Until(() => logo() == chosenLogo, 3000, "the logo");
            Assert.Equal(chosen, Application.Current!.UserAppTheme);

            // Cleared so the next wait sees the second sheet rather than the first one's buttons;
            // the handler still picks offered[1].
            offered = [];
            await app.Ui(() => AppHost.Click(AppHost.Field<Button>(app.MainPage, "helpButton")));
            await Wait.Until(() => offered.Length > 0);
            // After an explicit theme, the same slot offers a return to the system theme, which
            // clears UserAppTheme.
            Assert.Equal("Switch to System Theme", offered[1]);
            await Wait.Until(() => logo() == systemLogo, 3000, "the logo");
            Assert.Equal(AppTheme.Unspecified, Application.Current!.UserAppTheme);
        }

        [Fact]
        public async Task Logo_double_tap_on_WinUI_flips_the_layout_preference_and_quits()
        {
            // All three launches share this preferences file, so the second and third see what the
            // first wrote.
            var prefs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            await using (var app = await new AppHost(prefs).Start("WinUI", "Desktop"))
            {
                Assert.True(AppX.WideScreen);
                // Tap fires each tap recognizer of the logo, and AppHost answers the Confirm UI
                // Switch alert with true, so the app quits.
                await app.Ui(() => AppHost.Tap(AppHost.Field<Image>(app.MainPage, "garnetLogo")));
                await app.Host.Quitted.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Contains(app.Host.Alerts, a => a.Title == "Confirm UI Switch");
            }
            await using (var app = await new AppHost(prefs).Start("WinUI", "Desktop"))
            {
                Assert.False(AppX.WideScreen);
                Assert.Equal(450, app.Host.Window.Width);
            }
            await using (var phone = await new AppHost(prefs).Start("Android", "Tablet"))
            {
                await phone.Ui(() => AppHost.Tap(AppHost.Field<Image>(phone.MainPage, "garnetLogo")));
                await Task.Delay(300);
                Assert.Empty(phone.Host.Alerts);
                Assert.False(phone.Host.Quitted.IsCompleted);
            }
        }

        [Fact]
        public async Task Window_stopped_closes_the_gauge_unless_a_file_dialog_is_open_and_resumed_scans_again()
        {
            await using var s = await OctaneSession.Start(wide: false);
            // With a file dialog open, a Stopped window must leave the gauge connected.
            AppX.DialogOpen = true;
            await s.App.Host.Stopped();
            await Task.Delay(300);
            Assert.DoesNotContain("AT+DISC", s.Device.Commands);
            Assert.True(await s.App.Ui(() => s.View.Port.IsOpen));

            AppX.DialogOpen = false;
            // Without the dialog, the same event disconnects: AT+DISC is sent, the Close button
            // hides and the port closes.
            await s.App.Host.Stopped();
            await Wait.Until(() => s.Device.Commands.Contains("AT+DISC"), 3000, "AT+DISC");
            await s.Until(() => !AppHost.Field<Button>(s.App.MainPage, "closeButton").IsVisible, "the gauge to close");
            Assert.False(await s.App.Ui(() => s.View.Port.IsOpen));

            // Resumed restarts scanning; the gauge, no longer connected, advertises again and its
            // row returns.
            await s.App.Host.Resumed();
            await s.Row(s.Device);
        }

        [Fact]
        public async Task Window_destroying_on_WinUI_closes_the_gauge()
        {
            await using var s = await OctaneSession.Start(wide: true);
            // Destroying on its own, with no Stopped before it, is enough for the app to send
            // AT+DISC.
            await s.App.Host.Destroying();
            await Wait.Until(() => s.Device.Commands.Contains("AT+DISC"), 3000, "AT+DISC");
        }
    }
}
