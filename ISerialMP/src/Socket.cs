/*
 * Provides TCP transports behind the ISerial interface: a plain client, a listening server that
 * accepts one peer, and TLS variants of both. Each Open resolves Address, connects or waits for a
 * connection, hands the resulting stream to readStream, and reports the outcome through
 * OnConnectionChanged whether it succeeded or failed. Errors are caught and returned as a failed
 * OperationResult rather than thrown. DeviceRecord stores address, port and the server/SSL flags,
 * and builds the matching transport on demand.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.IO;

namespace ISerialMP
{
    public abstract class Socket
    {
        /// <summary>
        /// Resolves the local host name and returns the first IPv4 entry in resolver order, or null
        /// when the host has only non-IPv4 addresses.
        /// </summary>
        public static IPAddress? GetFirstIPv4Address()
        {
            IPAddress? answer = null;
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    answer = ip;
                    break;
                }
            }
            return answer;
        }

        public class Client : ISerial
        {
            protected System.Net.Sockets.Socket? _socket;
            public string Address { get; protected set; }
            public ushort Port { get; protected set; }
            /// <summary>
            /// Reports false both before Open has created a socket and after the socket has
            /// dropped.
            /// </summary>
            public override bool IsOpen => _socket?.Connected ?? false;

            public Client(string address, ushort port) : base()
            {
                Address = address;
                Port = port;
            }

            /// <summary>
            /// Only the first resolved address is tried. If resolution yields an empty array,
            /// indexing it throws, and the catch turns that into a failed result.
            /// </summary>
            public async override Task<OperationResult> Open()
            {
                OperationResult answer = new OperationResult(false, "Default State");
                try
                {
                    var addresses = Dns.GetHostAddresses(Address);
                    if (addresses != null)
                    {
                        onLogEvent("Connecting");
                        _socket = new System.Net.Sockets.Socket(SocketType.Stream, ProtocolType.Tcp);
                        await _socket.ConnectAsync(addresses[0], Port);
                        if (_socket.Connected)
                        {
                            // Reading starts before the success result is built, so data can
                            // arrive before callers see the connection event.
                            readStream(new NetworkStream(_socket));
                            onLogEvent("Connected");
                            answer = new OperationResult(true, "Connected");
                        }
                        else
                        {
                            onLogEvent("Connection Failed");
                            answer = new OperationResult(false, "Connection Failed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    onLogEvent(ex.Message);
                    // Releases a socket left half-made by a failed connect so a later Open starts
                    // clean.
                    _socket?.Close();
                    answer = new OperationResult(false, ex.Message);
                }
                // Every path, including exceptions, reaches this notification with the final
                // answer.
                OnConnectionChanged(answer);
                return answer;
            }

            protected override string getPortDescription()
            {
                return string.Format("{0}:{1}", Address, Port);
            }

            public override void Close()
            {
                // The base class is closed before the socket is released.
                base.Close();
                _socket?.Close();
            }
        }

        /// <summary>
        /// Accepts exactly one incoming connection per Open call and keeps it in the inherited
        /// _socket, so all reading and closing come from Client.
        /// </summary>
        public class Server : Client, IServer
        {
            /// <summary>
            /// Holds a not-yet-started task that stops the listener. It is null before Open and
            /// becomes null again once the task has run.
            /// </summary>
            protected Task? stopTask;

            public Server(string address, ushort port) : base(address, port) { }
            public async override Task<OperationResult> Open()
            {
                OperationResult answer = new OperationResult(false, "Default response");
                try
                {
                    var addresses = Dns.GetHostAddresses(Address);
                    if (addresses != null)
                    {
                        onLogEvent("TCP/IP Server is listening.");
                        onLogEvent("Waiting for a connection");
                        var server = new TcpListener(addresses[0], Port);
                        // The task is created unstarted so either Open or Stop can trigger the
                        // listener shutdown later.
                        stopTask = new Task(() => { server.Stop(); stopTask = null; });
                        server.Start();
                        // Suspends until a peer connects. If Stop runs first, the listener stops,
                        // this await throws, and Open returns a failed result.
                        _socket = await server.AcceptSocketAsync();
                        readStream(new NetworkStream(_socket));
                        onLogEvent("Connected");
                        // Once a peer is accepted, the listener is stopped, so further connection
                        // attempts are refused while this connection lasts.
                        stopTask.Start();
                        answer = new OperationResult(true, "Connected");
                    }
                }
                catch (Exception ex)
                {
                    onLogEvent(ex.ToString());
                    answer = new OperationResult(false, ex.Message);
                }
                OnConnectionChanged(answer);
                return answer;
            }

            /// <summary>
            /// Cancels a pending wait in Open by stopping the listener. This does nothing if no
            /// listener has been created.
            /// </summary>
            public void Stop()
            {
                stopTask?.Start(); //calls the close
            }


        }


        /// <summary>
        /// Adds a TLS layer on top of the plain client connection and reads decrypted data from
        /// _sslStream instead of the raw socket.
        /// </summary>
        public class SslClient : Client
        {
            private SslStream? _sslStream;

            public SslClient(string address, ushort port) : base(address, port)
            {
            }

            public override async Task<OperationResult> Open()
            {
                OperationResult answer = new OperationResult(false, "Default State");
                try
                {
                    var addresses = Dns.GetHostAddresses(Address);
                    if (addresses is null || addresses.Length == 0)
                        throw new InvalidOperationException("No valid address resolved.");

                    _socket = new System.Net.Sockets.Socket(SocketType.Stream, ProtocolType.Tcp);
                    await _socket.ConnectAsync(addresses[0], Port);

                    if (!_socket.Connected)
                        throw new Exception("Connection failed.");

                    // With ownsSocket true, disposing the stream chain also closes _socket.
                    var networkStream = new NetworkStream(_socket, ownsSocket: true);

                    _sslStream = new SslStream(
                        networkStream,
                        false,
                        (sender, certificate, chain, sslPolicyErrors) =>
                        {
                            // WARNING: accepts all certificates
                            return true;
                        });

                    // Address doubles as the TLS target host name sent to the server.
                    await _sslStream.AuthenticateAsClientAsync(Address);
                    readStream(_sslStream);

                    answer = new OperationResult(true, "SSL Connected");
                }
                catch (Exception ex)
                {
                    // Any failure, including a failed TLS handshake, closes the socket so no
                    // unencrypted connection stays open.
                    _socket?.Close();
                    answer = new OperationResult(false, ex.Message);
                }

                OnConnectionChanged(answer);
                return answer;
            }

            public override void Close()
            {
                base.Close();
                // Errors are swallowed because closing _sslStream may already have closed the
                // socket it owns.
                try
                {
                    _sslStream?.Close();
                    _socket?.Close();
                }
                catch { }
            }
        }
        /// <summary>
        /// Listens like Server but completes a server-side TLS handshake with _serverCert before
        /// reading starts.
        /// </summary>
        public class SslServer : Server
        {
            private SslStream? _sslStream;
            /// <summary>
            /// The certificate must include its private key so AuthenticateAsServerAsync can use
            /// it.
            /// </summary>
            private X509Certificate2 _serverCert;

            public SslServer(string address, ushort port, X509Certificate2 serverCert)
                : base(address, port)
            {
                _serverCert = serverCert;
            }

            /// <summary>
            /// A new self-signed certificate is generated each time this constructor runs, so peers
            /// see a different certificate for every instance.
            /// </summary>
            public SslServer(string address, ushort port)
                : base(address, port)
            {
                _serverCert = CertGenerator.CreateSelfSigned("serial-host.example");
            }

            public override async Task<OperationResult> Open()
            {
                OperationResult answer = new OperationResult(false, "Default response");
                try
                {
                    var addresses = Dns.GetHostAddresses(Address);
                    if (addresses is null || addresses.Length == 0)
                        throw new InvalidOperationException("No valid address resolved.");

                    onLogEvent("SSL Server is listening.");
                    onLogEvent("Waiting for a connection");

                    var server = new TcpListener(addresses[0], Port);
                    stopTask = new Task(() => { server.Stop(); stopTask = null; });
                    server.Start();

                    _socket = await server.AcceptSocketAsync();
                    // The socket is owned by this stream, and the SslStream below does not leave
                    // it open, so closing _sslStream tears down the whole connection.
                    var networkStream = new NetworkStream(_socket, ownsSocket: true);

                    // Wrap the client connection with SSL/TLS
                    _sslStream = new SslStream(networkStream, leaveInnerStreamOpen: false);
                    // Clients are not asked for certificates, and revocation is not checked.
                    await _sslStream.AuthenticateAsServerAsync(_serverCert, clientCertificateRequired: false, checkCertificateRevocation: false);

                    readStream(_sslStream);
                    onLogEvent("Connected");

                    answer = new OperationResult(true, "SSL Client Connected");
                }
                catch (Exception ex)
                {
                    onLogEvent(ex.Message);
                    _socket?.Close();
                    answer = new OperationResult(false, ex.Message);
                }
                OnConnectionChanged(answer);
                return answer;
            }

            public override void Close()
            {
                base.Close();
                // Exceptions are ignored here for the same reason as in SslClient.Close: the
                // socket may already be closed through the stream.
                try
                {
                    _sslStream?.Close();
                    _socket?.Close();
                }
                catch { }
            }
        }


        /// <summary>
        /// Stores enough information to rebuild a socket transport later. MakePort returns a new,
        /// unopened instance on each call.
        /// </summary>
        public class DeviceRecord : GenericDeviceRecord
        {
            private bool isServer;
            private bool isSSL;
            public string Address { get; protected set; }
            public ushort Port { get; protected set; }

            /// <summary>
            /// The two flags choose the type. For example, server=true and ssl=false gives
            /// IType.SocketServer, and ssl=true with server=false gives IType.SSLSocketClient.
            /// </summary>
            public DeviceRecord(string address, ushort port, bool server, bool ssl)
                : base(ssl ? (server ? IType.SSLSocketServer : IType.SSLSocketClient) : (server ? IType.SocketServer : IType.SocketClient))
            {
                Address = address;
                Port = port;
                isServer = server;
                isSSL = ssl;
            }

            /// <summary>
            /// SSL servers built here always use the constructor that generates a self-signed
            /// certificate.
            /// </summary>
            public override ISerial MakePort()
            {
                if (isSSL)
                {
                    if (!isServer)
                        return new Socket.SslClient(Address, Port);
                    else
                        return new Socket.SslServer(Address, Port);
                }
                else
                {
                    if (!isServer)
                        return new Socket.Client(Address, Port);
                    else
                        return new Socket.Server(Address, Port);
                }
            }

            /// <summary>
            /// Produces the same "address:port" text as the transports' getPortDescription, so both
            /// label the device the same way.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}:{1}",
                    Address, Port);
            }
        }
    }
}
