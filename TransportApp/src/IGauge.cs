using ISerialMP;

namespace TransportApp;

/// <summary>
/// A connected gauge's view: its port, the save key sent with every save, and its closing.
/// </summary>
public interface IGauge
{
    ISerial Port { get; }
    ushort SaveKey { get; set; }
    event EventHandler ConnectionClosed;
    void Close();
    void ChangeOrientation(bool landscape);
}
