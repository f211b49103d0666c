using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Services;
using Devices;
using G808BT3Sys;
using Microsoft.Maui.Controls;
using TransportApp.Popup;

namespace TransportApp.Tests
{
    /// <summary>
    /// The app started narrow or wide with the Octane scanner scanning and simulated gauges on the
    /// radio. Start also connects to one as a user does (its row's Connect button, the popup) and
    /// hands back the gauge view. Dispose closes what the app left open and takes the gauges off.
    /// </summary>
    public sealed class OctaneSession : IAsyncDisposable
    {
        private static int nextSerial = Random.Shared.Next(100000, 400000);
        private readonly List<OctaneGauge> devices = new();

        public AppHost App { get; private set; } = null!;
        /// <summary>The gauge connected by Start.</summary>
        public OctaneGauge Device => devices[0];
        /// <summary>The connected view: G808Ui (narrow) or G808UiWide (wide).</summary>
        public IGauge View { get; private set; } = null!;
        /// <summary>The G808Ui with the tanks and settings (in the wide view, its main panel).</summary>
        public G808Ui Ui => View as G808Ui ?? AppHost.Field<G808Ui>(View, "mainUI");

        /// <summary>Starts the app (wide: WinUI desktop, narrow: Android phone), which shows its Octane scanner.</summary>
        public static async Task<OctaneSession> Scanning(bool wide)
        {
            var session = new OctaneSession();
            session.App = await new AppHost().Start(wide ? "WinUI" : "Android", wide ? "Desktop" : "Phone");
            return session;
        }

        /// <summary>The app connected to a new gauge (save key 0x1234; setup runs before it goes on the radio).</summary>
        public static async Task<OctaneSession> Start(bool wide, string product = "G808", int channels = 4, Action<OctaneGauge>? setup = null)
        {
            var session = await Scanning(wide);
            await session.Press(session.Add(product, channels, setup), "Connect");
            await session.Connected();
            return session;
        }

        public OctaneGauge Add(string product = "G808", int channels = 4, Action<OctaneGauge>? setup = null)
        {
            var device = new OctaneGauge(product, channels, Interlocked.Increment(ref nextSerial), 0x1234);
            devices.Add(device);
            setup?.Invoke(device);
            device.PutOnRadio();
            return device;
        }

        /// <summary>What MainPage's panel shows (the scanner or the gauge view); read it on the UI thread.</summary>
        public View? Panel => AppHost.Field<Border>(App.MainPage, "dynamicPanel").Content;

        public CollectionView List => AppHost.Field<CollectionView>(Panel!, "devicesView");

        /// <summary>The scanner's record of a device, or null while not listed (on the UI thread).</summary>
        public UIRecord? Record(OctaneGauge device) => (List.ItemsSource as ObservableCollection<UIRecord>)?
            .FirstOrDefault(r => r.DeviceRecord.Description.StartsWith(device.Name + " "));

        /// <summary>Waits until a condition read on the UI thread holds.</summary>
        public Task Until(Func<bool> onUi, string what, int timeoutMs = 5000) =>
            Wait.Until(() => App.Ui(onUi).Result, timeoutMs, what);

        /// <summary>The device's row, made once the scanner lists it.</summary>
        public async Task<View> Row(OctaneGauge device)
        {
            await Until(() => Panel is OctaneScanner { IsVisible: true } && Record(device) != null, device.Name + " listed");
            return await App.Ui(() => AppHost.Row(List, Record(device)!));
        }

        /// <summary>Presses a visible button of the device's row (Connect / Update).</summary>
        public async Task Press(OctaneGauge device, string button)
        {
            var row = await Row(device);
            await App.Ui(() => AppHost.Click(AppHost.All(row).OfType<Button>().Single(b => b.Text == button && b.IsVisible)));
        }

        /// <summary>The popup view on top, once shown.</summary>
        public async Task<T> Popup<T>() where T : View
        {
            await Until(() => App.Host.TopPage is PopupPage { Content: T }, typeof(T).Name);
            return await App.Ui(() => (T)((PopupPage)App.Host.TopPage).Content);
        }

        /// <summary>Waits for the gauge view in MainPage's panel (the connection popup closed).</summary>
        public async Task<IGauge> Connected()
        {
            await Popup<OctaneConnectionPopup>();
            await Until(() => Panel is IGauge && App.Host.TopPage == App.MainPage, "the gauge view", 8000);
            return View = await App.Ui(() => (IGauge)Panel!);
        }

        public async ValueTask DisposeAsync()
        {
            if (App != null) await App.DisposeAsync();
            devices.ForEach(d => d.Dispose());
        }
    }
}
