/*
 * Wraps a device record for UI binding. It raises change notifications when the latest BLE packet
 * or the expanded flag is set, and builds a display label from the record's description. Equality
 * and hashing both go by the record.
 */
using ISerialMP;
using G818Sys;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TransportApp
{
    public class DeviceModel : INotifyPropertyChanged
    {
        public DeviceModel(UniversalDeviceRecord r)
        {
           Record = r;
        }

        BLEPacket blePacket = new BLEPacket();
        /// <summary>
        /// Unlike IsExtended, this notifies on every assignment, even when the same packet is
        /// assigned again.
        /// </summary>
        public BLEPacket Update { get { return blePacket; } set { blePacket = value; OnPropertyChanged(nameof(Update)); } }  

        public string Description 
        { 
            get
            {
                string[] t = Record.Description.Split(" ");
                // Only the first two space-separated words are used, so "G818 7" gives
                // "TrailerPlex 7", and a one-word description leaves a trailing space.
                return (t[0].Contains("G818") ? "TrailerPlex" : "Unknown") + " " + (t.Length > 1 ? t[1] : "");
            }      
        }
        
        public UniversalDeviceRecord Record { get; set; }

        public bool IsBLE { get; set; }

        bool isExtended;
        /// <summary>
        /// Notifies only when the value actually changes.
        /// </summary>
        public bool IsExtended { get { return isExtended; } set { if (isExtended != value) { isExtended = value; OnPropertyChanged(); } } }

        void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public event PropertyChangedEventHandler? PropertyChanged;

        //override Equals and GetHashCode to compare DeviceModel objects based on the Record property
        public override bool Equals(object obj)
        {
            // Matches GetHashCode, so two models wrapping equal records act as one key in hashed
            // collections.
            return obj is DeviceModel other && other.Record.Equals(Record);
        }
        
        public override int GetHashCode()
        {
            return Record.GetHashCode();
        }
    } //end DeviceModel
} //end TransportApp
