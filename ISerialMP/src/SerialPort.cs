/*
 * Lists serial ports through HidSharp, tracks them as they appear and disappear, and opens one
 * through System.IO.Ports. GetPortNames builds a DeviceRecord per serial device and leaves out
 * Bluetooth ones unless IncludeBluetoothPorts is set. Scanner polls that list every 750 ms and
 * posts attach and detach events through UIContext. Open applies any SerialPortConfig held in
 * SpecialObject, opens the port on a worker task and, on success, passes its BaseStream to
 * readStream.
 */
using System.Diagnostics;
using System.IO.Ports;

namespace ISerialMP
{
	public class SerialPort : ISerial
	{
		public class DeviceRecord : GenericDeviceRecord
		{
			public string Name { get; protected set; }
			public string Description { get; protected set; }
			public BaudRate BaudRate { get; set; } = BaudRate.b115200;
			public bool DTREn { get; set; } = true;
			public bool RTSEn { get; set; } = true;

			public DeviceRecord(string name, string description) : base(IType.UART)
			{
				Name = name;
				Description = description;
			}
			/// <summary>
			/// Compares the concatenation of Name and Description, so the same port name under a
			/// different friendly name counts as another device.
			/// </summary>
			public override bool Equals(object? obj)
			{
				if (obj is DeviceRecord other)
				{
					string received = other.Name + other.Description;
					string current = Name + Description;
					return received.Equals(current);
				}
				return false;
			}
			public override int GetHashCode()
			{
				return (Description + Name).GetHashCode();
			}
			public DeviceRecord(string name) : base(IType.UART)
			{
				Name = name;
				Description = "Maually selected UART";
			}
			public override string ToString()
			{
				return "[" + Name + "] " + Description;
			}
			public override ISerial MakePort()
			{
				return new SerialPort(this) { Timeout = 250 };
			}
		}

		public class Scanner
		{
			public delegate void AttachmentEvent(object sender, DeviceRecord portRecord, bool attached);
			public event AttachmentEvent? SerialPortAttached;

			protected void OnSerialPortAttached(DeviceRecord record, bool attached)
			{
				UIContext.Post(delegate
				{
					SerialPortAttached?.Invoke(this, record, attached);
				}, null);
			}
			public bool Scanning { get; protected set; }
			public List<DeviceRecord> Devices { get; protected set; } = new List<DeviceRecord>();
			/// <summary>
			/// When false, each pass only sleeps, and Devices and events stay unchanged.
			/// </summary>
			public bool IsEnabled { get; set; } = true;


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
			public void Stop()
			{
				lock (Devices) Devices.Clear();
				Scanning = false;
				return;
			}
			protected List<DeviceRecord> GetSerialPorts()
			{
				return GetPortNames;
			}

			private object? scanRun;
			protected void scan(int duration)
			{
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
						// Same run-token and duration rules as the HID scanner: duration 0 polls
						// until Stop.
						while (Scanning && run == scanRun && sw.ElapsedMilliseconds <= duration)
						{
							if (IsEnabled)
							lock (Devices)
							{
								foreach (var port in GetSerialPorts())
								{
									int index = Devices.IndexOf(port);
									if (index < 0)
									{
										Devices.Add(port);
										OnSerialPortAttached(port, true);
									}
									else
									{
										Devices[index].Update();
									}
								}
								foreach (DeviceRecord device in Devices)
								{
									if (DateTime.UtcNow - device.TimeStamp > new TimeSpan(0, 0, 0, 1, 5))
									{
										// Removal is posted rather than done here because Devices
										// is being enumerated. The posted delegate takes the lock
										// itself before removing.
										UIContext.Post(delegate { lock (Devices) Devices.Remove(device); OnSerialPortAttached(device, false); }, null);
									}
								}

							}
							Thread.Sleep(750);
						}
						if (run == scanRun) Scanning = false;
					});
				}
			}
		}

		public static bool IncludeBluetoothPorts { get; set; } = false;

		public static List<DeviceRecord> GetPortNames
		{
			get
			{
				// Get all available serial ports
				List<DeviceRecord> ports = new List<DeviceRecord>(0);
				foreach (HidSharp.SerialDevice sp in HidSharp.DeviceList.Local.GetSerialDevices())
				{
					// Keeps the friendly name up to the first '(' and trims it, so "USB Serial
					// Device (COM3)" becomes "USB Serial Device".
					string descr = sp.GetFriendlyName().Split('(')[0].Trim();
					DeviceRecord record = new(sp.GetFileSystemName(), descr);
					// Case-sensitive match on the trimmed description.
					if (!record.Description.Contains("Bluetooth") || IncludeBluetoothPorts)
					{
						ports.Add(record);
					}
				}
				return ports;
			}
		}

		public string Name { get {  return DevInfo.Name; } }
		public string Description { get {  return DevInfo.Description; } }
		public BaudRate BaudRate { get { return DevInfo.BaudRate; } }
		public DeviceRecord DevInfo { get; protected set; }
		protected override string getPortDescription()
		{
			return DevInfo.ToString(); 
		}

		public override IType Type { get; protected set; } = IType.UART;

		/// <summary>
		/// The record built here gets the fixed manual description and the given baud rate.
		/// </summary>
		public SerialPort(string name, BaudRate baudRate) : base()
		{
			DevInfo = new DeviceRecord(name);
			DevInfo.BaudRate = baudRate;
		}
		public SerialPort(DeviceRecord devInfo) : base()
		{
			DevInfo= devInfo;
		}

		public override async Task<OperationResult> Open()
		{
			try
			{
				string exMessage = "Generic Error";
				// Settings from a SerialPortConfig are written into DevInfo, so they stay with the
				// record after this call. Parity, data bits and stop bits are set only on the new
				// port object, by casting the config values to the System.IO.Ports enums.
				if (DevInfo.SpecialObject is SerialPortConfig config)
				{
					DevInfo.BaudRate = config.BaudRate;
					DevInfo.DTREn = config.DTREn;
					DevInfo.RTSEn = config.RTSEn;                    
				}
				System.IO.Ports.SerialPort newDevice = new System.IO.Ports.SerialPort(Name, (int)BaudRate);
				if (DevInfo.SpecialObject is SerialPortConfig framing)
				{
					newDevice.Parity = (System.IO.Ports.Parity)framing.Parity;
					newDevice.DataBits = framing.DataBits;
					newDevice.StopBits = (System.IO.Ports.StopBits)framing.StopBits;
				}
				// Exceptions inside the task only set exMessage. Failure is then detected by the
				// IsOpen check that follows, and DTR and RTS are applied only after a successful
				// Open.
				await Task.Run(() =>
				{
					try
					{
						newDevice.Open();
						newDevice.DtrEnable = DevInfo.DTREn;
						newDevice.RtsEnable = DevInfo.RTSEn;
					}
					catch (Exception ex)
					{
						exMessage = ex.Message;
					}
				});
				if (newDevice.IsOpen)
				{
					OnConnectionChanged(new(true, "UART Open"));
					readStream(newDevice.BaseStream);
					return new(true, "UART Open");
				}
				else
				{
					return new(false, exMessage);
				}
			}
			catch (UnauthorizedAccessException e)
			{
				return new(false, e.Message);
			}
			catch (Exception e)
			{
				return new(false, e.Message);
			}
		}
	}
}
