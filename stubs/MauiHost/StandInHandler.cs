/*
 * Part of the MAUI platform stand-in: the handler of the application, the window and each page
 * shown. It renders nothing; it carries the MauiContext, so MAUI treats the element as shown on a
 * platform, and it answers the application's Quit (the "Terminate" command).
 */
namespace MauiHost
{
    sealed class StandInHandler(IMauiContext context, IElement element, Action? quit = null) : IViewHandler
    {
        public IMauiContext? MauiContext { get; private set; } = context;
        public IElement? VirtualView { get; private set; } = element;
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public object? PlatformView => VirtualView;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }

        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }

        public void Invoke(string command, object? args = null)
        {
            if (command == "Terminate") quit?.Invoke();
        }

        public void DisconnectHandler() { }
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }
}
