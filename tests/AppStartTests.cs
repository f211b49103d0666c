using ISerialMP;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    public class AppStartTests
    {
        [Theory]
        [InlineData("WinUI", "Desktop", true)]
        [InlineData("Android", "Phone", false)]
        [InlineData("Android", "Tablet", true)]
        public async Task The_app_starts_with_a_fixed_window_in_the_layout_of_its_platform(string platform, string idiom, bool wide)
        {
            await using var app = await new AppHost().Start(platform, idiom);
            var window = app.Host.Window;
            Assert.Equal("SeeLeveL Command", window.Title);
            var width = wide ? 1200 : 450;
            Assert.Equal(new double[] { width, width, width, 800, 800, 800 }, new[] { window.Width, window.MinimumWidth, window.MaximumWidth, window.Height, window.MinimumHeight, window.MaximumHeight });
            Assert.Equal(wide, AppX.WideScreen);
            Assert.IsType<MainPage>(app.Host.MainPage);
            Assert.Same(app.MainPage, AppX.Page);
            Assert.Same(AppX.UIContext, ISerial.UIContext);
            Assert.IsType<ISerialMP.Interop.NativeService>(AppX.ISerial);
            Assert.True(await app.Ui(() => AppX.UIContext == SynchronizationContext.Current));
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
