using System;

namespace ISerialMP
{
    public static class CRC
    {
        /// <summary>
        /// General bitwise CRC-32 with the given polynomial, MSB first
        /// </summary>
        public static UInt32 CRC32(byte[] data, uint poly, uint firstCRC)
        {
            uint crc = firstCRC;
            foreach (byte b in data)
            {
                crc ^= (uint)(b << 24);
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x80000000) != 0)
                        crc = (crc << 1) ^ poly;
                    else
                        crc = crc << 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Implements the CRC used for ETH packets. CRC-32
        /// </summary>
        public static uint CRC32_Ethernet(byte[] data, uint firstCRC)
        {
            return CRC32(data, 0x04C11DB7, firstCRC);
        }

        /// <summary>
        /// General bitwise CRC-16 with the given polynomial, MSB first
        /// </summary>
        public static UInt16 CRC16(byte[] data, ushort poly, ushort firstCRC)
        {
            UInt16 crc = firstCRC;

            for (int j = 0; j < data.Length; j++)
            {
                crc ^= (ushort)(data[j] << 8);
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) > 0)
                        crc = (ushort)((crc << 1) ^ poly);
                    else
                        crc <<= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Implements the CRC-16 CCITT (polynomial 0x1021)
        /// </summary>
        public static ushort CRC16_CCITT(byte[] data, ushort firstCRC)
        {
            return CRC16(data, 0x1021, firstCRC);
        }
    }
}
