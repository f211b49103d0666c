/*
 * Gathers three discovery services (BLE, HID and serial) behind one object. The base service
 * classes are do-nothing defaults that report IsImplemented as false, and NativeService replaces
 * all three with the Windows implementations. Each service turns platform scanner callbacks into a
 * DeviceRecord subclass of UniversalDeviceRecord and raises it through NewDeviceDiscovered, with
 * the record's DevicePresence telling whether the device appeared or left. Callers read the
 * IsXImplemented flags to learn whether a real service is behind a property before starting its
 * scanner.
 */
namespace ISerialMP.Interop
{
    public class INative
    {
        /// <summary>
        /// BLE can only be replaced by a derived class, while HID and Serial can also be swapped by
        /// any caller.
        /// </summary>
        public NativeBLE BLE { get; protected set; } = new NativeBLE();
        public NativeHID HID { get; set; } = new NativeHID();
        public NativeSerial Serial { get; set; } = new NativeSerial();

        /// <summary>
        /// These read through the current service objects, so they change as soon as a property is
        /// replaced.
        /// </summary>
        public bool IsBLEImplemented => BLE.IsImplemented;
        public bool IsHIDImplemented => HID.IsImplemented;
        public bool IsSerialImplemented => Serial.IsImplemented;

    }
    public class NativeBLE : Implemented
    {
        public virtual List<string> ScanFilters { get; set; } = new List<string>();
        public virtual bool ScannerRunning { get; }
        /// <summary>
        /// The base reports -1 and drops any assigned value, so a timeout read back here does not
        /// echo what was set.
        /// </summary>
        public virtual int AdvertisementTimeout
        {
            get
            {
                return -1;
            }
            set
            {
                //DO NOTHING, not implemented
            }
        }

        /// <summary>
        /// Returns true although nothing starts, so a true result alone does not show that scanning
        /// began; IsImplemented separates the two cases.
        /// </summary>
        public virtual bool StartScanner()
        {
            return true; //Done nothing
        }

        public virtual void StopScanner()
        {
            //Nothing to stop, not implemented
        }

        public virtual bool IsImplemented => false;

        public event EventHandler<UniversalDeviceRecord>? NewDeviceDiscovered;
        /// <summary>
        /// Derived services call this from their scanner callbacks; with no subscribers the record
        /// is simply dropped.
        /// </summary>
        protected void onNewDeviceDiscovered(DeviceRecord r)
        {
            NewDeviceDiscovered?.Invoke(this, r);
        }

        public event EventHandler? BLEScanEnded;
        protected void onBLEScannerEnded()
        {
            BLEScanEnded?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Description is captured once from the wrapped record's ToString at construction, and a
        /// null manufacturer list becomes an empty one.
        /// </summary>
        public class DeviceRecord : UniversalDeviceRecord
        {
            public List<byte> ManufacturerData { get; protected set; } = new List<byte>();
            /// <summary>
            /// Without a presence argument DeviceEvent keeps its default, New, because that member
            /// is 0.
            /// </summary>
            public DeviceRecord(GenericDeviceRecord nativeRecord, List<byte> manufacturerData) : base(nativeRecord)
            {
                Description = NativeRecord.ToString() ?? "Impossible description";
                ManufacturerData = manufacturerData ?? new List<byte>();
            }

            public DeviceRecord(GenericDeviceRecord nativeRecord, List<byte> manufacturerData, DevicePresence presence) : base(nativeRecord)
            {
                Description = NativeRecord.ToString() ?? "Impossible description";
                ManufacturerData = manufacturerData ?? new List<byte>();
                DeviceEvent = presence;
            }

            /// <summary>
            /// Copies the other record's data, native record, selection and presence, but keeps
            /// this record's Description; assigning IsSelected also raises PropertyChanged.
            /// </summary>
            public void Update(DeviceRecord r)
            {
                ManufacturerData = r.ManufacturerData;
                NativeRecord = r.NativeRecord;
                IsSelected = r.IsSelected;
                DeviceEvent = r.DeviceEvent;
            }
        }
    }
    public class NativeHID : Implemented
    {
        public virtual List<VidPidPair> ScanFilters { get; set; } = new List<VidPidPair>();
        public virtual bool Scanning => false;

        public virtual bool IsImplemented => false;

        public virtual bool StartScanner()
        {
            return true;
        }

        public virtual void StopScanner()
        {
        }

        public event EventHandler<UniversalDeviceRecord>? NewDeviceDiscovered;
        protected void onNewDeviceDiscovered(DeviceRecord r)
        {
            NewDeviceDiscovered?.Invoke(this, r);
        }

        public class DeviceRecord : UniversalDeviceRecord
        {
            public DeviceRecord(GenericDeviceRecord nativeRecord, DevicePresence presence) : base(nativeRecord)
            {
                Description = NativeRecord.ToString() ?? "Impossible description";
                DeviceEvent = presence;
            }
        }
    }
    public class NativeSerial : Implemented
    {
        public virtual bool IsImplemented => false;
        public virtual bool Enabled { get; set; } = false;
        public virtual bool Scanning => false;

        public virtual bool StartScanner()
        {
            return true;
        }

        public virtual void StopScanner()
        {
        }

        public event EventHandler<UniversalDeviceRecord>? NewDeviceDiscovered;
        protected void onNewDeviceDiscovered(DeviceRecord r)
        {
            NewDeviceDiscovered?.Invoke(this, r);
        }

        public class DeviceRecord : UniversalDeviceRecord
        {
            /// <summary>
            /// The default rate is 115200 for every record; nothing here reads it from the wrapped
            /// native record.
            /// </summary>
            public virtual BaudRate BaudRate { get; set; } = BaudRate.b115200;

            public DeviceRecord(GenericDeviceRecord nativeRecord, DevicePresence presence) : base(nativeRecord)
            {
                Description = NativeRecord.ToString() ?? "Impossible description";
                DeviceEvent = presence;
            }
        }
    }

    /// <summary>
    /// The property initializers first build the do-nothing base services; this constructor then
    /// replaces all three with the Windows ones.
    /// </summary>
    public class NativeService : INative
    {
        public NativeService() : base()
        {
            BLE = new ISerialMP.Platforms.Windows.Interop.BLEService();
            HID = new ISerialMP.Platforms.Windows.Interop.HIDService();
            Serial = new ISerialMP.Platforms.Windows.Interop.SerialPortService();
        }
    }

    public interface Implemented
    {
        public bool IsImplemented { get; }
    }


}
