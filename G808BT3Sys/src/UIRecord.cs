/*
 * Wraps one discovered BLE or HID device record for a bindable device list. It parses the record's
 * advertised data into a BLEPacket and builds a display name ending in the packet's serial number.
 * The Update calls replace the record, feed new packet data into the existing BLEPacket and raise
 * change notifications so the view refreshes. Equality and hashing follow the device record, so a
 * list can match a rescanned device to its existing entry.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ISerialMP;
using G808Cal;
using BLEDeviceRecord = ISerialMP.Interop.NativeBLE.DeviceRecord;
using HIDDeviceRecord = ISerialMP.Interop.NativeHID.DeviceRecord;

namespace G808BT3Sys
{
    public class UIRecord : INotifyPropertyChanged
    {

        public UniversalDeviceRecord DeviceRecord { get; protected set; }


        private bool selected;

        public BLEPacket BLEPacket { get; protected set; }
        public IType PortType
        { 
            get { return DeviceRecord.PortType; }
        }

        public bool IsSelected
        {
            get
            {
                return selected;
            }
            set
            {
                // Raises IsSelected on every set, even when the value is unchanged.
                selected = value;
                OnPropertyChanged("IsSelected");
            }
            
        }

        public UIRecord(UniversalDeviceRecord record)
        {
            DeviceRecord = record;
            // The flag passed to the BLE parser comes from the description text, not from the
            // record type.
            bool isG812 = DeviceRecord.Description.Contains("G812");

            // BLE records parse their manufacturer data and HID records their description. Any
            // other type gets an empty packet, so BLEPacket is always set.
            if (DeviceRecord is BLEDeviceRecord ble)
                BLEPacket = new BLEPacket(ble.ManufacturerData.ToArray(), isG812); // Parse BLE data
            else if (DeviceRecord is HIDDeviceRecord hid)
                BLEPacket = new BLEPacket(hid.Description);
            else
                BLEPacket = new BLEPacket(new byte[0], false); // Fallback for unhandled types
        }

        public string Description
        {
            get { return getDescription(); }
        }

        

        protected string getDescription()
        {
            string[] sampleName = DeviceRecord.Description.Split(' ');

            string name = "Unknown";
            // Only the first space-separated word is tested, by substring, and the first hit wins.
            // A prefix that contains a shorter one must therefore be checked before it.
            if (sampleName[0].Contains("B806"))
            {
                name = "VisionBoot";
            }else if (sampleName[0].Contains("G808B"))
            {
                name = "FlairBoot";
            }
            else if (sampleName[0].Contains("G812"))
            {
                name = "Octane";
            }
            else if (sampleName[0].Contains("G808"))
            {
                name = "Flair";
            }else if (sampleName[0].Contains("G806"))
            { 
                name = "Vision";
            }

            return name + " SN: " + BLEPacket.Serial;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Update(BLEDeviceRecord r)
        {
            
            DeviceRecord = r;
            // The existing BLEPacket receives a freshly parsed packet through Update instead of
            // being replaced; notifications are then raised by explicit name.
            BLEPacket.Update(new BLEPacket(r.ManufacturerData.ToArray(), r.Description.Contains("G812")));
            OnPropertyChanged("BLEPacket");
            OnPropertyChanged("Description"); 
           
        }

        public void Update(UIRecord r)
        {
            DeviceRecord = r.DeviceRecord;
            BLEPacket.Update(r.BLEPacket);

            OnPropertyChanged("BLEPacket");
            OnPropertyChanged("Description");

        }

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            
            
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Two records for the same device are equal whatever their packets hold; GetHashCode uses
        /// the same key to stay consistent with Equals.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is UIRecord record &&
                   DeviceRecord.Equals(record.DeviceRecord);
        }

        public override int GetHashCode()
        {
            return DeviceRecord.GetHashCode();
        }
    }
}
