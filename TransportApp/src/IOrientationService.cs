namespace TransportApp;

/// <summary>
/// Locks the screen orientation where a platform supports it; App works without one registered.
/// </summary>
public interface IOrientationService
{
    void LockLandscape();
    void LockPortrait();
}
