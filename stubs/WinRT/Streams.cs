/*
 * Stand-in for Windows.Storage.Streams and Windows.Security.Cryptography.CryptographicBuffer, for
 * the net10.0 target: a byte buffer behind IBuffer and the calls ISerialMP makes on it.
 */
namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    internal sealed class ByteArrayBuffer : IBuffer
    {
        public ByteArrayBuffer(byte[] data) { Data = data; Length = (uint)data.Length; }
        public byte[] Data { get; }
        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
        public byte[] ToArray() => Data.Take((int)Length).ToArray();
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] data;
        private int position;

        private DataReader(byte[] data_) { data = data_; }

        /// <summary>
        /// Only buffers made by this stub's CryptographicBuffer are accepted; any other IBuffer
        /// throws InvalidCastException here, while WinRT reads any IBuffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteArrayBuffer)buffer).ToArray());

        public uint UnconsumedBufferLength => (uint)(data.Length - position);

        public void ReadBytes(byte[] value)
        {
            if (value.Length > data.Length - position) throw new InvalidOperationException("Not enough data in the buffer");
            Array.Copy(data, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose() { }
    }
}

namespace Windows.Security.Cryptography
{
    using Windows.Storage.Streams;

    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value) => new ByteArrayBuffer((byte[])value.Clone());

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = ((ByteArrayBuffer)buffer).ToArray();
        }
    }
}
