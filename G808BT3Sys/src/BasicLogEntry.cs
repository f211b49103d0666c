/*
 * Decodes one fixed 16-byte log record that holds an event and readings for two tanks, and exposes
 * it as bindable display strings and a CSV row. Deserialize fills the public arrays, each holding
 * two tanks at index 0 and 1. Every formatted property reads those arrays back through
 * getTankString, getStampString and getEventString. Temperature display follows the static
 * isFahrenheit flag shared by all entries, not the per-entry TempUnit bit. Selection changes raise
 * PropertyChanged so a list view can track IsSelected and NotSelected together.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using G808Cal;

namespace G808BT3Sys
{
    public class BasicLogEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Seconds counted from the Epoch field, read little-endian from the first four bytes of
        /// the record.
        /// </summary>
        public uint Timestamp;
        public EventDescriptor Event;
        public byte TempUnit;
        public byte Pto;
        public bool[] RiseAlarm = new bool[2];
        public bool[] WarningAlarm = new bool[2];
        public bool[] OverflowAlarm = new bool[2];
        public bool[] TemperatureAlarm = new bool[2];
      
        /// <summary>
        /// Raw temperature in hundredths of a degree Celsius. The display paths divide it by 100
        /// and convert it when isFahrenheit is set. They print it only when the raw value is above
        /// -6000; otherwise they print nothing or N/A.
        /// </summary>
        public short[] Temperature = new short[2];
        public VolumeUnits[] VolumeUnits = new VolumeUnits[2];
        public byte[] TankIds = new byte[2];
        public BarLogMode[] TankState = new BarLogMode[2];

        /// <summary>
        /// Already scaled for display: Deserialize divides the raw 16-bit count by 100, so the
        /// largest storable value is 65535 / 100 = 655.35.
        /// </summary>
        public float[] Volume = new float[2];
        /// <summary>
        /// Column names for GetCSV: the date and event, then the same seven columns for each tank,
        /// sixteen in all, in the order GetCSV writes them.
        /// </summary>
        public static readonly string Header = "Date,Event,TankID,Volume,Temperature,Rise,Warning,Overflow,TemperatureAlarm,TankID,Volume,Temperature,Rise,Warning,Overflow,TemperatureAlarm";
        /// <summary>
        /// Shared by every entry; the HasPto instance property exposes it so per-row bindings can
        /// reach it.
        /// </summary>
        public static bool hasPto = false;
        public bool HasPto { get { return hasPto; } }
        /// <summary>
        /// Shared by every entry and used for every temperature string, independent of each entry's
        /// decoded TempUnit.
        /// </summary>
        public static bool isFahrenheit = true;

        private bool isSelected;

        public string StampLabel
        {
            get
            { return getStampString(); }
        }

        public bool RiseTank1
        {
            get
            { return RiseAlarm[0]; }
        }
        
        public bool RiseTank2
        {
            get
            { return RiseAlarm[1]; }
        }

        public bool WarningTank1
        {
            get
            { return WarningAlarm[0]; }
        }

        public bool WarningTank2
        {
            get
            { return WarningAlarm[1]; }
        }
        
        public bool OverflowTank1
        {
            get
            { return OverflowAlarm[0]; }
        }
        public bool OverflowTank2
        {
            get
            { return OverflowAlarm[1]; }
        }
        
        public bool TemperatureTank1
        {
            get
            { return TemperatureAlarm[0]; }
        }
        public bool TemperatureTank2
        {
            get
            { return TemperatureAlarm[1]; }
        }


        public string Tank1String
        {
            get
            { return getTankString(0); }
        }


        public string Tank2String
        {
            get
            { return getTankString(1); }
        }


        public string Tank1Label
        {
            get
            {
                return string.Format("Tank {0}", TankIds[0] + 1);
            }
        }

        public string Tank2Label
        {
            get
            {
                return string.Format("Tank {0}", TankIds[1] + 1);
            }
        }

        protected string getTankString(int idx)
        {
            StringBuilder builder = new StringBuilder();
            // Only an OK tank shows a reading; any other state prints the state's enum name
            // instead.
            if (TankState[idx] == BarLogMode.OK)
            {
                // The volume uses the float's default formatting here, unlike the fixed two
                // decimals in GetCSV.
                builder.Append(Volume[idx]);
                builder.Append(" ");
                builder.Append(VolumeUnits[idx].ToString());
                if (Temperature[idx] > -6000)
                {
                    builder.Append(" / ");
                    // Example: raw 2150 gives 21.50 °C, or 21.5 × 1.8 + 32 = 70.70 °F.
                    float temp = Temperature[idx] / 100.0f;
                    if (isFahrenheit)
                    {
                        temp = (temp * 1.8f) + 32;
                    }
                    builder.Append(temp.ToString("0.00 "));
                    builder.Append(!isFahrenheit ? "°C" : "°F");
                }
            }
            else
            { 
                builder.Append(TankState[idx].ToString()); 
            }
            return builder.ToString();
        }

        public string EventLabel
        {
            get
            { return getEventString(); }
        }

        public bool NotSelected
        {
            get
            { return !isSelected; }
        }
        public bool IsSelected
        {
            get { return isSelected; }
            set 
            {
                if (isSelected != value)
                { 
                    isSelected = value;
                    // NotSelected is derived from the same field, so both names are raised. They
                    // are raised only when the value really changes.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NotSelected"));
                }
            }
        }

        private static readonly DateTime Epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
 
        public static BasicLogEntry Deserialize(ReadOnlySpan<byte> buffer)
        {
            // The layout is fixed: timestamp 4 bytes, alarm flags 1, event byte 1, tank info 2,
            // two temperatures of 2 each, and two volumes of 2 each.
            if (buffer.Length != 16)
            {
                throw new ArgumentException("Buffer must be exactly 16 bytes.");
            }
            
            BasicLogEntry entry = new BasicLogEntry();
            int offset = 0;

            // Every multi-byte field is little-endian. C# evaluates operands left to right, so
            // each offset++ reads the next byte in order.
            entry.Timestamp = (uint)(buffer[offset++] |
                                     buffer[offset++] << 8 |
                                     buffer[offset++] << 16 |
                                     buffer[offset++] << 24);

            // One bit per alarm and tank: even bits belong to tank 1 and odd bits to tank 2.
            byte temp = buffer[offset++];
            
            entry.RiseAlarm[0] = (temp & (1 << 0)) != 0; //0x01
            entry.RiseAlarm[1] = (temp & (1 << 1)) != 0; //0x02
            entry.WarningAlarm[0] = (temp & (1 << 2)) != 0; //0x04
            entry.WarningAlarm[1] = (temp & (1 << 3)) != 0; //0x08

            entry.OverflowAlarm[0] = (temp & (1 << 4)) != 0; //0x10
            entry.OverflowAlarm[1] = (temp & (1 << 5)) != 0; //0x20
            entry.TemperatureAlarm[0] = (temp & (1 << 6)) != 0; //0x40
            entry.TemperatureAlarm[1] = (temp & (1 << 7)) != 0; //0x80


            temp = buffer[offset++];
            // Bits 0-4 give the event, bit 5 the temperature unit and bit 6 the PTO flag; bit 7 is
            // not read.
            entry.Event =  (EventDescriptor)(temp & 31); //Event is 5 bits  
            entry.TempUnit= (byte)((temp >> 5) & 1);
            entry.Pto = (byte)((temp >> 6) & 1);
           
            temp = buffer[offset++];
            //Extended Tank Info
            byte xTemp = buffer[offset++];
            entry.TankIds[0] = (byte)(temp & 7);            //3bits
            entry.TankIds[1] = (byte)((temp >> 3) & 7);     //3bits
            // Each 3-bit unit code is split across two bytes: the low two bits come from xTemp,
            // and the high bit comes from bit 6 or 7 of the tank byte. Example: temp 0x40 and
            // xTemp 0x01 give 1 | 4 = 5 for tank 1.
            entry.VolumeUnits[0] = (VolumeUnits)((xTemp & 3) | (((temp >> 6) & 1) << 2));           //3 bits
            entry.VolumeUnits[1] = (VolumeUnits)(((xTemp >> 2) & 3) | (((temp >> 7) & 1) << 2));    //3 bits

            entry.TankState[0] = (BarLogMode)((xTemp >> 4) & 3);        //2 bits
            entry.TankState[1] = (BarLogMode)((xTemp >> 6) & 3);        //2 bits
           
            //Temperature
            temp = buffer[offset++];
            // The two bytes form a signed 16-bit value, so readings below zero arrive as negative
            // shorts.
            entry.Temperature[0] = (short)((temp | ((buffer[offset++])<<8)));

            temp = buffer[offset++];
            entry.Temperature[1] = (short)((temp | ((buffer[offset++]) << 8)));

            //Volume
            ushort volume = (ushort)((buffer[offset++]) | ((buffer[offset++]) << 8));
            ushort volume2 = (ushort)((buffer[offset++]) | ((buffer[offset++]) << 8));

            // Example: bytes 0x39 0x30 give 0x3039 = 12345, stored as 123.45.
            entry.Volume[0] = volume / 100.0f;
            entry.Volume[1] = volume2 / 100.0f;

            return entry;
        }

 



        protected string getStampString()
        {
            // The seconds are counted from the UTC Epoch, then shown in the machine's local time
            // zone.
            DateTime stampTime = Epoch.AddSeconds(Timestamp).ToLocalTime();
            return stampTime.ToString("dd-MM-yyyy HH:mm");
        }

        protected string getEventString()
        {
            // The 5-bit field allows codes up to 31; every code of 15 and above prints Undefined.
            if ((int)Event >= 15)
            {
                return "Undefined";
            }
            return Event.ToString();
        }

        public string GetCSV()
        {
            StringBuilder builder = new StringBuilder();
            DateTime stampTime = Epoch.AddSeconds(Timestamp).ToLocalTime();
            // The (z) specifier adds the local UTC offset in hours to the date column.
            builder.AppendLine(stampTime.ToString("dd-MM-yyyy HH:mm (z)"));
            builder.AppendLine(getEventString());
            // Tank ids are stored from zero and shown from one, so id 0 prints as 1.
            builder.AppendLine((TankIds[0] + 1).ToString());
            builder.AppendLine(string.Format("{0} {1}", Volume[0].ToString("0.00"), VolumeUnits[0].ToString()));
            if (Temperature[0] > -6000)
            {
                float temp = Temperature[0] / 100.0f;
                if (isFahrenheit)
                {
                    temp = (temp * 1.8f) + 32;
                }
                builder.AppendLine(string.Format("{0} {1}", temp.ToString("0.00"), !isFahrenheit ? "C" : "F"));
            }
            else
            {
                builder.AppendLine("N/A");
            }
            builder.AppendLine(RiseAlarm[0] == false ? "Ok" : "Tripped");
            builder.AppendLine(WarningAlarm[0] == false ? "Ok" : "Tripped");
            builder.AppendLine(OverflowAlarm[0] == false ? "Ok" : "Tripped");
            builder.AppendLine(TemperatureAlarm[0] == false ? "Ok" : "Tripped");
            builder.AppendLine((TankIds[1] + 1).ToString());
            builder.AppendLine(string.Format("{0} {1}", Volume[1].ToString("0.00"), VolumeUnits[1].ToString()));
            if (Temperature[1] > -6000)
            {
                float temp = Temperature[1] / 100.0f;
                if (isFahrenheit)
                {
                    temp = (temp * 1.8f) + 32;
                }
                builder.AppendLine(string.Format("{0} {1}", temp.ToString("0.00"), !isFahrenheit ? "C" : "F"));
            }
            else
            {
                builder.AppendLine("N/A");
            }
            builder.AppendLine(RiseAlarm[1] == false ? "Ok" : "Tripped");
            builder.AppendLine(WarningAlarm[1] == false ? "Ok" : "Tripped");
            builder.AppendLine(OverflowAlarm[1] == false ? "Ok" : "Tripped");
            // This last field uses Append rather than AppendLine, so the row ends without a
            // trailing comma.
            builder.Append(TemperatureAlarm[1] == false ? "Ok" : "Tripped");

            // Each line break becomes a comma, turning the sixteen lines into one row in Header's
            // column order.
            return builder.ToString().ReplaceLineEndings(",");
        }
    }
}
