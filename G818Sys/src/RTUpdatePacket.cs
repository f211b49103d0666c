/*
 * Decodes a real-time update packet that shares the BasicLogEvent clock and temperature layout but
 * adds optional volume limits and a log count after byte 32. Each optional field keeps -1 when the
 * packet is too short to carry it.
 */
using System;
using System.IO;
using ISerialMP;
namespace G818Sys
{
	public class RTUpdatePacket : BasicLogEvent
	{
		public float RT_WarningVolume { get; protected set; } = -1f;
		public float RT_ResetVolume { get; protected set; } = -1f;
		public float RT_ShutdownVolume { get; protected set; } = -1f;
		public int AvailableLogs { get; protected set; } = -1;
		public string SerialVersionString { get; set; } = "";

		/// <summary>
		/// Uses the protected base constructor, so the Level text and EventDescriptor are not
		/// decoded here.
		/// </summary>
		public RTUpdatePacket(byte[] data)
		{
			if (data.Length < 32)
				throw new InvalidDataException("Status Packet constructing byte arrary is less than 32 bytes");

			FillBLEPacket(data);

			ByteBuffer timeBuffer = new ByteBuffer(data, 16, 16);
			ulong clock = timeBuffer.GetUInt64();
			int seconds = fromBCD(clock & 0x7F);
			clock >>= 7;
			int minutes = fromBCD(clock & 0x7F);
			clock >>= 7;
			int hours = fromBCD(clock & 0x3F);
			clock >>= 6;
			int month = fromBCD(clock & 0x1F);
			clock >>= 5;
			int day = fromBCD(clock & 0x3F);
			// Skips 10 bits in one step, so the year comes from bit 35 as in BasicLogEvent.
			clock >>= 10;
			int year = fromBCD(clock & 0x1FF);
			RTC = new DateTime(year + 2000, month, day, hours, minutes, seconds, DateTimeKind.Utc).ToLocalTime();

			for (int k = 0; k < 4; ++k)
			{
				Temperatures.Add(timeBuffer.GetInt16() / 100f);
			}

			if (data.Length >= 44)
			{
				// Offsets are relative to byte 32: floats at 32, 36 and 40 need 44 bytes, and the
				// count at 44 needs 46.
				ByteBuffer limits = new ByteBuffer(data, 32, data.Length - 32);
				RT_WarningVolume = limits.GetFloat(0);
				RT_ResetVolume = limits.GetFloat(4);
				RT_ShutdownVolume = limits.GetFloat(8);
				if (data.Length >= 46)
				{
					AvailableLogs = limits.GetUInt16(12);
				}
			}
		}
	}
}
