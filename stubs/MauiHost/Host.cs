/*
 * Stand-in for the MAUI platform's part (no MAUI workload on these machines): it installs the
 * platform services, a UI thread with its dispatcher, answers to the app's alerts and action
 * sheets, builds the app with MauiProgram.CreateMauiApp(), creates the window through the App,
 * shows the Shell's MainPage and the popups pushed over it, and raises the window lifecycle a
 * platform raises. Nothing is drawn: each element shown gets a plain handler that carries the
 * MauiContext. What a user would choose (alerts, action sheets, files) comes from the Answer and
 * PickFile functions: a test's, or standard input when the program is started by hand.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace MauiHost
{
    public class HostOptions
    {
        /// <summary>DeviceInfo.Platform, e.g. WinUI (wide layout) or Android.</summary>
        public string Platform { get; set; } = "WinUI";
        /// <summary>DeviceInfo.Idiom, e.g. Desktop, Phone or Tablet.</summary>
        public string Idiom { get; set; } = "Desktop";
        /// <summary>The system's theme (AppInfo.RequestedTheme).</summary>
        public AppTheme Theme { get; set; } = AppTheme.Light;
        public string PreferencesFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TransportApp.preferences.json");
    }

    public sealed class Host : IPlatformApplication
    {
        private Host(HostOptions options)
        {
            Options = options;
        }

        public HostOptions Options { get; }
        public UiThread Ui { get; } = new UiThread();
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;
        public Window Window { get; private set; } = null!;

        /// <summary>The alerts shown so far: title and message.</summary>
        public ConcurrentQueue<(string Title, string Message)> Alerts { get; } = new();

        /// <summary>Completes when the app quits.</summary>
        public Task Quitted => quitted.Task;
        private readonly TaskCompletionSource quitted = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Func<AlertArguments, Task<bool>> AnswerAlert { get; set; } = ConsoleUser.AnswerAlert;
        public Func<ActionSheetArguments, Task<string?>> AnswerActionSheet { get; set; } = ConsoleUser.AnswerActionSheet;
        public Func<PickOptions?, Task<string?>> PickFile { get; set; } = ConsoleUser.PickFile;

        public static async Task<Host> StartAsync(HostOptions options)
        {
            var host = new Host(options);
            await host.Ui.InvokeAsync(host.start);
            return host;
        }

        private void start()
        {
            DispatcherProvider.SetCurrent(Ui);
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, new object[] { (Func<bool>)(() => Ui.IsCurrent), (Action<Action>)(a => Ui.Dispatch(a)) });
            PlatformServices.Install(Options, o => PickFile(o));

            var mauiApp = TransportApp.MauiProgram.CreateMauiApp();
            Services = new HostServices(mauiApp.Services, this);
            IPlatformApplication.Current = this;
            var context = new MauiContext(Services);
            Application = Services.GetRequiredService<IApplication>();
            ((Element)Application).Handler = new StandInHandler(context, Application, () => quitted.TrySetResult());

            Window = (Window)Application.CreateWindow(new ActivationState(context));
            Window.Handler = new StandInHandler(context, Window);
            Window.ModalPushed += (s, e) => show(e.Modal);
            ((IWindow)Window).Created();
            ((IWindow)Window).Activated();

            show(Window.Page!);
            if (Window.Page is Shell shell)
            {
                var content = (IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem;
                MainPage = content.GetOrCreateContent();
                show(MainPage);
            }
        }

        private void show(Page page)
        {
            page.Handler ??= new StandInHandler(Window.Handler!.MauiContext!, page);
        }

        /// <summary>The page the Shell shows.</summary>
        public Page MainPage { get; private set; } = null!;

        /// <summary>The page on top: the last popup shown, else the Shell's page.</summary>
        public Page TopPage => Window.Navigation.ModalStack.LastOrDefault() ?? MainPage;

        public Task Stopped() => Ui.InvokeAsync(() => ((IWindow)Window).Stopped());
        public Task Resumed() => Ui.InvokeAsync(() => ((IWindow)Window).Resumed());
        public Task Destroying() => Ui.InvokeAsync(() => ((IWindow)Window).Destroying());

        internal async Task<bool> OnAlert(Page page, AlertArguments args)
        {
            Alerts.Enqueue((args.Title ?? "", args.Message ?? ""));
            return await AnswerAlert(args);
        }

        internal async Task<string> OnActionSheet(Page page, ActionSheetArguments args) => await AnswerActionSheet(args) ?? "";

        /// <summary>The app's services, with the platform's answers to alerts and action sheets.</summary>
        sealed class HostServices(IServiceProvider inner, Host host) : IServiceProvider, IKeyedServiceProvider
        {
            public object? GetService(Type serviceType) => inner.GetService(serviceType);

            public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
            {
                "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)host.OnAlert,
                "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)host.OnActionSheet,
                _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
            };

            public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
                GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service for " + serviceType);
        }
    }
}
