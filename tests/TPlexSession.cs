using CommunityToolkit.Maui.Services;
using Devices;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    /// <summary>
    /// The app with a simulated TrailerPlex, driven as a user drives it: the TrailerPlex scanner
    /// (the ? menu switches the family), the device's row, its Connect button and the popup.
    /// <c>await using var s = await TPlexSession.Connected(wide);</c> then s.Ui, s.Device.
    /// </summary>
    public sealed class TPlexSession : IAsyncDisposable
    {
        public AppHost App { get; private set; } = null!;
        public TPlexDevice Device { get; }
        public TPlexConnectionPopup? Popup { get; private set; }

        public TPlexSession(TPlexDevice device) => Device = device;

        /// <summary>What MainPage shows: the scanner or the connected gauge's view (from any thread).</summary>
        public object? Panel => App.Host.Ui.IsCurrent ? AppHost.Field<Border>(App.MainPage, "dynamicPanel").Content
            : App.Ui(() => AppHost.Field<Border>(App.MainPage, "dynamicPanel").Content).Result;
        public IGauge? Gauge => Panel as IGauge;
        /// <summary>The TrailerPlex view: TPlexUI, or the one inside TPlexUIWide.</summary>
        public TPlexUI Ui => Gauge is TPlexUIWide wide ? wide.SmallUI : (TPlexUI)Gauge!;

        public static async Task<TPlexSession> Connected(bool wide, TPlexDevice? device = null)
        {
            var s = new TPlexSession(device ?? new TPlexDevice(4711, 0x1234));
            try
            {
                await (await s.Scan(wide)).Connect();
                await Wait.Until(() => s.Gauge != null, 8000, "the connected TrailerPlex view");
                return s;
            }
            catch
            {
                await s.DisposeAsync(); // no device left on the radio for the next test
                throw;
            }
        }

        /// <summary>Starts the app, puts the device on the radio and brings up the TrailerPlex scanner.</summary>
        public async Task<TPlexSession> Scan(bool wide)
        {
            App = await new AppHost().Start(wide ? "WinUI" : "Android", wide ? "Desktop" : "Phone");
            Device.PutOnRadio();
            App.Host.AnswerActionSheet = a => Task.FromResult<string?>("TrailerPlex");
            await App.Ui(() => AppHost.Click(AppHost.Field<Button>(App.MainPage, "helpButton")));
            await Wait.Until(() => Panel is TPlexScanner, 5000, "the TrailerPlex scanner");
            return this;
        }

        /// <summary>The device's entry in the scanner list once its advertisement data came, and its row.</summary>
        public async Task<(DeviceModel Model, View Row)> Row()
        {
            var scanner = (TPlexScanner)Panel!;
            DeviceModel? model = null;
            await Wait.Until(() => (model = App.Ui(() => AppHost.Field<IList<DeviceModel>>(scanner, "devices")
                .FirstOrDefault(d => d.Record.Description.StartsWith("G818 " + Device.Serial.ToString("D6")) && d.Update.Serial != "")).Result) != null,
                5000, "the device in the scanner list");
            return (model!, await App.Ui(() => AppHost.Row(AppHost.Field<CollectionView>(scanner, "devicesView"), model!)));
        }

        /// <summary>Taps the device's row, presses its Connect button and hands back the popup that opens.</summary>
        public async Task<TPlexConnectionPopup> Connect()
        {
            var (_, row) = await Row();
            await App.Ui(() =>
            {
                AppHost.Tap(AppHost.All(row).OfType<Border>().First());
                AppHost.Click(AppHost.All(row).OfType<Button>().Single(b => b.Text == "Connect"));
            });
            await Wait.Until(() => App.Ui(() => App.Host.TopPage is PopupPage { Content: TPlexConnectionPopup }).Result, 5000, "the connection popup");
            return Popup = await App.Ui(() => (TPlexConnectionPopup)((PopupPage)App.Host.TopPage).Content);
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (App == null) return;
                var port = Gauge?.Port;
                await App.DisposeAsync();
                if (port != null) await Wait.Until(() => !port.IsOpen, 5000, "the gauge to disconnect");
            }
            finally
            {
                Device.Dispose();
            }
        }
    }
}
