/*
 * Starts the app on the MAUI platform stand-in: `dotnet run --project stubs/MauiHost [-- --platform
 * WinUI|Android --idiom Desktop|Phone|Tablet]`, with simulated gauges on the simulated radio.
 * Runs until the app quits.
 */
using Devices;
using MauiHost;

var options = new HostOptions();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--platform") options.Platform = args[i + 1];
    else if (args[i] == "--idiom") options.Idiom = args[i + 1];
}

var octane = new OctaneGauge("G808", 4, 123456, 0x1234);
octane.PutOnRadio();
var trailerPlex = new TPlexDevice(4711, 0x1234);
trailerPlex.PutOnRadio();

var host = await Host.StartAsync(options);
Console.WriteLine($"{host.Window.Title}: {host.Window.Width}x{host.Window.Height}, showing {host.MainPage.GetType().Name}");
await host.Quitted;
