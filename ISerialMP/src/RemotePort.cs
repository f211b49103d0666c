/*
 * Bridges a local serial device to a remote peer through a server port, using \r-terminated text
 * lines in which control messages start with "#@#,". Device holds the real port: it connects to
 * the server and registers as bridge master. On OPEN_PORT it opens its local port, relays lines
 * both ways and reports DEVICE_OPEN or DEVICE_CLOSED. Terminal is the far end: it registers as
 * slave and answers SLAVE_CONNECTED with OPEN_PORT. Its Open completes only when the device side
 * reports the port state or the connection drops.
 */
using System.Text;
using System.Threading.Tasks;

namespace ISerialMP
{
	public class RemotePort
	{
		/// <summary>
		/// The protected constructor keeps the outer class from being created directly; it serves
		/// as a container for the nested types.
		/// </summary>
		protected RemotePort() { }

		/// <summary>
		/// Device end of the bridge: keeps the server connection and the local port made from
		/// deviceRecord, and forwards between them from event handlers.
		/// </summary>
		public class Device : ISerial
		{
			protected UniversalDeviceRecord deviceRecord;
			protected UniversalDeviceRecord serverRecord;
			protected SynchronizationContext syncContext;
			protected ISerial server;
			protected ISerial device;

			public Device(UniversalDeviceRecord serverRecord_, UniversalDeviceRecord deviceRecord_)
			{
				deviceRecord = deviceRecord_;
				serverRecord = serverRecord_;
				// Falls back to a plain SynchronizationContext when the constructing thread has
				// none, so the field is never null.
				syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
				
			}

			public override void Close()
			{
				// Null-conditional because either port may not exist yet if Open stopped early.
				server?.Close();
				device?.Close();
			}

			/// <summary>
			/// Single-shot variant: stays in synchronous receive mode and reads one line after the
			/// bridge reply, opening the local port only if that line is exactly "#@#,OPEN_PORT";
			/// no relay handlers are attached here.
			/// </summary>
			public async Task<OperationResult> OpenX()
			{
				OperationResult ans = new();
				await Task.Delay(50);
				try
				{
					server = serverRecord.MakePort;
					server.LogEvent += Server_LogEvent;
					ans = await server.Open();
					if (ans.Result)
					{
						onLogEvent("Connected to server, trying to create bridge");
						await Task.Delay(50);
						server.Mode = RxMode.Synchronous;
						// The request text and a 500 timeout passed to ReadLine decide whether the
						// server accepted this side as bridge master.
						ans = await server.ReadLine("#@#,MASTER,bridgex\r", 500);
						if (ans.Result)
						{
							onLogEvent(ans.String);
							onLogEvent("Waiting for bridge slave connection");
							// uint.MaxValue as the timeout makes this wait for the slave's request
							// with no practical limit.
							ans = await server.ReadLine(uint.MaxValue);
							if (ans.Result)
							{
								string text = ans.String;
								onLogEvent(text);
								if (text.Equals("#@#,OPEN_PORT"))
								{
									ISerial slave = device = deviceRecord.MakePort;
									StringBuilder portOpenLog = new();
									portOpenLog.AppendLine("First PortOpen Log Line");
									// Forwards each slave log line and also collects it, so a
									// failed open can send the whole log back; it is detached
									// right after Open.
									EventHandler<string> slaveLogHandler = delegate (object? sender, string message)
									{
										onLogEvent(message);
										portOpenLog.AppendLine(message);
									};
									slave.LogEvent += slaveLogHandler;
									await server.Write($"Trying to open port: {deviceRecord.Description}\r");
									ans = await slave.Open();
									onLogEvent(ans.String);
									slave.LogEvent -= slaveLogHandler;
									// The peer gets the open result text first, then OPEN_OK or
									// OPEN_FAILED, and on failure the collected log follows.
									await server.Write(ans.String + "\r");
									await Task.Delay(100);
									if (ans.Result)
									{
										await server.Write("OPEN_OK\r");
									}
									else
									{
										await server.Write("OPEN_FAILED\r");
										await Task.Delay(50);
										await server.Write(portOpenLog.ToString());
									}
								}
							}
						}
						else
						{
							onLogEvent("Failed to create bridge");
						}
					}
					else
					{
						onLogEvent("Failed to connect to server");
						onLogEvent(ans.String);
					}
				}
				catch (Exception ex)
				{
					onLogEvent(ex.Message);
				}
				return ans;
			}

