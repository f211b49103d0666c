/*
 * Finds HID devices by vendor and product ID, tracks them while they stay attached, and opens one
 * as a port that exchanges data in fixed-size reports. Scanner polls each VID/PID pair in Filter
 * on a background task, keeps Devices in step with what it finds and posts attach and detach
 * events through UIContext. A DeviceRecord builds an HIDPort through MakePort, and Open picks the
 * device by its stored path, or takes the first match when the path is empty, before passing the
 * opened stream to readStream. Write splits data into reports of at most 62 payload bytes behind a
 * three-byte header, and processData strips that header from received reports.
 */
using System.Collections.Concurrent;

namespace ISerialMP
{
	using System;
	using System.Diagnostics;
	using System.IO.Ports;
	using System.Threading;
	using HidSharp;
	using System.Collections.Concurrent;
	public class HIDPort : ISerial
	{
        /// <summary>
        /// Builds one DeviceRecord per local HID device matching vid and pid. A device whose
        /// friendly name or serial number cannot be read throws, and it is left out so the rest of
        /// the list still comes back.
        /// </summary>
        public static List<DeviceRecord> GetHidDevices(int vid, int pid)
		{
            var devicesList = HidSharp.DeviceList.Local.GetHidDevices(vid, pid);
            List<DeviceRecord> devices = new(); foreach (var u in devicesList)
            {
                try
				{
                    devices.Add(new DeviceRecord(u.VendorID, u.ProductID, u.GetFriendlyName(), u.GetSerialNumber(), u.DevicePath));
				}
				catch
				{                   
                }
                
            }
            return devices;
        }

        /// <summary>
        /// Equality and hash code rest on Serial alone, so Scanner's IndexOf treats records with
        /// the same serial as one device whatever their path.
        /// </summary>
        public class DeviceRecord : GenericDeviceRecord
        {
            public override string ToString()
            {
                return FriendlyName + " [" + Serial + "]";
            }
            public int VendorID { get; protected set; } = -1;
            public int ProductID { get; protected set; } = -1;
            public string FriendlyName { get; protected set; } = "N/A";
            public string Serial { get; protected set; } = "N/A";
            public string DevicePath { get; protected set; } = "N/A";

            public DeviceRecord(int vid, int pid, string fname, string serial, string devicePath) : base(IType.HID)
            {
                VendorID = vid;
                ProductID = pid;
                FriendlyName = fname;
                Serial = serial;
                DevicePath = devicePath;
                // TimeStamp is the age reference Scanner checks when it decides that a device has
                // gone.
                TimeStamp = DateTime.UtcNow;                
            }
            public override bool Equals(object? obj)
            {
                if (obj is DeviceRecord other) 
                {
                    return Serial.Equals(other.Serial);                        
                }
                else
				{
                    // For any other type, a public string property named Serial is read by
                    // reflection and compared. A null object, or one without such a property,
                    // gives false.
                    string? otherSerial = obj?.GetType().GetProperty("Serial")?.GetValue(obj) as string;
					if (otherSerial is string str)
					{
                        return Serial.Equals(str);
					}
					else
					{
                        return false;
					}
				}
            }
			public override int GetHashCode()
			{
                return Serial.GetHashCode();
			}
			public override ISerial MakePort()
			{
                return new HIDPort(this) { Timeout = 250 };
			}
		}

        public class Scanner
        {
            public delegate void AttachmentEvent(object sender, DeviceRecord hidRecord, bool attached);
            public event AttachmentEvent? HidAttachmentEvent;

            /// <summary>
            /// Handlers run later in UIContext through Post, not on the scan task that found the
            /// change.
            /// </summary>
            protected void OnHidAttachmentEvent(DeviceRecord record, bool attached)
            {
                UIContext.Post(delegate
                {
                    HidAttachmentEvent?.Invoke(this, record, attached);
                }, null);
            }
            public bool Scanning { get; protected set; }
            public List<DeviceRecord> Devices { get; protected set; } = new List<DeviceRecord>();
            public List<VidPidPair> Filter { get; protected set; } = new List<VidPidPair> ();
            

