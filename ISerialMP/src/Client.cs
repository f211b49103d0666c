/*
 * Opens a Bluetooth LE device as a serial port. Client is built from a scanned DeviceRecord and
 * takes its name and address from it. Open looks the device up by address, wraps it in a
 * BLEStream, opens that stream and hands it to readStream. A volatile flag refuses overlapping
 * Open calls, and every return path out of Open clears it again. Log text from the stream and from
 * Open itself goes through BleStream_LogEvent, which writes it to the console and passes it to
 * onLogEvent.
 */
using System.Diagnostics;
using Windows.Devices.Bluetooth;

namespace ISerialMP
{
    public partial class BLE
    {
        public class Client : ISerial
        {
            /// <summary>
            /// Open compares the HResult of exceptions from the address lookup against this value;
            /// a match is reported as "BLE not supported" instead of the exception message.
            /// </summary>
            private readonly int E_DEVICE_NOT_AVAILABLE = unchecked((int)0x800706d9);

            /// <summary>
            /// A null record is accepted: Name and Address then both become null, which replaces
            /// the empty-string default of Name.
            /// </summary>
            public Client(DeviceRecord ad) : base()
            {         
                advertisement = ad;
                Name    = advertisement?.Name;
                Address = ad?.Address;
            }

            public override IType Type { get; protected set; } = IType.BluetoothLE;

            public ulong? Address { get; set; }

            protected DeviceRecord advertisement;

            public string Name { get; protected set; } = string.Empty;
            protected int mtu = 20;
            protected readonly int safeMtu = 20;
            protected readonly int mtuOverhead = 3;
            private volatile bool connecting = false;

            protected override string getPortDescription()
            {
                // Shows the name, then the address as at least six upper-case hex digits. For
                // example, Name "Tag" with address 0x1A2B gives "[Tag][001A2B]"; a null Address
                // prints as 000000.
                return "[" + Name + "]" + "[" + Address.GetValueOrDefault().ToString("X6") + "]";
            }

            public async override Task<OperationResult> Open()
            {
                OperationResult opened;

                // The flag is set before the first await and cleared on every exit below, so a
                // second Open during an attempt returns this failure without touching the device.
                if (connecting)
                {
                    return new OperationResult(false, "Connection attempt already in progress");
                }

                BleStream_LogEvent(this, "Opening Port");
                connecting = true;

                BluetoothLEDevice? device = null;

                try
                {
                    // Without a usable address no lookup happens and device stays null, which ends
                    // in the "BLE Device was null" result.
                    if (Address != null && Address > 0)
                    {
                        device = await BluetoothLEDevice.FromBluetoothAddressAsync(Address.GetValueOrDefault());
                    }
                }
                catch (Exception e)
                {

                    if (e.HResult == E_DEVICE_NOT_AVAILABLE)
                    {
                        connecting = false;
                        opened = new OperationResult(false, "BLE not supported");
                    }
                    else
                    {
                        connecting = false;
                        opened = new OperationResult(false, e.Message);
                    }

                    return opened;

                }

                if (device != null)
                {
                    try
                    {
                        BLEStream bleStream = new BLEStream(device);
                        bleStream.LogEvent += BleStream_LogEvent;

                        var sw = Stopwatch.StartNew();
                        // Only after a successful open is the stream passed to readStream and the
                        // connection-changed event raised with success; a false result raises it
                        // with failure instead.
                        if (await bleStream.Open())
                        {
                            onLogEvent("Open took " + sw.ElapsedMilliseconds.ToString() + "ms");
                            readStream(bleStream);
                            connecting = false;
                            OnConnectionChanged(new OperationResult(true, "BLE Virtual Serial Port Connected"));
                            opened = new OperationResult(true, "Connected to " + bleStream.ToString());
                        }
                        else
                        {
                            connecting = false;
                            OnConnectionChanged(new OperationResult(false, "Error, probably unreachable"));
                            opened = new OperationResult(false, "Can't open BLE Device");
                        }
                   }
                    catch (Exception e)
                    {
                        connecting = false;
                        opened = new OperationResult(false, e.Message);
                     }
                
                }
                else
                {
                    connecting = false;
                    opened = new OperationResult(false, "BLE Device was null");

                }
                return opened;          
           }

            private void BleStream_LogEvent(object sender, string text)
            {
                Console.WriteLine(text);
                onLogEvent(text);
            }
       }
    }
}