			/// <summary>
			/// Returns once the server accepts the master request; the local port is opened later
			/// from Server_DataReceived on OPEN_PORT, so a true result means only that the bridge
			/// is registered.
			/// </summary>
			public override async Task<OperationResult> Open()
			{
				OperationResult ans = new();
				await Task.Delay(50);
				try
				{
					server = serverRecord.MakePort;
					server.LogEvent += Server_LogEvent;
					ans = await server.Open();
					if (ans.Result)
					{
						onLogEvent("Connected to server, trying to create bridge");
						await Task.Delay(50);
						server.Mode = RxMode.Synchronous;
						ans = await server.ReadLine("#@#,MASTER,bridgex\r", 500);
						if (ans.Result)
						{
							onLogEvent(ans.String);
							onLogEvent("Waiting for bridge slave connection");
							// After the synchronous handshake, newline-event mode makes each
							// received line raise DataReceived; these handlers are attached only
							// when the handshake succeeded.
							server.Mode = RxMode.Event_NewLine;
							server.DataReceived += Server_DataReceived;
							server.ConnectionChanged += Server_ConnectionChanged;
						}
						else
						{
							onLogEvent("Failed to create bridge");
						}
					}
					else
					{
						onLogEvent("Failed to connect to server");
						onLogEvent(ans.String);
					}
				}
				catch (Exception ex)
				{
					onLogEvent(ex.Message);
				}
				return ans;
			}

			/// <summary>
			/// Replaces any previous local port; its ConnectionChanged and DataReceived handlers
			/// are removed before Close, so closing it cannot send DEVICE_CLOSED or forward data.
			/// The open result is reported through Device_ConnectionChanged, not inspected here.
			/// </summary>
			protected async Task openLocalPort()
			{
				// Does nothing without a server connection.
				if (server != null)
				{
					if (device != null)
					{
						device.ConnectionChanged -= Device_ConnectionChanged;
						device.DataReceived -= Device_DataReceived;
						device.Close();
					}
					device = deviceRecord.MakePort;
					StringBuilder portOpenLog = new StringBuilder();
					portOpenLog.AppendLine("First PortOpen Log Line");
					device.Mode = RxMode.Event_NewLine;
					device.LogEvent += Device_LogEvent;
					device.ConnectionChanged += Device_ConnectionChanged;
					device.DataReceived += Device_DataReceived;
					await server.Write($"Trying to open port: {deviceRecord.Description}\r");
					await device.Open();
				}
			}

			private void Server_DataReceived(object? sender, ByteBuffer e)
			{
				// Control lines are split off by prefix, e.g. "#@#,OPEN_PORT" gives str
				// "OPEN_PORT"; other lines go to the local port.
				if (e.ToString(0, 4).Equals("#@#,"))
				{
					string str = e.ToString(4, e.Count - 4);
					onLogEvent(str);
					if (str == "OPEN_PORT")
					{
						// Started without await because the event handler is synchronous.
						_ = openLocalPort();
						return;
					}
					else if (str == "CLOSE_PORT")
					{
						device?.Close();
					}
				}
				else
				{
					// A carriage return (13) is appended to every forwarded line, matching the
					// \r-terminated lines used throughout the protocol.
					e.Add(13);
					device?.Write(e.ToArray());
				}
			}

			private void Device_DataReceived(object? sender, ByteBuffer e)
			{
				e.Add(13);
				server?.Write(e.ToArray());
			}

			/// <summary>
			/// A successful change sends DEVICE_OPEN, which completes Terminal's pending Open; a
			/// failure detaches this object's handlers from that port and sends DEVICE_CLOSED.
			/// </summary>
			private void Device_ConnectionChanged(object? sender, OperationResult e)
			{
				ISerial serialPort;
				if ((serialPort = sender as ISerial) != null)
				{
					onLogEvent(e.String);
					if (e.Result)
					{
						serialPort = server;
						if (serialPort != null)
						{
							serialPort.Write("#@#,DEVICE_OPEN\r");
						}
					}
					else
					{
						serialPort.LogEvent -= Device_LogEvent;
						serialPort.ConnectionChanged -= Device_ConnectionChanged;
						serialPort.DataReceived -= Device_DataReceived;
						serialPort = server;
						if (serialPort != null)
						{
							serialPort.Write("#@#,DEVICE_CLOSED\r");
						}
					}
				}
			}

			/// <summary>
			/// Losing the server detaches the server handlers and closes the local port, since
			/// nothing is left to relay to.
			/// </summary>
			private void Server_ConnectionChanged(object? sender, OperationResult e)
			{
				ISerial serialPort;
				if ((serialPort = sender as ISerial) != null)
				{
					onLogEvent(e.String);
					if (!e.Result)
					{
						if (serialPort != null)
						{
							serialPort.LogEvent -= Server_LogEvent;
						}
						if (serialPort != null)
						{
							serialPort.ConnectionChanged -= Server_ConnectionChanged;
						}
						if (serialPort != null)
						{
							serialPort.DataReceived -= Server_DataReceived;
						}
						ISerial? closeable = device;
						if (closeable != null)
						{
							closeable.Close();
						}
					}
				}
			}

