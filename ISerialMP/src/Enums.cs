/*
 * Defines the shared option sets of the library: supported baud rates, the presence state reported
 * for discovered devices, the kinds of port, parity, stop bits and receive modes, plus a minimal
 * server interface that can only be stopped.
 */
namespace ISerialMP
{
    /// <summary>
    /// Each member's value equals its rate in bits per second, so casting it to int gives the
    /// number a port needs.
    /// </summary>
    public enum BaudRate
    {
        b9600 = 9600,
        b19200 = 19200,
        b38400 = 38400,
        b57600 = 57600,
        b115200 = 115200,
        b230400 = 230400,
        b460800 = 460800,
        b921600 = 921600,
    }

    public enum DevicePresence
    {
        New = 0,
        Updated = 1,
        Gone = 2,
    }

    public interface IServer
    {
        void Stop();
    }

    public enum IType
    {
        ISerial = 0,
        UART = 1,
        PipeClient = 2,
        PipeServer = 3,
        SocketClient = 4,
        SocketServer = 5,
        SSLSocketClient = 6,
        SSLSocketServer = 7,
        Bluetooth = 8,
        UDP = 9,
        BluetoothLE = 10,
        HID = 11,
    }

    public enum Parity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4,
        NotSet = -1,
    }

    public enum RxMode
    {
        Synchronous = 0,
        Event_NewLine = 1,
        Event_Timeout = 2,
    }

    public enum StopBits
    {
        One = 1,
        /// <summary>
        /// OnePointFive is numbered 3 because 1 and 2 already mean One and Two; the value is a
        /// label, not the stop-bit count.
        /// </summary>
        OnePointFive = 3,
        Two = 2,
        NotSet = -1,
    }
}
