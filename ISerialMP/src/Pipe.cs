/*
 * Named-pipe ports built on the shared port base: a client connects to a pipe on the local
 * machine, and a server waits for one client. Either hands the connected stream to the base read
 * loop and reports the outcome through ConnectionChanged as well as returning it. DeviceRecord
 * picks which of the two to build from its flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;

namespace ISerialMP
{
    public class Pipe
    {
        public class Client : ISerial
        {
            public string Name { get; protected set; }

            public Client(string name)
            {
                this.Name = name;
            }

            public override async Task<OperationResult> Open()
            {
                var p = new OperationResult(false, "Default state");
                try
                {
                    var client = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // Gives up after 500 ms if no server is listening, and the exception becomes a
                    // failed result.
                    await client.ConnectAsync(500);
                    // The read loop runs in the background, so Open returns as soon as the pipe is
                    // connected.
                    readStream(client);
                    p = new OperationResult(true, "Pipe Client Connected");
                }
                catch (Exception e)
                {

                    p = new OperationResult(false, e.Message);
                }

                OnConnectionChanged(p);
                return p;
            }
        }

        /// <summary>
        /// Derives from Client to reuse Name and the base port, but its own Open replaces the
        /// client's.
        /// </summary>
        public class Server : Client, IServer
        {


            private NamedPipeServerStream? server;
            protected Task? stopTask;
            private CancellationTokenSource cts = new CancellationTokenSource();

            public Server(string name) : base(name) { }
            public async override Task<OperationResult> Open()
            {
                var p = new OperationResult(false, "Default state");
                try
                {
                    // Allows one instance only, so a second client cannot join while one is
                    // connected.
                    server = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    cts = new CancellationTokenSource();
                    // The task is built but not started; Stop starts it, which cancels a pending
                    // wait and closes the pipe if no client was accepted. A cancelled wait throws
                    // and is reported as a failed Open.
                    stopTask = new Task(() =>
                    {
                        cts.Cancel();
                        if (!IsOpen)
                        {
                            server.Close();
                        }
                        stopTask = null;
                    });
                    await server.WaitForConnectionAsync(cts.Token);
                    readStream(server);
                    p = new OperationResult(true, "Server Connected");
                }
                catch (Exception e)
                {

                    p = new OperationResult(false, e.Message);
                }

                OnConnectionChanged(p);
                return p;
            }

            public void Stop()
            {
                // Does nothing before Open has prepared the task.
                stopTask?.Start();
            }
        }

        public class DeviceRecord : GenericDeviceRecord
        {
            /// <summary>
            /// Chooses the port type: true builds a Server and false builds a Client.
            /// </summary>
            private bool isServer; //true server, false client
            public string Name { get; protected set; }

            public DeviceRecord(string name, bool server) : base(server ? IType.PipeServer : IType.PipeClient)
            {
                Name = name;
                isServer = server;
            }

            public override ISerial MakePort()
            {
                if (!isServer)
                {
                    return new Client(this.Name);
                }
                return new Server(this.Name);
            }

            public override string ToString()
            {
                return string.Format("{0} {1}", isServer ? "PServer" : "PClient", Name);
            }

        }
    }
}
