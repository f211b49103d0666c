/*
 * Holds two small data carriers. WBLEDevRecord is a name with three Guids labelled Service, Write
 * and Read. BroadcastBundle is what Scanner raises to pair a DeviceRecord with its presence
 * change.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;


namespace ISerialMP
{
    public class WBLEDevRecord
    {
        public Guid Service { get; protected set; }
        public Guid Write { get; protected set; }

        public Guid Read { get; protected set; }

        public string Name { get; protected set; }
 
        public WBLEDevRecord(string name, Guid serviceId, Guid writeId, Guid readId)
        {
            Service = serviceId;
            Write = writeId;
            Read = readId;
            Name = name;
        }
    }

    public partial class BLE
    {       
        /// <summary>
        /// Scanner creates these with New, Updated or Gone; both properties are set only in the
        /// constructor.
        /// </summary>
        public class BroadcastBundle
        {
            public BroadcastBundle(DeviceRecord record, DevicePresence event_)
            {
                Record = record;
                Event  = event_;
            }

            public DeviceRecord Record { get; protected set; }

            public DevicePresence Event { get; protected set; }
        }
    }
}
