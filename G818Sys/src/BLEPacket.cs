/*
 * Decodes a 16-byte device status payload into level, volume, temperature, input states and status
 * flags. It also turns the stored unit codes into display text. FillBLEPacket sets the properties,
 * and the two string methods read whatever the last fill left.
 */
using System;
using System.Collections.Generic;
using ISerialMP;
using G818Cal;
namespace G818Sys
{
	public class BLEPacket
	{
		protected static readonly string[] v_strings = { " Bbls", " US Gal", " m3", " L", " US Pints", " Gal", " Pints", " Custom" };
		private static readonly string[] TUnits = { " °C", " °F", " °K" };
		private static readonly float fahrenheitFactor = 1.8f;

		public int Level { get; set; }
		public float Volume { get; set; }
		public float Temperature { get; set; }
		public int in4to20 { get; set; }
		public bool Permit { get; set; }
		public int TemperatureSelection { get; set; }
		public bool TemperatureStable { get; set; }
		public bool Beacon { get; set; }
		public bool Horn { get; set; }
		public bool CR232State { get; set; }
		public int TemperatureUnit { get; set; }
		public string LevelStr { get; set; } = "";
		public List<InputState> Inputs { get; set; } = new List<InputState>();
		public VolumeUnits VolumeUnitsx { get; set; } = VolumeUnits.L;
		public string Serial { get; set; } = string.Empty;
		public InputState PTO { get; set; } = InputState.Disabled;

		public string GetVolumeUnitsString()
		{
			int unit = (int)VolumeUnitsx;
			if (unit >= v_strings.Length) unit = 0;
			return v_strings[unit];
		}

		public bool FillBLEPacket(byte[] data)
		{
			// Fields are read in order: input bits (2 bytes), level (2), volume (4), temperature
			// (2), analog word (2) and status word (4). A shorter array returns false and changes
			// nothing.
			if (data.Length < 16)
				return false;

			ByteBuffer buffer = new ByteBuffer(data);
			ushort inputBits = buffer.GetUInt16();
			for (int shift = 0; shift < 16; shift += 2)
			{
				// Eight 2-bit input states are read, lowest pair first; each call appends to
				// Inputs without clearing it.
				Inputs.Add((InputState)(inputBits >> shift & 3));
			}
			Level = buffer.GetInt16();
			Volume = buffer.GetFloat();
			// The field counts hundredths of a degree: 2150 becomes 21.5.
			Temperature = buffer.GetInt16() / 100f;

			ushort analog = buffer.GetUInt16();
			in4to20 = analog & 0x0FFF;
			VolumeUnitsx = (VolumeUnits)(analog >> 12 & 7);
			Permit = Convert.ToBoolean(analog & 0x8000);

			uint status = buffer.GetUInt32();
			uint serialNumber = status & 0xFFFFF;
			// The serial is the low 20 bits, padded to six digits: 1234 gives 818-Plex-001234.
			Serial = "818-Plex-" + serialNumber.ToString("D6");
			PTO = (InputState)(status >> 20 & 3);
			TemperatureSelection = (int)(status >> 22 & 3);
			TemperatureStable = Convert.ToBoolean(status >> 24 & 1);
			Beacon = Convert.ToBoolean(status >> 25 & 1);
			CR232State = Convert.ToBoolean(status >> 26 & 1);
			Horn = Convert.ToBoolean(status >> 27 & 1);
			TemperatureUnit = (int)(status >> 28 & 3);
			return true;
		}

		public string GetTemperatureString()
		{
			int unit = TemperatureUnit;
			// Codes 3 and up fall back to index 0 of TUnits, the °C label.
			if (unit >= TUnits.Length) unit = 0;
			float value = Temperature;
			if (unit == (int)TemperatureUnits.Fahrenheit)
				value = value * fahrenheitFactor + 32f;
			else if (unit == (int)TemperatureUnits.Kelvin)
				value += 273.15f;
			return value.ToString("0.00") + TUnits[unit];
		}
	}
}
