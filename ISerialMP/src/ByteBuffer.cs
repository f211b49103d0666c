/*
 * A growable byte list with a read cursor, used to build and parse binary packets. Add methods
 * append values to the end, while the argument-free Get methods decode from the cursor and advance
 * it by the value's size. Overloads taking a location or start decode at a fixed index and leave
 * the cursor alone. Numbers go through BitConverter, so byte order follows the machine, and text
 * is ASCII throughout. Only Clear, SetPointer and RewindPointer move the cursor back.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ISerialMP
{
    public class ByteBuffer: List<byte>
    {
        /// <summary>
        /// This is the index of the next byte for the sequential Get methods. A Get that needs
        /// bytes beyond Count throws from the list indexer or from BitConverter.
        /// </summary>
        protected int ptr = 0;
        public bool SetPointer(int location)
        {
            // Only positions that hold a byte are accepted. With Count 4, position 4 is refused
            // and the cursor stays where it was.
            if (location < Count)
            {
                ptr = location;
                return true;
            }
            return false;
        }

        public void RewindPointer()
        {
            ptr = 0;
        }

        public ByteBuffer() { }
        public ByteBuffer(byte[] b)
        {
            AddRange(b);
        }

        public ByteBuffer(byte[] b, int start, int len)
        {
            // At most the bytes remaining after start are copied. For an 8-byte array, start 6 and
            // len 10 take 2 bytes, and a start at or past the end leaves the buffer empty.
            if (start < b.Length)
            {
                int sizeAvailable = b.Length - start;
                int sizeToTake = sizeAvailable >= len ? len : sizeAvailable;
                byte[] p = new byte[sizeToTake];
                Buffer.BlockCopy(b, start, p, 0, sizeToTake);
                AddRange(p);

            }
        }
        public ByteBuffer(string s)
        {
            AddRange(Encoding.ASCII.GetBytes(s));

        }

        public override string ToString()
        {
            return Encoding.ASCII.GetString(this.ToArray());
        }

        public string GetString(int len)
        {
            // Reads len characters from the cursor without moving it, cut short at the end. With
            // Count 10, cursor 8 and len 5, the test 13 < 10 fails, so 2 characters are returned.
            // A cursor at or past the end yields an empty string.
            int start = ptr;
            string s = "";
            if (start < Count)
            {
                s = Encoding.ASCII.GetString(this.ToArray());
                int sizeToTake = start + len < Count ? len : Count - start;
                s = s.Substring(start, sizeToTake);
            }

            return s;
        }

        public string GetString(int pos, int len)
        {
            try
            {
                // GetRange throws when pos plus len reaches beyond Count, and the catch turns that
                // into an empty string. NUL padding is trimmed from a successful read.
                var point = GetRange(pos, len);
                return Encoding.ASCII.GetString(point.ToArray()).Trim('\0');

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return string.Empty;
            }

        }

        public string ToString(int start, int len)
        {
            string s = "";
            if (start < Count)
            {
                s = Encoding.ASCII.GetString(this.ToArray());
                // This uses the same clamping as GetString(int), but from an explicit start and
                // without trimming NULs.
                int sizeToTake = start + len < Count ? len : Count - start;
                s = s.Substring(start, sizeToTake);
            }

            return s;
        }

        /// <summary>
        /// Transforms the content of the buffer using BASE64 encoding
        /// </summary>
        public void ToBase64()
        {
            // The content is replaced by the ASCII characters of its Base64 text, so a 3-byte
            // buffer becomes 4 bytes.
            var temp = Convert.ToBase64String(this.ToArray());
            this.Clear();
            AddString(temp);
        }

        /// <summary>
        /// Transforms the content of the buffer using BASE64 encoding with a termination character
        /// </summary>
        public void ToBase64(char terminator)
        {
            var temp = Convert.ToBase64String(this.ToArray());
            this.Clear();
            AddString(temp);
            Add((byte)terminator);
        }


        /// <summary>
        /// Extracts the content from the buffer applying BASE64 decoding
        /// </summary>
        /// <returns>True if decoding was successful</returns>
        public bool FromBase64()
        {
            try
            {
                // Decodes the buffer as ASCII Base64 text. On malformed input the message is
                // printed, the content is left as it was and false is returned.
                var data = Convert.FromBase64String(Encoding.ASCII.GetString(this.ToArray()));
                this.Clear();
                AddRange(data);
                return true;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Behaves like FromBase64, except that on failure it prints the text it could not decode
        /// instead of the exception message.
        /// </summary>
        public bool FromB64()
        {
            var text = this.ToString();
            try
            {

                var data = Convert.FromBase64String(text);
                this.Clear();
                AddRange(data);
                return true;

            }
            catch (Exception)
            {
                Console.WriteLine(text);
                return false;
            }

        }




        /// <summary>
        /// Hides List.Clear so the cursor also returns to 0. A call made through a List&lt;byte&gt;
        /// reference reaches the base method and leaves the cursor unchanged.
        /// </summary>
        new public void Clear()
        {
            base.Clear();
            ptr = 0;
        }

        #region  ADDING methods

        public void AddRange(byte[] src, int srcOffset, int count)
        {
            // GetRange throws when srcOffset plus count exceeds the source length, and in that
            // case nothing is appended.
            base.AddRange(new List<byte>(src).GetRange(srcOffset, count));
        }
        public void AddUInt16(UInt16 value)
        {
            // BitConverter writes in machine byte order, so on a little-endian host 0x1234 is
            // appended as 0x34, 0x12. GetUInt16 reads it back the same way.
            base.AddRange(BitConverter.GetBytes(value));
        }

        public void AddInt16(Int16 value)
        {
            base.AddRange(BitConverter.GetBytes(value));
        }

        public void AddUInt32(UInt32 value)
        {
            base.AddRange(BitConverter.GetBytes(value));
        }
        public void AddInt32(Int32 value)
        {
            base.AddRange(BitConverter.GetBytes(value));
        }
        public void AddUInt64(UInt64 value)
        {
            base.AddRange(BitConverter.GetBytes(value));
        }
        public void AddInt64(Int64 value)
        {
            base.AddRange(BitConverter.GetBytes(value));
        }
        public void AddFloat(float value)
        {
            base.AddRange(BitConverter.GetBytes(value));
        }
        public void AddDouble(double value)
        {
            base.AddRange(BitConverter.GetBytes(value));
        }
        public void AddBool(bool value)
        {
            base.AddRange(BitConverter.GetBytes(value));
        }

        public void AddString(string value)
        {
            base.AddRange(Encoding.ASCII.GetBytes(value));
        }

        public void AddByteBuffer(ByteBuffer buffer)
        {
            base.AddRange(buffer.ToArray());
        }

        public byte[] ToArray(int start, int length)
        {
            var temp = new byte[0];
            int size = 0;
            // A start at or past the end yields an empty array; otherwise only the Count - start
            // bytes that exist are copied.
            if (start >= Count) return temp;

            if (start + length > Count)
            {
                size = Count - start;
            }
            else
            {
                size = length;
            }
            var src = this.ToArray();
            temp = new byte[size];
            System.Buffer.BlockCopy(src, start, temp, 0, size);
            return temp;
        }

        #endregion

        #region RETRIEVAL
        public byte GetUInt8()
        {
            // Returns the byte at the cursor and then advances the cursor by one.
            return this[ptr++];
        }
        public SByte GetInt8()
        {
            return (sbyte)this[ptr++];
        }
        public Int16 GetInt16()
        {
            // Each call copies the whole list to an array, decodes two bytes at the cursor, and
            // then moves the cursor past them.
            var temp = BitConverter.ToInt16(this.ToArray(), ptr);
            ptr += sizeof(Int16);
            return temp;

        }

        public UInt16 GetUInt16()
        {
            var temp = BitConverter.ToUInt16(this.ToArray(), ptr);
            ptr += sizeof(UInt16);
            return temp;
        }

        public Int32 GetInt32()
        {
            var temp = BitConverter.ToInt32(this.ToArray(), ptr);
            ptr += sizeof(Int32);
            return temp;

        }

        public UInt32 GetUInt32()
        {
            var temp = BitConverter.ToUInt32(this.ToArray(), ptr);
            ptr += sizeof(UInt32);
            return temp;

        }
        public Int64 GetInt64()
        {
            var temp = BitConverter.ToInt64(this.ToArray(), ptr);
            ptr += sizeof(Int64);
            return temp;

        }

        public UInt64 GetUInt64()
        {
            var temp = BitConverter.ToUInt64(this.ToArray(), ptr);
            ptr += sizeof(UInt64);
            return temp;

        }

        public float GetFloat()
        {
            var temp = BitConverter.ToSingle(this.ToArray(), ptr);
            ptr += sizeof(float);
            return temp;
        }

        public double GetDouble()
        {
            var temp = BitConverter.ToDouble(this.ToArray(), ptr);
            ptr += sizeof(double);
            return temp;
        }

        public bool GetBool()
        {
            try
            {
                // Any nonzero byte reads as true. If the cursor is past the end the exception is
                // swallowed, false is returned and the cursor stays put.
                var temp = Convert.ToBoolean(this[ptr]);
                ptr++;
                return temp;
            }
            catch (Exception)
            {
                return false;
            }

        }

        public string GetString()
        {
            // Reads a NUL-terminated string, consuming bytes up to and including the first zero or
            // the last byte. With bytes 'A','B',0,'C' and cursor 0, the loop stops at i 3, returns
            // "AB" and leaves the cursor at 3. The next call returns "C" and, having reached
            // Count, resets the cursor to 0. The first byte is read before any bounds test, so the
            // cursor must be below Count.
            var start = ptr;
            var i = start;
            byte c = 0;
            do
            {
                c = this[i];
                i++;
            }
            while ((c != 0) && i < Count);

            var point = GetRange(ptr, i - ptr);
            ptr = i;
            if (ptr >= Count) ptr = 0;
            return Encoding.ASCII.GetString(point.ToArray()).Trim('\0');
        }


        public Int16 GetInt16(int location)
        {
            // Decodes at a fixed index and never moves the cursor, so it can be mixed freely with
            // the sequential reads.
            return BitConverter.ToInt16(this.ToArray(), location);

        }

        public UInt16 GetUInt16(int location)
        {
            return BitConverter.ToUInt16(this.ToArray(), location);
        }

        public Int32 GetInt32(int location)
        {
            return BitConverter.ToInt32(this.ToArray(), location);
        }

        public UInt32 GetUInt32(int location)
        {
            return BitConverter.ToUInt32(this.ToArray(), location);

        }
        public Int64 GetInt64(int location)
        {
            return BitConverter.ToInt64(this.ToArray(), location);

        }

        public UInt64 GetUInt64(int location)
        {
            return BitConverter.ToUInt64(this.ToArray(), location);
        }

        public float GetFloat(int location)
        {
            return BitConverter.ToSingle(this.ToArray(), location);
        }

        public double GetDouble(int location)
        {
            return BitConverter.ToDouble(this.ToArray(), location);
        }

        public bool GetBool(int location)
        {
            try
            {
                // A nonzero byte gives true, and an index outside the buffer gives false instead
                // of throwing.
                return Convert.ToBoolean(this[location]);
            }
            catch (Exception)
            {
                return false;
            }

        }
        #endregion
    }
}
