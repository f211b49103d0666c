/*
 * Holds serial line settings, defaulting to 115200 baud, 8 data bits, one stop bit, RTS on and DTR
 * off.
 */
namespace ISerialMP
{
    public class SerialPortConfig
    {
        public BaudRate BaudRate { get; set; } = BaudRate.b115200;
        //DataBits, StopBits, Parity, RTSEn, DTREn
        public StopBits StopBits { get; set; } = StopBits.One;
        public int DataBits { get; set; } = 8;
        /// <summary>
        /// With no initializer this defaults to None (0), not NotSet.
        /// </summary>
        public Parity Parity { get; set; }
        public bool RTSEn { get; set; } = true;
        public bool DTREn { get; set; } = false;

        public SerialPortConfig() { }
    }
}
