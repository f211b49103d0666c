/*
 * Platform-independent wrapper around a GenericDeviceRecord, suited to data binding. Port type,
 * port creation and the special object are delegated to the wrapped record, while selection,
 * presence and description are stored here. Equality and hashing also go to the wrapped record, so
 * two wrappers of equal native records count as the same device in collections.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ISerialMP
{
    public class UniversalDeviceRecord : INotifyPropertyChanged
    {
        bool selected = false;

        public GenericDeviceRecord NativeRecord { get; protected set; }
        public IType PortType => NativeRecord.IType;
        /// <summary>
        /// Being a property, every read asks the native record to build a port.
        /// </summary>
        public ISerial MakePort => NativeRecord.MakePort();
        public object? SpecialObject
        {
            get { return NativeRecord.SpecialObject; }
            set { NativeRecord.SpecialObject = value; }
        }
        public DevicePresence DeviceEvent { get; protected set; }
        public bool IsSelected
        {
            get { return selected; }
            // IsSelected is the only property here that notifies; CallerMemberName fills in its
            // name.
            set { selected = value; OnPropertyChanged(); }
        }
        public string Description { get; protected set; } = "";
        public UniversalDeviceRecord(GenericDeviceRecord record)
        {
            NativeRecord = record;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public override string ToString()
        {
            return NativeRecord.ToString() ?? "No Record";
        }

        public override bool Equals(object? obj)
        {
            // A non-wrapper object, including a bare native record, never compares equal.
            if (obj != null && obj is UniversalDeviceRecord udr)
            {
                return NativeRecord.Equals(udr.NativeRecord);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return NativeRecord.GetHashCode();
        }
    }
}
