/*
 * Shared base for the library's ports: a background loop reads the port's stream into a
 * thread-safe buffer and frames the data according to Mode. In Event_NewLine mode each
 * terminator-delimited line becomes a DataReceived event. In Event_Timeout mode the whole buffer
 * is emitted once the stopwatch sees a quiet gap, and in Synchronous mode data stays buffered for
 * ReadPacket and ReadLine. Derived ports open their stream and hand it to readStream, and writes
 * go through a semaphore. All events are posted through UIContext rather than raised on the
 * reading thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ISerialMP
{
    public class ISerial
    {
        public event EventHandler<OperationResult>? ConnectionChanged;
        protected EventStopwatch sw = new EventStopwatch();
        /// <summary>
        /// A one-slot semaphore, so concurrent Write calls reach the stream one after another.
        /// </summary>
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        protected ThreadSafeBuffer buffer = new ThreadSafeBuffer();
        public Stream? BaseStream { get; protected set; }
        public char LineTerminator { get; set; } = '\r';
        public int Timeout { get; set; } = 100;
        /// <summary>
        /// Holds the first disconnection reason of the current connection, and while it is
        /// non-empty further reports are dropped. readStream empties it when a new stream starts.
        /// </summary>
        private string disconnectionMessage = string.Empty;
        public static ISerial Dummy { get; private set; } = new ISerial();
        /// <summary>
        /// Every event handler runs wherever this context's Post sends it, so assign a context
        /// before opening ports when handlers must run on a particular thread.
        /// </summary>
        public static SynchronizationContext UIContext { get; set; } = new WrongContext("ISerial");

        protected ISerial()
        {

            sw.Elapsed += Sw_Elapsed;

        }

        private void Sw_Elapsed(object? sender, EventArgs e)
        {
            // On timeout expiry the whole buffer is emitted as one packet. With Timeout 100 and
            // chunks arriving at 0, 30 and 60 ms, each chunk restarts the clock, so one packet
            // holding all three is raised about 100 ms after the last. In other modes the
            // stopwatch is simply stopped.
            if (Mode == RxMode.Event_Timeout)
            {
                // The bytes are taken out in one step, so the packet handed to listeners is not
                // affected by later receives and none received meanwhile is lost.
                OnDataReceived(new ByteBuffer(buffer.TakeRange(0, buffer.Count)));
            }
            else
            {
                sw.Stop();
            }

        }

        protected void OnConnectionChanged(OperationResult args)
        {

            UIContext.Post(s => {
                ConnectionChanged?.Invoke(this, args);
            }, null);
        }

        public event EventHandler<ByteBuffer>? DataReceived;
        protected void OnDataReceived(ByteBuffer buf)
        {
            UIContext.Post(s => {
                DataReceived?.Invoke(this, buf);
            }, null);

        }

        public event EventHandler<string>? LogEvent;
        protected void onLogEvent(string msg)
        {
            UIContext.Post(s => {
                LogEvent?.Invoke(this, msg + Environment.NewLine);
            }, null);

        }



        public int Count { get { return buffer.Count; } }

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }
        public void Clear()
        {
            buffer.Clear();
        }

        public virtual IType Type { get; protected set; }

       
        public RxMode Mode { get; set; }

        public void PostLogLine(string msg)
        {
            onLogEvent(msg + Environment.NewLine);
        }

        public void PostLog(string msg)
        {
            onLogEvent(msg);
        }



        public virtual bool IsOpen { get; protected set; }

        /// <summary>
        /// In the base implementation the method does nothing. this method should be implemented in derived classes
        /// </summary>
        public virtual async Task<OperationResult> Open()
        {
            return await Task.Run(() => new OperationResult(false, "Open method not implemented on ISerial"));
        }
        public virtual void Close()
        {
            // Reporting before closing the stream makes this local message the one that is kept.
            // The read loop's report for the closed stream then finds a reason already set.
            reportDisconnection("Connection closed locally" + Environment.NewLine);
            BaseStream?.Close();
        }

        protected void reportDisconnection(string msg)
        {

            if (disconnectionMessage == string.Empty)
            {
                disconnectionMessage = msg;
                OnConnectionChanged(new OperationResult(false, disconnectionMessage));
            }
        }


        protected virtual void processData(byte[] src, int count)
        {
            buffer.Add(src, 0, count);
        }

        /// <summary>
        /// Runs as a fire-and-forget loop for the life of one stream, and marks the port open. When
        /// the read ends or throws, it reports one disconnection reason, runs extraCleanup, stops
        /// the stopwatch and clears IsOpen.
        /// </summary>
        protected virtual async void readStream(Stream stream_)
        {
            BaseStream = stream_;
            IsOpen = true;
            disconnectionMessage = string.Empty;
            try
            {
                while (true)
                {
                    var temp = new byte[128];
                    var bytesRead = await BaseStream.ReadAsync(temp, 0, temp.Length);
                    // A read that returns zero bytes means the remote end closed the stream.
                    if (bytesRead <= 0) break;

                    //process received data
                    int i = 0;
                    processData(temp, bytesRead);
                    switch (Mode)
                    {
                        //now in general serial more are not processed immediatly. we wait to 
                        //get a complete packet before passing it to upper layer
                        case RxMode.Synchronous:
                            break;
                        case RxMode.Event_NewLine:
                            do
                            {
                                // Emits every complete line in the buffer, repeating until no
                                // terminator remains and leaving a partial line for the next read.
                                // With "A\rB\rC" buffered, "A" and "B" are raised and "C" waits.
                                i = buffer.IndexOf((byte)LineTerminator);
                                if (i > -1)
                                {
                                    var newpacket = buffer.TakeRange(0, i);
                                    // Once the line's bytes are taken, the terminator sits at
                                    // index 0, and removing it keeps it out of every packet.
                                    buffer.RemoveAt(0);
                                    OnDataReceived(new ByteBuffer(newpacket));
                                }
                            } while (i != -1);
                            break;
                        case RxMode.Event_Timeout:
                            // Each chunk pushes the deadline back, so a packet is emitted only
                            // after Timeout ms of silence.
                            sw.Restart(Timeout);
                            break;
                        default: break;
                    }
                }
                //disconnect
                reportDisconnection(Type.ToString() + " Connection closed from remote side");
                BaseStream?.Close();
            }
            catch (ObjectDisposedException)
            {
                reportDisconnection(Type.ToString() + " disconnected, object disposed");
            }
            catch (Exception ex)
            {
                reportDisconnection(Type.ToString() + " " + ex.Message);
            }

            extraCleanup();
            sw.Stop();
            IsOpen = false;

        }


        protected virtual void extraCleanup() { }

        protected virtual string getPortDescription() => "ISerial Pure Interface";

        public override string ToString()
        {
            return getPortDescription();
        }



        public async Task Write(string data)
        {
            await Write(System.Text.Encoding.ASCII.GetBytes(data));
        }
        public virtual async Task Write(byte[] data)
        {
            await Task.Run(async () =>
            {
                try
                {
                    await writeLock.WaitAsync();
                    // A null array is written as nothing, and with no stream the call completes
                    // without writing.
                    data ??= Array.Empty<byte>();
                    BaseStream?.Write(data, 0, data.Length);
                }
                finally
                {
                    writeLock.Release();
                }

            });

        }

        public async Task<ByteBuffer> ReadPacket(string cmd, uint timeout)
        {
            if (Mode == RxMode.Synchronous)
            {
                await Task.Run(async () =>
                {
                    // Collects the reply until the buffer size stays unchanged for timeout ms. The
                    // stopwatch is not started here, but the first pass sees a size differing from
                    // -1 and restarts it. With timeout 20 and reply bytes every 5 ms, the call
                    // returns about 20 ms after the last byte. Everything buffered, including
                    // bytes from before the command, is returned and cleared.
                    await Write(cmd);
                    var tout = new Stopwatch();
                    var last_size = -1;
                    var current_size = 0;

                    while (tout.ElapsedMilliseconds < timeout)
                    {
                        current_size = buffer.Count;
                        if (current_size != last_size)
                        {
                            tout.Restart();
                        }
                        else
                        {
                            await Task.Delay(1);
                        }
                        last_size = current_size;
                    }
                });
                //at the end we collect what we have
                return new ByteBuffer(buffer.TakeRange(0, buffer.Count));
            }

            throw new InvalidOperationException("Readpacket can be used only when port is configured as Synchronous");
        }

        public async Task<OperationResult> ReadLine(uint timeout)
        {
            bool result;
            string data;

            if (Mode == RxMode.Synchronous)
            {
                data = string.Empty;
                result = true;
                await Task.Run(async () =>
                {
                    var tout = new Stopwatch();
                    tout.Restart();
                    var i = -1;
                    // Waits for a terminator, polling every millisecond. On timeout, result
                    // becomes false and the loop ends with data still empty.
                    while ((i = buffer.IndexOf((byte)LineTerminator)) < 0 && result)
                    {
                        if (tout.ElapsedMilliseconds >= timeout)
                        {
                            tout.Reset();
                            result = false;
                        }
                        else
                        {
                            await Task.Delay(1);
                        }
                    }

                    if (result)
                    {
                        // The text before the terminator is returned and the terminator discarded,
                        // while anything after it stays buffered for the next read.
                        data = System.Text.Encoding.ASCII.GetString(buffer.TakeRange(0, i));
                        buffer.RemoveAt(0);
                    }
                });
                return new OperationResult(result, data);
            }
            throw new InvalidOperationException("Readpacket can be used only when port is configured as Synchronous");
        }

        public async Task<OperationResult> ReadLine(string cmd, uint timeout)
        {
            // The write happens before ReadLine checks for Synchronous mode, so in an event mode
            // cmd is still sent before the exception.
            await Write(cmd);
            return await ReadLine(timeout);
        }

        public ByteBuffer ReadAll()
        {
            // Returns and clears everything buffered, whatever the mode.
            return new ByteBuffer(buffer.TakeRange(0, buffer.Count));
        }
    }
}
