/*
 * Builds the app: it starts App, adds the community toolkit and registers NativeService as the one
 * shared INative.
 */
using CommunityToolkit.Maui;
using ISerialMP.Interop;

namespace TransportApp;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();

        builder.Services.AddSingleton<INative, NativeService>();

        return builder.Build();
    }
}
