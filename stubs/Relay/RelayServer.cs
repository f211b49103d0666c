/*
 * Stand-in for the relay server that ISerialMP's RemotePort talks to. It listens on a TCP port;
 * a connection's first line registers it: "#@#,MASTER,<name>" (RemotePort.Device) is answered with
 * one line, "#@#,SLAVE,<name>" (RemotePort.Terminal) gets "#@#,SLAVE_CONNECTED" once the master of
 * that name is there. From then on the bytes of the pair pass both ways unchanged.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Relay
{
    public class RelayServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Dictionary<string, TaskCompletionSource<NetworkStream>> masters = new();
        private readonly CancellationTokenSource cts = new();

        public RelayServer(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            _ = acceptLoop();
        }

        private async Task acceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync(cts.Token);
                    _ = serve(client);
                }
            }
            catch (Exception) when (cts.IsCancellationRequested) { }
        }

        private TaskCompletionSource<NetworkStream> master(string name)
        {
            lock (masters)
            {
                if (!masters.TryGetValue(name, out var tcs))
                {
                    tcs = new TaskCompletionSource<NetworkStream>(TaskCreationOptions.RunContinuationsAsynchronously);
                    masters[name] = tcs;
                }
                return tcs;
            }
        }

        private async Task serve(TcpClient client)
        {
            var stream = client.GetStream();
            var line = await readLine(stream);
            var fields = line?.Split(',') ?? Array.Empty<string>();
            if (fields.Length < 3 || fields[0] != "#@#") { client.Close(); return; }
            if (fields[1] == "MASTER")
            {
                await write(stream, "#@#,MASTER_REGISTERED," + fields[2] + "\r");
                master(fields[2]).TrySetResult(stream);
            }
            else if (fields[1] == "SLAVE")
            {
                var masterStream = await master(fields[2]).Task;
                lock (masters) masters.Remove(fields[2]);
                await write(stream, "#@#,SLAVE_CONNECTED\r");
                _ = pump(masterStream, stream);
                _ = pump(stream, masterStream);
            }
            else
            {
                client.Close();
            }
        }

        private static async Task pump(NetworkStream from, NetworkStream to)
        {
            var buffer = new byte[1024];
            try
            {
                int n;
                while ((n = await from.ReadAsync(buffer)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, n));
                }
            }
            catch (Exception) { }
            to.Close();
            from.Close();
        }

        /// <summary>Reads the registration line byte by byte, so nothing after it is consumed.</summary>
        private static async Task<string?> readLine(NetworkStream stream)
        {
            var sb = new StringBuilder();
            var one = new byte[1];
            while (await stream.ReadAsync(one) == 1)
            {
                if (one[0] == '\r') return sb.ToString();
                if (one[0] != '\n') sb.Append((char)one[0]);
            }
            return null;
        }

        private static Task write(NetworkStream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

        public void Dispose()
        {
            cts.Cancel();
            listener.Stop();
        }
    }
}