			private void Device_LogEvent(object? sender, string e)
			{
				onLogEvent(e);
				// Local port log lines are echoed to the server so the far side sees open
				// progress.
				server?.Write(e + "\r");
			}

			private void Server_LogEvent(object? sender, string e)
			{
				onLogEvent(e);
			}
		}

		/// <summary>
		/// Far end of the bridge: talks only to the server and, after setup, reads the relayed
		/// device through an ISerialStream.
		/// </summary>
		public class Terminal : ISerial
		{
			protected UniversalDeviceRecord record;
			/// <summary>
			/// Completed by the first DEVICE_OPEN, DEVICE_CLOSED or connection loss; TrySetResult
			/// ignores later ones.
			/// </summary>
			private TaskCompletionSource<OperationResult> openTaskCompletionSource;
			private ISerial? remote = null;
			private object lockObject;

			public Terminal(UniversalDeviceRecord record_)
			{
				record = record_;
				openTaskCompletionSource = new TaskCompletionSource<OperationResult>();
				lockObject = new object();
			}

			public override async Task<OperationResult> Open()
			{
				// A fresh source per Open keeps an earlier result from completing this attempt at
				// once.
				openTaskCompletionSource = new TaskCompletionSource<OperationResult>();
				remote = record.MakePort;
				remote.Mode = RxMode.Event_NewLine;
				remote.LogEvent += Port_LogEvent;
				remote.ConnectionChanged += Port_ConnectionChanged;
				remote.DataReceived += Port_DataReceived;
				
				OperationResult connectResult = await remote.Open();
				// A failed connection detaches the handlers and returns that failure without
				// sending anything.
				if (!connectResult.Result)
				{
					remote.LogEvent -= Port_LogEvent;
					remote.ConnectionChanged -= Port_ConnectionChanged;
					remote.DataReceived -= Port_DataReceived;
					return connectResult;
				}
				await remote.Write("#@#,SLAVE,bridgex\r");

				// Awaits the device side's report; if neither a report nor a disconnect arrives,
				// this never returns.
				OperationResult result = await openTaskCompletionSource.Task;
				if (result.Result)
				{
					// The line handler is removed and reading moves to an ISerialStream over the
					// same port; readStream is called without await.
					remote.DataReceived -= Port_DataReceived;
					ISerialStream stream = new ISerialStream(remote);
					readStream(stream);
				}
				else
				{
					remote.Close();
				}
				return result;
			}

			public override void Close()
			{
				// CLOSE_PORT makes the device side close its local port; Wait blocks until the
				// write completes, before the port is closed.
				remote?.Write("#@#,CLOSE_PORT\r").Wait();
				remote?.Close();
				base.Close();
			}

			private void Port_DataReceived(object? sender, ByteBuffer e)
			{
				string response = e.ToString().Trim('\n');
				// A line shorter than four characters is its own prefix, so it cannot match "#@#,"
				// and is only logged.
				string prefix = response.Length >= 4 ? response.Substring(0, 4) : response;
				onLogEvent(response);
				if (prefix.Equals("#@#,"))
				{
					response = response.Substring(4, response.Length - 4);
					switch (response)
					{
						case "DEVICE_OPEN":
							{
								openTaskCompletionSource.TrySetResult(new OperationResult(true, ""));
							}
							break;
						case "DEVICE_CLOSED":
							{
								openTaskCompletionSource.TrySetResult(new OperationResult());
							}
							break;
						case "SLAVE_CONNECTED":
							{
								// OPEN_PORT is what makes the Device side run openLocalPort.
								remote?.Write("#@#,OPEN_PORT\r");
							}
							break;
						default:
						break;
					}
				}
			}

			private void Port_ConnectionChanged(object? sender, OperationResult e)
			{
				ISerial? port = sender as ISerial;
				if (port != null)
				{
					onLogEvent(e.String);
					if (!e.Result)
					{
						// A dropped connection completes a pending Open with the failure result
						// before the handlers are detached.
						openTaskCompletionSource.TrySetResult(e);
						port.LogEvent -= Port_LogEvent;
						port.ConnectionChanged -= Port_ConnectionChanged;
						port.DataReceived -= Port_DataReceived;
					}
				}
			}

			private void Port_LogEvent(object? sender, string e)
			{
				onLogEvent(e);
			}
		}
	}
}
