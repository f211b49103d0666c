/*
 * Tests that open pairs of transports (TCP, TLS, named pipe, UART, BLE, and remote links through a
 * relay) and check that lines pass between them. Each pair is opened through connect, which starts
 * the listening side first, and most data checks go through assertLinesBothWays. Because xUnit
 * builds a new instance for each test, the constructor sets the static ISerial.UIContext before
 * every test runs. Tests close their ports at the end; the BLE test also stops its scanners and
 * removes its simulated peripheral in a finally block.
 */
using System.Collections.Concurrent;
using System.Net;
using ISerialMP;
using ISerialMP.Interop;
using WinRTStub;

namespace TransportApp.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// Runs before every test, so each test starts with a fresh context in the static
        /// ISerial.UIContext that all ports share.
        /// </summary>
        public TransportTests()
        {
            ISerial.UIContext = new OrderedContext();
        }

        /// <summary>
        /// Starts the listening side's Open without awaiting it, because it completes only once a
        /// client has connected. The 100 ms delay gives the listener time to come up before the
        /// client dials. Each failed Open reports its String as the assertion message.
        /// </summary>
        private static async Task<(ISerial server, ISerial client)> connect(GenericDeviceRecord serverRecord, GenericDeviceRecord clientRecord)
        {
            var server = serverRecord.MakePort();
            var serverOpen = server.Open();
            await Task.Delay(100);
            var client = clientRecord.MakePort();
            var clientResult = await client.Open();
            Assert.True(clientResult.Result, clientResult.String);
            var serverResult = await serverOpen;
            Assert.True(serverResult.Result, serverResult.String);
            return (server, client);
        }

        /// <summary>
        /// Both ends are switched to Synchronous first, because ReadLine throws
        /// InvalidOperationException in event modes (see the framing test). Each line is written
        /// with a trailing carriage return and read back without it.
        /// </summary>
        private static async Task assertLinesBothWays(ISerial a, ISerial b)
        {
            a.Mode = RxMode.Synchronous;
            b.Mode = RxMode.Synchronous;
            await a.Write("hello from a\r");
            Assert.Equal("hello from a", (await b.ReadLine(3000)).String);
            await b.Write("hello from b\r");
            Assert.Equal("hello from b", (await a.ReadLine(3000)).String);
        }

        [Fact]
        public async Task Framing_raises_lines_and_quiet_gap_packets_and_serves_synchronous_reads()
        {
            var port = Wait.FreePort();
            var (server, client) = await connect(new Socket.DeviceRecord("127.0.0.1", port, true, false), new Socket.DeviceRecord("127.0.0.1", port, false, false));
            var packets = new BlockingCollection<string>();
            client.DataReceived += (s, e) => packets.Add(e.ToString());

            // In Event_NewLine mode, writing "A\rB\rC" raises "A" and "B" at once, while "C" is
            // held until its terminator arrives.
            client.Mode = RxMode.Event_NewLine;
            await server.Write("A\rB\rC");
            Assert.True(packets.TryTake(out var first, 3000));
            Assert.True(packets.TryTake(out var second, 3000));
            Assert.Equal(new[] { "A", "B" }, new[] { first, second });
            // A 300 ms wait that yields nothing shows the unterminated "C" is not raised early.
            Assert.False(packets.TryTake(out _, 300));
            await server.Write("\r");
            Assert.True(packets.TryTake(out var third, 3000));
            Assert.Equal("C", third);

            // With a 150 ms quiet-gap timeout, "x" and then "y\r" 40 ms later fall inside one gap,
            // so they arrive as a single packet "xy\r" that keeps the carriage return.
            client.Mode = RxMode.Event_Timeout;
            client.Timeout = 150;
            await server.Write("x");
            await Task.Delay(40);
            await server.Write("y\r");
            Assert.True(packets.TryTake(out var packet, 3000));
            Assert.Equal("xy\r", packet);

            client.Mode = RxMode.Synchronous;
            // No data is pending, so ReadLine fails after 200 ms instead of throwing.
            Assert.False((await client.ReadLine(200)).Result);
            // "late\rrest" is split: ReadLine returns "late", and ReadPacket then returns the
            // leftover "rest" that has no terminator.
            await server.Write("late\rrest");
            Assert.Equal("late", (await client.ReadLine(3000)).String);
            Assert.Equal("rest", (await client.ReadPacket("", 100)).ToString());
            client.Mode = RxMode.Event_NewLine;
            // Once the mode is back to an event mode, synchronous reads are rejected.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReadLine(100));
            client.Close();
            server.Close();
        }

        [Fact]
        public async Task Tcp_client_and_server_exchange_lines_and_report_the_remote_close()
        {
            var port = Wait.FreePort();
            var (server, client) = await connect(new Socket.DeviceRecord("127.0.0.1", port, true, false), new Socket.DeviceRecord("127.0.0.1", port, false, false));
            await assertLinesBothWays(server, client);
            var closed = new TaskCompletionSource<OperationResult>();
            // The server reports the peer's close through ConnectionChanged with a false Result.
            // WaitAsync turns a missing event into a TimeoutException after 5 s instead of a hang.
            server.ConnectionChanged += (s, e) => closed.TrySetResult(e);
            client.Close();
            Assert.False((await closed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Result);
        }

        [Fact]
        public async Task Ssl_client_and_server_exchange_lines_over_a_self_signed_certificate()
        {
            var port = Wait.FreePort();
            var (server, client) = await connect(new Socket.DeviceRecord("127.0.0.1", port, true, true), new Socket.DeviceRecord("127.0.0.1", port, false, true));
            // Setting the TLS flag on the listening record makes MakePort return an SslServer, and
            // lines still pass both ways over the self-signed certificate.
            Assert.IsType<Socket.SslServer>(server);
            await assertLinesBothWays(server, client);
            client.Close();
            server.Close();
        }

        [Fact]
        public async Task Named_pipe_client_and_server_exchange_lines()
        {
            // A GUID suffix gives each run its own pipe name.
            var name = "transport-test-" + Guid.NewGuid().ToString("N");
            var (server, client) = await connect(new Pipe.DeviceRecord(name, true), new Pipe.DeviceRecord(name, false));
            await assertLinesBothWays(server, client);
            client.Close();
            server.Close();
        }

        [Fact]
        public async Task Bridge_passes_lines_between_master_and_slave()
        {
            var tcpPort = Wait.FreePort();
            // Two pairs are built: a TCP pair whose client end is the bridge master, and a pipe
            // pair whose client end is the bridge slave. The far ends act as the outside parties.
            var (farMaster, master) = await connect(new Socket.DeviceRecord("127.0.0.1", tcpPort, true, false), new Socket.DeviceRecord("127.0.0.1", tcpPort, false, false));
            var pipe = "bridge-test-" + Guid.NewGuid().ToString("N");
            var (farSlave, slave) = await connect(new Pipe.DeviceRecord(pipe, true), new Pipe.DeviceRecord(pipe, false));
            // The master is put in line-event mode before it is given to the Bridge.
            master.Mode = RxMode.Event_NewLine;
            var bridge = new Bridge(master, "test");
            bridge.SetSlave(slave);
            farMaster.Mode = RxMode.Synchronous;
            farSlave.Mode = RxMode.Synchronous;

            // A line written at the far master must come out at the far slave, and the reply must
            // travel back the other way.
            await farMaster.Write("to slave\r");
            Assert.Equal("to slave", (await farSlave.ReadLine(3000)).String);
            await farSlave.Write("to master\r");
            Assert.Equal("to master", (await farMaster.ReadLine(3000)).String);
            bridge.Destroy();
            farMaster.Close();
            farSlave.Close();
        }

        [Fact]
        public async Task Remote_port_reaches_a_local_device_through_the_relay()
        {
            // Port 0 lets the relay pick a free port, which is read back from relay.Port after
            // Start.
            using var relay = new Relay.RelayServer(IPAddress.Loopback, 0);
            relay.Start();
            var serverRecord = new UniversalDeviceRecord(new Socket.DeviceRecord("127.0.0.1", (ushort)relay.Port, false, false));
            // The local device is a TCP link: its port logs while it opens, and the log lines reach the terminal.
            var localPort = Wait.FreePort();
            var localDevice = new Socket.DeviceRecord("127.0.0.1", localPort, true, false).MakePort();
            var deviceOpen = localDevice.Open();

            // The device joins the relay and points at the local TCP listener; the terminal then
            // reaches that listener through the relay.
            var device = new RemotePort.Device(serverRecord, new UniversalDeviceRecord(new Socket.DeviceRecord("127.0.0.1", localPort, false, false)));
            Assert.True((await device.Open()).Result);
            var terminal = new RemotePort.Terminal(serverRecord);
            var opened = await terminal.Open().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(opened.Result);
            // The local listener's Open is awaited only after the terminal opens, since it
            // completes when the device side connects to it.
            Assert.True((await deviceOpen).Result);

            localDevice.Mode = RxMode.Synchronous;
            terminal.Mode = RxMode.Synchronous;
            await terminal.Write("PING\r");
            Assert.Equal("PING", (await localDevice.ReadLine(3000)).String);
            await localDevice.Write("PONG\r");
            Assert.Equal("PONG", (await terminal.ReadLine(3000)).String);

            // Close: the terminal closes its link and the device side closes the local port.
            terminal.Close();
            // Closing the terminal must also close the local listener's port, through the device
            // side.
            await Wait.Until(() => !terminal.IsOpen, 3000, "the terminal to close");
            await Wait.Until(() => !localDevice.IsOpen, 3000, "the device side's local port to close");
            device.Close();
            localDevice.Close();
        }

        [Fact]
        public async Task Remote_port_terminal_without_relay_fails_and_device_OpenX_opens_the_local_port_on_request()
        {
            // No listener exists on a fresh free port, so the terminal's Open must fail, bounded
            // to 10 s.
            var nowhere = new RemotePort.Terminal(new UniversalDeviceRecord(new Socket.DeviceRecord("127.0.0.1", Wait.FreePort(), false, false)));
            Assert.False((await nowhere.Open().WaitAsync(TimeSpan.FromSeconds(10))).Result);
            var dropPort = Wait.FreePort();
            // A listener that closes right after accepting checks that a terminal whose link drops
            // during opening also returns a false Result.
            var dropping = new Socket.DeviceRecord("127.0.0.1", dropPort, true, false).MakePort();
            var droppingOpen = dropping.Open();
            await Task.Delay(100);
            var dropped = new RemotePort.Terminal(new UniversalDeviceRecord(new Socket.DeviceRecord("127.0.0.1", dropPort, false, false)));
            var droppedOpen = dropped.Open();
            Assert.True((await droppingOpen).Result);
            dropping.Close();
            Assert.False((await droppedOpen.WaitAsync(TimeSpan.FromSeconds(10))).Result);

            using var relay = new Relay.RelayServer(IPAddress.Loopback, 0);
            relay.Start();
            var serverRecord = new Socket.DeviceRecord("127.0.0.1", (ushort)relay.Port, false, false);
            var pipe = "remote-openx-" + Guid.NewGuid().ToString("N");
            var localDevice = new Pipe.DeviceRecord(pipe, true).MakePort();
            var deviceOpen = localDevice.Open();
            var device = new RemotePort.Device(new UniversalDeviceRecord(serverRecord), new UniversalDeviceRecord(new Pipe.DeviceRecord(pipe, false)));
            // OpenX is started but not awaited, and it stays pending until the terminal below
            // sends the open request.
            var openX = device.OpenX();

            // A plain TCP port stands in for the terminal and speaks the relay's line protocol
            // directly. Sending "#@#,SLAVE,bridgex" must be answered with "#@#,SLAVE_CONNECTED".
            var terminal = serverRecord.MakePort();
            Assert.True((await terminal.Open()).Result);
            terminal.Mode = RxMode.Synchronous;
            Assert.Equal("#@#,SLAVE_CONNECTED", (await terminal.ReadLine("#@#,SLAVE,bridgex\r", 3000)).String);
            // After "#@#,OPEN_PORT" the device opens the local pipe, which completes both the pipe
            // listener's Open and OpenX.
            await terminal.Write("#@#,OPEN_PORT\r");
            Assert.True((await deviceOpen.WaitAsync(TimeSpan.FromSeconds(5))).Result);
            Assert.True((await openX.WaitAsync(TimeSpan.FromSeconds(5))).Result);
            var lines = new List<string>();
            while (!lines.Contains("OPEN_OK") && (await terminal.ReadLine(3000)) is { Result: true } line) lines.Add(line.String);
            Assert.Contains("OPEN_OK", lines);
            terminal.Close();
            device.Close();
            localDevice.Close();
        }

        [Fact]
        public async Task Uart_exchanges_lines_over_a_pseudo_terminal()
        {
            // The pseudo-terminal supplies two linked device paths, so one can be opened as each
            // end of a serial link.
            using var pty = new Devices.PseudoTerminal();
            var portA = new SerialPort(pty.AppPath, BaudRate.b115200);
            var portB = new SerialPort(pty.DevicePath, BaudRate.b115200);
            Assert.True((await portA.Open()).Result);
            Assert.True((await portB.Open()).Result);
            await assertLinesBothWays(portA, portB);
            portA.Close();
            portB.Close();

            // A port config's framing is applied to the port (a pseudo-terminal keeps only the stop bits).
            var record = new SerialPort.DeviceRecord(pty.AppPath) { SpecialObject = new SerialPortConfig { StopBits = StopBits.Two } };
            var framed = record.MakePort();
            Assert.True((await framed.Open()).Result);
            var stty = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("stty", new[] { "-F", pty.AppPath, "-a" }) { RedirectStandardOutput = true })!;
            // stty -a prints "cstopb" for two stop bits and "-cstopb" for one. Splitting on spaces
            // and newlines makes the match exact, so "-cstopb" does not count.
            Assert.Contains("cstopb", (await stty.StandardOutput.ReadToEndAsync()).Split(' ', '\n'));
            framed.Close();
        }

        [Fact]
        public async Task Ble_scanner_lists_a_peripheral_with_its_data_and_its_port_exchanges_lines()
        {
            // A random four-digit suffix is used as the scan filter, so the scanner matches only
            // this run's simulated peripheral.
            var name = "TEST" + Random.Shared.Next(1000, 9999);
            var peripheral = SimulatedRadio.Add(name + " unit", new byte[] { 1, 2, 3 });
            // The peripheral answers "PONG" to any received chunk that contains a carriage return,
            // so a line split over several BLE payloads triggers one reply, when its last chunk
            // arrives.
            peripheral.Received += data =>
            {
                if (System.Text.Encoding.ASCII.GetString(data).Contains('\r')) peripheral.Notify(System.Text.Encoding.ASCII.GetBytes("PONG\r"));
            };
            var native = new NativeService();
            native.BLE.ScanFilters = new List<string> { name };
            var events = new ConcurrentQueue<UniversalDeviceRecord>();
            native.BLE.NewDeviceDiscovered += (s, r) => events.Enqueue(r);
            var hidEvents = 0;
            // The HID scanner runs alongside the BLE scanner; its counter must stay at zero.
            native.HID.NewDeviceDiscovered += (s, r) => hidEvents++;
            native.HID.ScanFilters.Add(VidPidPair.STM_HID_CubeMX);
            Assert.True(native.HID.StartScanner());
            Assert.True(native.BLE.StartScanner());
            try
            {
                // Two advertisements are awaited. The first must report New with the manufacturer
                // bytes, and the second must report Updated for the same key.
                await Wait.Until(() => events.Count >= 2, 5000, "advertisements");
                var first = (NativeBLE.DeviceRecord)events.First();
                Assert.Equal(DevicePresence.New, first.DeviceEvent);
                Assert.Equal(new byte[] { 1, 2, 3 }, first.ManufacturerData);
                Assert.Equal(DevicePresence.Updated, events.ElementAt(1).DeviceEvent);
                Assert.Single(events.Take(2).Distinct()); // two records of one device are one key
                Assert.StartsWith(name, first.Description);
                Assert.Equal(0, hidEvents); // no HID device on these machines

                var port = first.MakePort;
                port.Mode = RxMode.Synchronous;
                var open = await port.Open();
                Assert.True(open.Result, open.String);
                // The request is longer than one BLE payload, so the port must split it and the
                // reply must still come back as a single line.
                Assert.Equal("PONG", (await port.ReadLine("PING, a line longer than one BLE payload\r", 3000)).String);
                port.Close();
                await Wait.Until(() => !peripheral.Connected, 3000, "disconnection");

                SimulatedRadio.Remove(peripheral);
                // After the peripheral is removed, the scanner must eventually report it Gone,
                // within up to 8 s.
                await Wait.Until(() => events.Any(e => e.DeviceEvent == DevicePresence.Gone), 8000, "the device to go");
            }
            finally
            {
                // Scanners are stopped and the peripheral removed even when an assertion fails, so
                // later tests do not see them.
                native.BLE.StopScanner();
                native.HID.StopScanner();
                SimulatedRadio.Remove(peripheral);
            }
        }
    }
}
