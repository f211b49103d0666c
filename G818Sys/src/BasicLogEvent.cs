/*
 * Decodes a device log event from a packet of at least 32 bytes. FillBLEPacket supplies the base
 * fields, and the level becomes display text. Bytes 16 to 31 yield a BCD-coded clock word, an
 * event code and four temperatures, and ToString renders the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ISerialMP;
namespace G818Sys
{
	public class BasicLogEvent : BLEPacket
	{
		public DateTime RTC { get; set; } = DateTime.Now;
		public List<float> Temperatures { get; set; } = new List<float>();
		public EventDescriptor EventDescriptor { get; set; }

		/// <summary>
		/// Lets subclasses do their own decoding without running the parsing constructor.
		/// </summary>
		protected BasicLogEvent() { }

		public BasicLogEvent(byte[] data)
		{
			if (data.Length < 32)
				throw new InvalidDataException("Status Packet constructing byte arrary is less than 32 bytes");

			FillBLEPacket(data);
			if (Level > -1)
			{
				// Non-negative levels are in quarter units, so a Level of 10 shows as 2.50;
				// negative values are sentinel codes.
				decimal level = (decimal)Level / 4;
				LevelStr = level.ToString("0.00");
			}
			else
			{
				switch (Level)
				{
					case -1: LevelStr = "NoL"; break;
					case -2: LevelStr = "BadL"; break;
					case -3: LevelStr = "Sun"; break;
					default: LevelStr = "Unknown"; break;
				}
			}

			// Bytes 16 to 31 hold an 8-byte packed clock word followed by four 16-bit
			// temperatures.
			ByteBuffer buffer = new ByteBuffer(data, 16, 16);
			ulong clock = buffer.GetUInt64();
			// Fields are packed from the low bit up: seconds at bit 0, minutes at 7, hours at 14,
			// month at 20 and day at 25, then year at 35 after a 10-bit step and the event code at
			// 49.
			int seconds = fromBCD(clock & 0x7F);
			clock >>= 7;
			int minutes = fromBCD(clock & 0x7F);
			clock >>= 7;
			int hours = fromBCD(clock & 0x3F);
			clock >>= 6;
			int month = fromBCD(clock & 0x1F);
			clock >>= 5;
			int day = fromBCD(clock & 0x3F);
			clock >>= 7;
			clock >>= 3;
			int year = fromBCD(clock & 0x1FF);
			// The clock is UTC; an impossible date such as month 0 makes the DateTime constructor
			// throw.
			RTC = new DateTime(year + 2000, month, day, hours, minutes, seconds, DateTimeKind.Utc).ToLocalTime();
			clock >>= 14;
			EventDescriptor = (EventDescriptor)(clock & 0x3F);

			for (int k = 0; k < 4; ++k)
			{
				// Values are in hundredths, so 2345 becomes 23.45.
				Temperatures.Add(buffer.GetInt16() / 100f);
			}
		}

		protected int fromBCD(ulong bcd)
		{
			// Reads only the low byte as two BCD digits, so 0x59 gives 59; higher bits are
			// ignored.
			int units = (int)(bcd & 0x0F);
			int tens = (int)((bcd >> 4) & 0x0F);
			return units + tens * 10;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (var input in Inputs)
			{
				sb.Append(input.ToString() + Environment.NewLine);
			}
			sb.Append("Temperature = " + Temperature.ToString("0.00") + Environment.NewLine);
			for (int k = 0; k < Temperatures.Count; ++k)
			{
				sb.Append("Temperature " + k.ToString() + " = " + Temperatures[k].ToString("0.00") + Environment.NewLine);
			}
			sb.Append(RTC.ToString() + Environment.NewLine);
			return sb.ToString();
		}
	}
}