            public Scanner()
            {
                return;
            }

            public void Scan()
            {
                scan(0);
                return;
            }
            public void Scan(int duration)
            {
                scan(duration);
                return;
            }
            /// <summary>
            /// No detach events are raised for the cleared records, and the running loop exits at
            /// its next condition check.
            /// </summary>
            public void Stop()
            {
                lock (Devices) Devices.Clear();
                Scanning = false;
                return;
            }
            private object? scanRun;
            /// <summary>
            /// With duration 0 the stopwatch never starts and 0 &lt;= 0 keeps holding, so the loop
            /// runs until Stop. With 3000 it ends at the first check after about 3 s. A call made
            /// while Scanning is true does nothing.
            /// </summary>
            protected void scan(int duration)
            {
                List<DeviceRecord> toDelete = new List<DeviceRecord>();
                if (!Scanning)
                {
                    Scanning = true;
                    // A loop still running from before a Stop ends when it sees a newer run
                    object run = scanRun = new object();
                    Task.Run(delegate
                    {
                        Stopwatch sw = new Stopwatch();
                        if (duration > 0)
                        {
                            sw.Start();
                        }
                        while (Scanning && run == scanRun && sw.ElapsedMilliseconds <= duration)
                        {
							// New devices are added and announced as attached, and known ones get
							// Update. With an empty Filter nothing is found, so every record ages
							// out.
							lock (Devices)
							foreach (VidPidPair pair in Filter)
							{
								foreach (DeviceRecord device in HIDPort.GetHidDevices(pair.VID, pair.PID))
								{
									int index = Devices.IndexOf(device);
                                    if (index < 0) { 
                                        Devices.Add(device);
										OnHidAttachmentEvent(device, true); 
									}
                                    else 
                                    {
                                        Devices[index].Update();
                                    }
								}
							}
                            toDelete.Clear();
							lock (Devices)
							foreach (DeviceRecord device in Devices)
                            {
                                // TimeSpan(0,0,0,1,5) is 1.005 s. With passes about 750 ms apart,
                                // a record stamped in one pass is old enough to drop only from the
                                // second pass after it.
                                if (DateTime.UtcNow - device.TimeStamp > new TimeSpan(0,0,0,1,5))
                                {
                                    toDelete.Add(device);
                                    UIContext.Post(delegate { OnHidAttachmentEvent(device, false); }, null);
                                }
                            }
                            // Removal waits until the enumeration above has finished, because
                            // changing a List while it is being enumerated throws.
                            if (toDelete.Count > 0)
                            {
                                lock (Devices)
                                foreach (DeviceRecord device in toDelete)
                                {
                                    Devices.Remove(device);                                    
                                }                                
                            }
							
							Thread.Sleep(750);
						}
                        // Only the run that is still current clears Scanning. A stale loop ending
                        // after Stop and a new Scan therefore leaves the newer run going.
                        if (run == scanRun) Scanning = false;
                    });
                }
            }
        }

        public DeviceRecord? DevInfo { get; protected set; }

        protected HidDevice? device { get; set; }
        public override IType Type { get; protected set; } = IType.HID;
        protected ConcurrentQueue<byte[]> txQueue = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Set while one Write call is draining data, and read or changed only under the lock on
        /// txQueue.
        /// </summary>
        private bool txBusy;
        /// <summary>
        /// Payload bytes per report. With the three header bytes, a full report is 65 bytes.
        /// </summary>
        private readonly int reportSize = 62;

        public HIDPort(DeviceRecord devInfo) : base()
        {
            DevInfo = devInfo;
            
        }        

        public HIDPort(int vid, int pid) : base()
        {
            DevInfo = new DeviceRecord(vid, pid, string.Empty, string.Empty, string.Empty);
        }

