/*
 * Identifies a USB device by vendor and product ID with an optional description, and lists known
 * pairs for use as scan filters.
 */
namespace ISerialMP
{
    public class VidPidPair
    {
        public int VID { get; protected set; }
        public int PID { get; protected set; }
        public string Description { get; protected set; }


        public VidPidPair(int vID, int pID)
        {
            VID = vID;
            PID = pID;
            this.Description = string.Empty;
        }

        public VidPidPair(int vID, int pID, string description)
        {
            VID = vID;
            PID = pID;
            Description = description;
        }

        /// <summary>
        /// This pair has VID 0x0483, PID 0x5750 and an empty description.
        /// </summary>
        public static readonly VidPidPair STM_HID_CubeMX = new VidPidPair(0x0483, 0x5750);

        /// <summary>
        /// Static fields initialize in textual order, so this must stay below STM_HID_CubeMX or the
        /// array would hold null.
        /// </summary>
        public static readonly VidPidPair[] KnownDevices = { STM_HID_CubeMX };


    }
}
