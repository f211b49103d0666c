/*
 * Holds one scanned Bluetooth LE advertiser, identified by its 64-bit address. It keeps the latest
 * advertisement and the first manufacturer-data payload, with ordinary adverts and scan responses
 * stored apart, plus a refresh time used for expiry. Scanner creates one record per received
 * advert, keeps one per address and calls Update on the kept one, which raises PropertyChanged.
 * Equality and hashing use only Address, so list lookups match by device. MakePort turns a record
 * into a Client.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace ISerialMP
{
    public partial class BLE
    {
        public class DeviceRecord : GenericDeviceRecord , INotifyPropertyChanged
        {
            public ulong Address { get; protected set; }

            public static string DescriptionDivider { get; set; }  = " ";

            public BluetoothLEAdvertisement Contents { get; set; }

            public BluetoothLEAdvertisementType Type { get; set; }

            /// <summary>
            /// Reads the current advertisement each time, so it follows whatever Update last
            /// stored.
            /// </summary>
            public string Name { get { return Contents.LocalName; } }

            public string Cursor { get; set; } = "";

            public byte[] ManufacturerData { get; protected set; } = new byte[0];

            public byte[] ScanResponse { get; protected set; } = new byte[0];

            public DeviceRecord(BluetoothLEAdvertisementReceivedEventArgs args):base(IType.BluetoothLE)
            {
                Address = args.BluetoothAddress;
                Contents = args.Advertisement;
                Type = args.AdvertisementType;
                Update(args);
              }

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// True only when strictly more than msTimeout ms have passed since TimeStamp; with
            /// 5000, a record refreshed 5001 ms ago is expired.
            /// </summary>
            public bool Expired(int msTimeout)
            {
                TimeSpan elapsed = DateTime.UtcNow - this.TimeStamp;
                TimeSpan threshold = TimeSpan.FromMilliseconds(msTimeout);
                return elapsed > threshold;
            }

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            public override string ToString()
            {
                string name = Contents.LocalName;
                // An empty local name prints as Unknown, e.g. "Unknown [00ABCD]" with the default
                // divider and an empty Cursor.
                if (name.Equals(string.Empty))
                {
                    name = "Unknown";
                }
        
                return name + DescriptionDivider + "[" + Address.ToString("X6") + "]" + Cursor;
            }

            public void Update(BluetoothLEAdvertisementReceivedEventArgs adv)
            {
                Contents = adv.Advertisement;
                // The payload goes to ScanResponse or ManufacturerData depending on the packet
                // kind, so a scan response does not overwrite the advert data. TimeStamp is
                // refreshed either way, and that refresh is what keeps Expired false.
                if (adv.IsScanResponse)
                {
                    ScanResponse = getDataFromAdvertisement();
                }
                else
                {
                    ManufacturerData = getDataFromAdvertisement();
                }
                TimeStamp = DateTime.UtcNow;
                OnPropertyChanged("Contents");
            }

            protected byte[] getDataFromAdvertisement()
            {
                IList<BluetoothLEManufacturerData> manufacturerData = Contents.ManufacturerData;
                // Only the first manufacturer-data entry is copied; with none, an empty array is
                // returned.
                if (manufacturerData.Count > 0)
                {
                    var data = manufacturerData[0];

                    var res = new byte[(int)data.Data.Length];
                    using (var reader = DataReader.FromBuffer(data.Data))
                    {
                        reader.ReadBytes(res);
                    }
                    return res;
                }

                return new byte[0];
            }

            public override bool Equals(object? obj)
            {
                if (obj is DeviceRecord other)
                {
                    return Address.Equals(other.Address);
                }

                // Other objects match if they expose a public Address property holding a ulong.
                // For example, a Client whose nullable Address has a value matches, since a boxed
                // nullable with a value boxes as a plain ulong.
                var address = obj?.GetType().GetProperty("Address")?.GetValue(obj);
                if (address is ulong otherAddress)
                {
                    return Address.Equals(otherAddress);
                }
                return false;
            }

            public override int GetHashCode()
            {
                return Address.GetHashCode();
            }

            public override ISerial MakePort()
            {
                // Each call makes a new Client for this record with Timeout set to 500.
                Client client = new Client(this) { Timeout = 500 };
                return client;
            }
        }
    }
}
