using ISerialMP;

namespace TransportApp;

/// <summary>
/// A device-family scanner view: lists the devices found and reports the one picked for a
/// connection or a firmware update.
/// </summary>
public interface IScanner
{
    event EventHandler<UniversalDeviceRecord> DeviceSelectedToConnect;
    event EventHandler<UniversalDeviceRecord> DeviceSelectedToUpdate;
    void Scan();
    Task Stop();
}