        public override async Task<OperationResult> Open()
        {
            // A null DevInfo makes this comparison false, so the check passes.
            if (DevInfo?.VendorID == -1) return new OperationResult(false, "Invalid Vendor ID");
            if (!IsOpen)
            {
                var devicesList = DeviceList.Local.GetHidDevices(DevInfo?.VendorID, DevInfo?.ProductID);
                HidDevice? match = null;

                try
                {
                    await Task.Run(() =>
                    {
                        // A non-empty path must match exactly, and if none does, device becomes
                        // null and Open reports "no Stream". An empty path, as the vid/pid
                        // constructor gives, takes the first enumerated device.
                        if (DevInfo?.DevicePath.Equals(string.Empty) != true)
                        {
                            foreach (var dev in devicesList)
                            {
                                if (dev.DevicePath.Equals(DevInfo?.DevicePath))
                                {
                                    match = dev;
                                    break;
                                }
                            }
                            device = match;
                        }
                        else
                        {
                            if (devicesList.Count() > 0)
                            {
                                device = devicesList.ElementAt(0);
                            }
                        }
                        BaseStream = device?.Open();
                    });
                }
                catch (Exception ex) { return new OperationResult(false, ex.Message); }
                
                if (BaseStream != null)
                {
                    IsOpen = true;
                    
                    // Reads and writes wait for the device however long it takes, instead of
                    // ending on a timeout.
                    BaseStream.ReadTimeout = -1;  // Set no timeout
                    BaseStream.WriteTimeout = -1; // Set no timeout

                    OnConnectionChanged(new OperationResult(true, "HID Device Open"));

                    // The read loop starts only after IsOpen is set and the connection event is
                    // raised.
                    readStream(BaseStream);
                    return new OperationResult(true, "HID Device Open");
                }
                else
                {
                    return new OperationResult(false, "Error Opening Device, no Stream");
                }                
            }
            else
            {
                return new OperationResult(false, "HID Device already open");
            }
        }

        /// <summary>
        /// Example with 130 bytes: reports carry 62, 62 and 6 payload bytes and go out as 65, 65
        /// and 9 bytes. Empty data still sends a header-only report [1,0,0]. When the buffer
        /// empties, the same task takes any queued data in FIFO order. txBusy is cleared under the
        /// same lock as the failed dequeue, so a concurrent Write either queues its data before
        /// that check, where it is picked up, or sees txBusy false and sends the data itself.
        /// </summary>
        public override async Task Write(byte[] data)
        {
			bool send;
			lock (txQueue)
			{
				// A write already sending takes the data from the queue when it has sent its own
				send = !txBusy;
				if (send) txBusy = true; else txQueue.Enqueue(data);
			}
			if (send)
			{
				try
				{
				await Task.Run(async () =>
				{
                    ByteBuffer bbuf = new ByteBuffer(data);
                    do
					{
                        List<byte> lbuf = bbuf.GetRange(0, bbuf.Count < reportSize ? bbuf.Count : reportSize);
                        bbuf.RemoveRange(0, lbuf.Count);
                        // Byte 2 carries the payload length, the same place processData reads it
                        // from on received reports.
                        lbuf.InsertRange(0, [1, 0, (byte)lbuf.Count]);
                        await BaseStream.WriteAsync(lbuf.ToArray(), 0, lbuf.Count);
                        if (bbuf.Count == 0)
                        {
                            byte[] next = Array.Empty<byte>();
                            lock (txQueue)
                            {
                                if (txQueue.TryDequeue(out next))
                                {
                                    bbuf = new ByteBuffer(next);
                                }
                                else txBusy = false;
                            }
                        }
					} while (bbuf.Count > 0);
				});
				}
				catch
				{
					// Clearing the flag lets the next Write send, and data still in txQueue waits
					// until then. The rethrow passes the failure on to the caller.
					lock (txQueue) txBusy = false;
					throw;
				}
			}
        }
		protected override string getPortDescription()
		{
            return DevInfo?.ToString() ?? "Null HID Name";
		}

		/// <summary>
		/// Byte 2 gives the payload length, and the payload starts at offset 3. For example, src
		/// [1,0,5,a,b,c,d,e,...] adds five bytes, and count plays no part.
		/// </summary>
		protected override void processData(byte[] src, int count)
		{
            int len = src[2];            
            buffer.Add(src, 3, len);
		}
	}
}
