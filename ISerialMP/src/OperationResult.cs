/*
 * Carries a success flag with a payload that can be read as text or as bytes. Whichever form was
 * not given to the constructor is converted with UTF-8 the first time it is read and then kept, so
 * later reads return the same object.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace ISerialMP
{
    public class OperationResult
    {
        private string? message;
        private byte[]? rawData;
        public bool Result { get; protected set; }
        public string String => GetString();
        /// <summary>
        /// Builds a new ByteBuffer on every read over the cached byte array.
        /// </summary>
        public ByteBuffer DataBuffer => new ByteBuffer(GetBytes());
        public byte[]? Data => GetBytes();
        /// <summary>
        /// The parameterless form gives Result false with an empty string and empty bytes, so
        /// neither conversion ever runs.
        /// </summary>
        public OperationResult()
        {
            rawData = new byte[0];
            message = string.Empty;
        }

        public OperationResult(bool result, string message_)
        {
            Result = result;
            message = message_;
        }
        public OperationResult(bool result, byte[] rawData_)
        {
            Result = result;
            rawData = rawData_;
        }

        /// <summary>
        /// For a result built from the text "OK", rawData is null here, so it becomes the two UTF-8
        /// bytes of that text and is stored for later calls.
        /// </summary>
        protected byte[] GetBytes()
        {
            var msg = message ?? "";
            if (rawData == null)
            {
                rawData = Encoding.UTF8.GetBytes(msg);
            }
            return rawData;
        }

        protected string GetString()
        {
            var data = rawData ?? new byte[0];
            if (message == null)
            {
                message = Encoding.UTF8.GetString(data);
            }
            return message;
        }

    }
}
