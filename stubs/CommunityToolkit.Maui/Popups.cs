/*
 * Stand-in for the CommunityToolkit.Maui package (not served here): only what the app calls.
 * Popups: ShowPopupAsync presents the view on a modal page pushed on the page's navigation (so
 * it is attached and its Loaded runs) and completes with what ClosePopupAsync hands back, when the
 * modal page is popped.
 */
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls.Shapes;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Layouts")]

namespace CommunityToolkit.Maui
{
    public interface IPopupOptions
    {
        bool CanBeDismissedByTappingOutsideOfPopup { get; }
        Shape? Shape { get; }
        Shadow? Shadow { get; }
    }

    public class PopupOptions : IPopupOptions
    {
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;
        public Shape? Shape { get; set; }
        public Shadow? Shadow { get; set; }
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// In this stub it returns the builder unchanged. The toolkit's version registers its
        /// handlers and services.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public interface IPopupResult
    {
        bool WasDismissedByTappingOutsideOfPopup { get; }
    }

    public interface IPopupResult<out T> : IPopupResult
    {
        T? Result { get; }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
    }
}

namespace CommunityToolkit.Maui.Services
{
    /// <summary>The modal page that carries a shown popup until ClosePopupAsync.</summary>
    public sealed class PopupPage : ContentPage
    {
        internal readonly TaskCompletionSource<object?> Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The options are only stored here. This stub applies neither the tap-outside setting nor
        /// the shape, unlike the toolkit.
        /// </summary>
        public PopupPage(View view, IPopupOptions? options)
        {
            Content = view;
            Options = options;
        }

        public IPopupOptions? Options { get; }
    }

    sealed class PopupResult<T>(T? result) : IPopupResult<T>
    {
        public T? Result { get; } = result;
        /// <summary>
        /// Always false in this stub, since nothing closes the popup on a tap outside. The toolkit
        /// reports true when such a tap dismissed it.
        /// </summary>
        public bool WasDismissedByTappingOutsideOfPopup => false;
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    using CommunityToolkit.Maui.Services;

    public static class PopupExtensions
    {
        public static async Task<IPopupResult> ShowPopupAsync(this Page page, View view, IPopupOptions? options = null, CancellationToken token = default)
        {
            return await page.ShowPopupAsync<object>(view, options, token);
        }

        public static async Task<IPopupResult<T>> ShowPopupAsync<T>(this Page page, View view, IPopupOptions? options = null, CancellationToken token = default)
        {
            var popupPage = new PopupPage(view, options);
            await page.Navigation.PushModalAsync(popupPage, false);
            var result = await popupPage.Closed.Task.WaitAsync(token);
            return new PopupResult<T>(result is T t ? t : default);
        }

        public static async Task ClosePopupAsync(this Page page, object? result = null, CancellationToken token = default)
        {
            var popupPage = page.Navigation.ModalStack.OfType<PopupPage>().LastOrDefault()
                ?? throw new InvalidOperationException("No popup is open");
            await page.Navigation.PopModalAsync(false);
            popupPage.Closed.TrySetResult(result);
        }
    }
}
