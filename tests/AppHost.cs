using System.Reflection;
using MauiHost;
using Microsoft.Maui.Controls;

namespace TransportApp.Tests
{
    /// <summary>
    /// Starts the app through the host stand-in, as a fresh process would (AppX's write-once
    /// statics are cleared first), until MainPage shows its scanner. Dispose stops what the app
    /// left running.
    /// </summary>
    public sealed class AppHost : IAsyncDisposable
    {
        public Host Host { get; private set; } = null!;
        public string PreferencesFile { get; }
        public AppTheme Theme { get; init; } = AppTheme.Light;

        public AppHost(string? preferencesFile = null)
        {
            PreferencesFile = preferencesFile ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        }

        public async Task<AppHost> Start(string platform = "WinUI", string idiom = "Desktop")
        {
            foreach (var f in typeof(AppX).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            AppX.DialogOpen = false;
            Host = await MauiHost.Host.StartAsync(new HostOptions { Platform = platform, Idiom = idiom, PreferencesFile = PreferencesFile, Theme = Theme });
            Host.AnswerAlert = a => Task.FromResult(true);
            Host.AnswerActionSheet = a => Task.FromResult<string?>(a.Cancel);
            Host.PickFile = o => Task.FromResult<string?>(null);
            // MainPage's Loaded handler shows the scanner of the default family.
            await Wait.Until(() => Ui(() => Field<Border>(MainPage, "dynamicPanel").Content is IScanner).Result, 5000, "the scanner");
            return this;
        }

        public MainPage MainPage => (MainPage)Host.MainPage;

        public Task<T> Ui<T>(Func<T> f) => Host.Ui.InvokeAsync(f);
        public Task Ui(Action a) => Host.Ui.InvokeAsync(a);
        public Task Ui(Func<Task> f) => Host.Ui.InvokeAsync(f);

        /// <summary>A named element of a XAML view (its x:Name field).</summary>
        public static T Field<T>(object view, string name) =>
            (T)view.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(view)!;

        public static void Click(Button button) => ((IButtonController)button).SendClicked();

        /// <summary>Taps a view as a user does: its tap gesture recognizers fire.</summary>
        public static void Tap(View view)
        {
            var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
            foreach (var g in view.GestureRecognizers.OfType<TapGestureRecognizer>()) send.Invoke(g, new object?[] { view, null });
        }

        /// <summary>
        /// The row a CollectionView shows for item (nothing is drawn here, so rows are made on
        /// demand from the item template, bound to the item, as the platform would make them).
        /// </summary>
        public static View Row(ItemsView list, object item)
        {
            var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
            var row = (View)template.CreateContent();
            row.BindingContext = item;
            row.Parent = list;
            return row;
        }

        /// <summary>The descendants of a view (its logical children, depth first).</summary>
        public static IEnumerable<Element> All(Element root) =>
            ((IElementController)root).LogicalChildren.SelectMany(c => new[] { c }.Concat(All(c)));

        public async ValueTask DisposeAsync()
        {
            if (Host == null) return;
            var panel = await Ui(() => Field<Border>(MainPage, "dynamicPanel"));
            if (await Ui(() => panel.Content is IGauge gauge && gauge.Port.IsOpen && Do(gauge.Close)))
            {
                // The closed gauge hands the panel back to a new scanner: wait for it, so nothing of
                // this app runs on into the next test.
                try { await Wait.Until(() => Ui(() => panel.Content is IScanner).Result, 5000); }
                catch (TimeoutException) { }
            }
            await Ui(async () =>
            {
                if (panel.Content is IScanner scanner) await scanner.Stop();
            });
        }

        private static bool Do(Action a)
        {
            a();
            return true;
        }
    }
}
