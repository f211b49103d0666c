/*
 * Holds app-wide singletons shared across pages: the page, window, serial interface, UI
 * synchronization context and layout flag. Each object setter stores only the first value passed
 * and ignores later ones, and each getter throws until its setter has run, so callers must set
 * before reading.
 */
using ISerialMP.Interop;

namespace TransportApp;

public static class AppX
{
    private static Page? page;
    private static Window? window;

    private static INative? iserial;
    private static bool wideScreen = false;

    private static SynchronizationContext? uiContext;


    /// <summary>
    /// A plain flag with no checks, false until some caller sets it.
    /// </summary>
    public static bool DialogOpen {get; set;} = false;




    public static Page Page => page ?? throw new NullReferenceException("Page is Null");

    public static void SetPage ( Page page_ )
    {
        if (page == null)
            page = page_;
    }







    /// <summary>
    /// If CreateWindow runs again, SetWindow keeps the first window, so this still returns it.
    /// </summary>
    public static Window Window => window ?? throw new NullReferenceException("Window is Null");

    /// <summary>
    /// Set the Windows window object.
    /// </summary>
    public static void SetWindow ( Window window_ )
    {
        if (window == null)
            window = window_;
    }













    public static INative ISerial => iserial ?? throw new NullReferenceException("ISerial is Null");

    /// <summary>
    /// Set the iserial object
    /// </summary>
    public static void SetISerial ( INative iserial_ )
    {
        if (iserial == null)
            iserial = iserial_;
    }


    /// <summary>
    /// Unlike the write-once object setters, the wide-screen flag is overwritten on every call.
    /// </summary>
    public static bool WideScreen => wideScreen;

    /// <summary>
    /// Set to open pages in wide configuration.
    /// </summary>
    /// <param name="val"></param>
    public static void SetWideScreen(bool val)
    {
        wideScreen = val;
    }


    public static SynchronizationContext UIContext => uiContext ?? throw new NullReferenceException("UIContext is Null");

    /// <summary>
    /// Set the UI synchronization context.
    /// </summary>
    public static void SetUIContext ( SynchronizationContext uiContext_ )
    {
        if (uiContext == null)
            uiContext = uiContext_;

    }

}
