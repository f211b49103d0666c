/*
 * Presents a port as a blocking Stream. The constructor switches the port to Event_Timeout framing
 * with a 50 ms gap, and each resulting packet is appended to a local buffer that Read drains from
 * the front. Write forwards bytes to the port. Close only stops the buffering and Flush does
 * nothing, so the port's lifetime stays with its owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

namespace ISerialMP
{
    public class ISerialStream: Stream
    {
        protected ISerial port;
        protected object bufferLock = new();
        protected ThreadSafeBuffer buffer= new ThreadSafeBuffer();

        public ISerialStream(ISerial port_)
        {
            port = port_;
            port.Mode = RxMode.Event_Timeout;
            port.Timeout = 50;
            port.DataReceived += Port_DataReceived;
        }

        private void Port_DataReceived(object? sender, ByteBuffer e)
        {
            buffer.AddRange(e.ToArray());
        }

        public override bool CanRead => port.IsOpen;

        public override bool CanSeek => false;

        public override bool CanWrite => port.IsOpen;

        /// <summary>
        /// Counts received bytes not yet read, not a fixed stream length.
        /// </summary>
        public override long Length => buffer.Count;

        public override void Close()
        {
            port.DataReceived -= Port_DataReceived;
        }
        public override long Position { get => throw new System.NotImplementedException(); set => throw new System.NotImplementedException(); }

        public override void Flush()
        {
        }

        protected void takeFromBuffer(byte[] dst, int offset, int count)
        {
            lock (bufferLock)
            {
                buffer.TakeRange(0,count).CopyTo(dst,offset);
            }
        }
        public override int Read(byte[] dst, int offset, int count)
        {
            // Blocks while the port is open, polling every millisecond, and returns 0 once the
            // port closes with nothing buffered.
            while (CanRead)
            {
                if (buffer.Count > 0)
                {
                    // Takes the smallest of count, the bytes buffered and the room left in dst.
                    // With 10 buffered, count 64, dst length 32 and offset 24, 8 bytes are copied.
                    int len = count > Length ? (int)Length : count;
                    len = dst.Length - offset > len ? len : dst.Length - offset;
                    takeFromBuffer(dst, offset, len);
                    return len;
                }
                Thread.Sleep(1);
            }
            return 0;
        }


        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (CanWrite)
            {
                int len = buffer.Length - offset;
                // Sends only when offset plus count fits in the array, and returns once the port
                // write has finished.
                if (len > 0 && len >= count)
                {
                    port.Write(buffer.Skip(offset).Take(count).ToArray()).GetAwaiter().GetResult();
                }
            }
        }
    }
}
