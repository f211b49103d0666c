/*
 * Computes CRC-32 checksums bit by bit, most significant bit first, with no reflection and no
 * final XOR.
 */
using System.Runtime.CompilerServices;

namespace G808BT3Sys
{
    public static class Util
    {
        /// <summary>
        /// Passing an earlier result as firstCRC continues the checksum over more data; empty data
        /// returns firstCRC unchanged.
        /// </summary>
        public static uint CRC32(byte[] data, uint poly, uint firstCRC)
        {
            uint result = firstCRC;

            foreach (byte b in data)
            {
                result = result ^ ((uint)(b) << 24);
                for (int i = 0; i < 8; i++)
                {
                    if ((result & 0x80000000) != 0)
                    {
                        result = ((result << 1) ^ poly);
                    }
                    else
                    {
                        result = (result << 1);
                    }
                }
            }
            return result;
        }

        public static uint CRC32_Ethernet(byte[] data, uint firstCRC)
        {
            return CRC32(data, 0x4c11db7, firstCRC);
        }

        public static uint CRC32_Ethernet(byte[] data)
        {
            // Starts from all ones.
            return CRC32_Ethernet(data, 0xFFFFFFFF);
        }
    }
}
