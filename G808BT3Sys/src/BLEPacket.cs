/*
 * Decodes a 21-byte status payload into readings for two of eight tanks and formats any tank as a
 * readable status line. The first byte picks the tank pair, so one packet never fills all eight
 * slots. A longer-lived instance, such as one made by the serial-only constructor, is brought up
 * to date by passing each newly decoded packet to Update, which copies just that pair plus the
 * shared case-status flags. The TankNString properties call getTankStatusLine, which first rescans
 * every bar state to refresh the bootloader flag, then takes level, unit and exception text from
 * SBar.
 */
using System;
using System.Linq;
using System.Text;
using ISerialMP;

//All unpacking is done little endian, for the bit fields they are actually in reverse order but for our part they can be straight up.
namespace G808BT3Sys
{
    /// <summary>
    /// Every per-tank array holds eight slots. A packet with ID n writes only slots 2n and 2n+1 and
    /// leaves the other six at their defaults.
    /// </summary>
    public class BLEPacket
    {
        /// <summary>
        /// Interlock in the case status bits, on when logic-high.
        /// </summary>
        public bool RiseAlarm_Permit { get; protected set; }

        /// <summary>
        /// WarningAlarm bit in the case status bits.
        /// </summary>
        public bool WarningAlarm_Horn { get; protected set; }

        /// <summary>
        /// Only used by brine products, but true for all product types if bit is set.
        /// </summary>
        public bool warningAlarm_SS { get; protected set; }

        /// <summary>
        /// Returns the state of the PTO expected, or null when the device has no PTO.  The BLE interface cannot see if its actually in neutral and 
        /// will only overide the radio if the G808 sees it as in gear.   It can take up to 30 seconds for a packet to say if the device is in
        /// gear, its not instant as it will roll the bit over based on an averaging function, more likely its on average for a second and then off.
        /// Also BLEpackets are fairly small and really only want to say you can or cannot do something.
        /// </summary>
        public bool? PtoState { get; protected set; }

        /// <summary>
        /// if this packet was from a BLE connection and has any meaning;  The SSM radio doesn't need to change tanks
        /// </summary>
        public bool BLEFlag { get; protected set; }

        /// <summary>
        /// temperature alarm bit in case status
        /// </summary>
        public bool TemperatureAlarm { get; protected set; }
        
        /// <summary>
        /// true if the temperature should be shown in fahrenheit, otherwise celcius (the flag the settings write for °F);
        /// Temperature itself stays in celcius.  The firmware keeps track too.
        /// </summary>
        public bool Fahrenheit { get; protected set; }

        /// <summary>
        /// false if packet was from SSM.  Once a device is connected over BLE it never sends an invalid packet.
        /// This is always true for a BLE connection but stale other wise
        /// </summary>
        public bool IsValid { get; protected set; }

        /// <summary>
        /// Neither constructor nor Update sets this. The decoding constructor takes PTO presence
        /// from its haspto argument instead.
        /// </summary>
        public bool HasPto { get;  set; }

        /// <summary>
        /// the device uses the medium packet, which has the extended bit field length and the access for units. 
        /// </summary>        
        public bool IsExtended { get; protected set; } = false;

        /// <summary>
        /// Set when the packet ID is 1. IsExtended is set for ID 2, and ID 0 sets neither.
        /// </summary>
        public bool IsMedium { get; protected set; } = false;

        /// <summary>
        /// use to change vol units;  0 none, gal, kg, lb, L cb and other values;
        /// </summary>
        public byte[] VolUnits { get; protected set; } = new byte[8];

        /// <summary>
        /// liters
        /// </summary>
        public float[] Volume { get; protected set; } = new float[8];


        /// <summary>
        /// Floating point value. Range is [-40, 723], and is in Celsius.
        /// </summary>
        public float[] Temperature { get; protected set; } = new float[8];

        /// <summary>
        /// Centimeters actual
        /// </summary>
        public int[] Level { get; protected set; } = new int[8];

        /// <summary>
        /// Actually a 4-bit value storing an enum value representing state of the tank;
        /// -exception values, -ve numbers
        /// -6 no alarms no tank selected, -2 display blank, -1 not connected or unknown
        ///  0 All clear, 1 low level, 2 high level, 3 high temp
        /// </summary>
        public int[] BarState { get; protected set; } = new int[8] { -1, -1, -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// 0 actual, 1 TWA isa, 2 Vapor Density isa
        /// </summary>
        public int[] LevelMode { get; protected set; } = new int[8];
        

        
        /// <summary>
        /// Stays "-1" until a payload is decoded. After that it is the decimal text of the 19-bit
        /// serial field.
        /// </summary>
        public string Serial { get; protected set; } = "-1";

        /// <summary>
        /// The value -1 means no payload was decoded. Update relies on this to skip packets that
        /// carry no tank data.
        /// </summary>
        protected int packetId = -1;

        /// <summary>
        /// The first byte is the packet ID, it is removed while unpacking.
        /// </summary>
        /// <param name="data_">The payload, starting with the packet ID.</param>
        public BLEPacket(byte[] data_, bool haspto)
        {

            // A payload needs 21 bytes: the ID, two 4-byte floats, two 4-byte packed ints and a
            // 4-byte case status. The ID must be 0 to 3, since Volume.Length / 2 is 4. When
            // rejected, packetId stays -1, IsValid stays false and every BarState stays -1.
            if (data_.Length < 21 || data_[0] >= Volume.Length / 2) return;
            
            ByteBuffer data = new ByteBuffer(data_);
            // Example: an ID of 3 gives tankOffset 6, so this packet fills tanks 6 and 7.
            packetId = data[0];
            int tankOffset = packetId * 2;
            IsExtended = packetId == 2;
            IsMedium = packetId == 1;
                                                        
            //remove the packed ID
            data.RemoveAt(0); 

            // After the ID byte is removed, offsets count from the first payload byte. The two
            // volumes sit at offsets 0 and 4, the packed ints at 8 and 12, and the case status at
            // 16.
            float[] packed_floats = { data.GetFloat(0), data.GetFloat(4) };
            Volume[tankOffset] = packed_floats[0];
            Volume[tankOffset+1] = packed_floats[1];

            //now unpack the two packed ints
            int tempInts1 = data.GetInt32(8);
            int tempInts2 = data.GetInt32(12);
            // Level is the low 10 bits, 0 to 1023. Shifting by 11 skips bit 10, so bar state is
            // read from bits 11 to 14.
            int[] packed_ints = { (tempInts1 & 0x3FF), (tempInts2 & 0x3FF) };
            Level[tankOffset] = packed_ints[0];
            Level[tankOffset+1] = packed_ints[1];

            tempInts1 >>= 11;
            tempInts2 >>= 11;

            // Bar state is a 4-bit signed field. When bit 3 is set, OR-ing with -16 fills all the
            // upper bits. Example: raw 0xA becomes -6, 0xE becomes -2 and 0xF becomes -1, while 0
            // to 7 pass through unchanged.
            int[] packed_state = { tempInts1 & 0xF, tempInts2 & 0xF };
            //Type cast a 4-bit to a 32-bit two's complement value
            uint tempUint32;
            tempUint32 = (uint)packed_state[0];
            tempUint32 |= (uint)(Convert.ToBoolean(tempUint32 & 0x08) ? -16 : 0);
            BarState[tankOffset] = (int)tempUint32;
            tempUint32 = (uint)packed_state[1];
            tempUint32 |= (uint)(Convert.ToBoolean(tempUint32 & 0x08) ? -16 : 0);
            BarState[tankOffset+1] = (int)tempUint32;


            tempInts1 >>= 4;
            tempInts2 >>= 4;

            // Level mode is the 2 bits at positions 15 and 16, so it ranges from 0 to 3.
            int[] packed_lvlType = { tempInts1 & 3, tempInts2 & 3 };
            LevelMode[tankOffset] = packed_lvlType[0];
            LevelMode[tankOffset+1] = packed_lvlType[1];

            tempInts1 >>= 2;
            tempInts2 >>= 2;
            // After the total shift of 17, the 0x7FFF mask takes the 15-bit temperature from bits
            // 17 to 31. Only the first two of the eight slots are used.
            int[] packed_temps = { tempInts1 & 0x7FFF, tempInts2 & 0x7FFF, 0, 0, 0, 0, 0, 0 };

            tempUint32 = (uint)packed_temps[0];
            // Sign-extends from bit 14 by OR-ing in every bit from 15 upward. Example: raw 0x7C18
            // becomes -1000, which divides to -10.00.
            tempUint32 |= (uint)(Convert.ToBoolean(tempUint32 & 0x04000) ? -32768 : 0);
            packed_temps[0] = (int)tempUint32;
            tempUint32 = (uint)packed_temps[1];
            tempUint32 |= (uint)(Convert.ToBoolean(tempUint32 & 0x04000) ? -32768 : 0);
            packed_temps[1] = (int)tempUint32;
            // The field counts hundredths of a degree. Example: 2150 becomes 21.5.
            Temperature[tankOffset] = packed_temps[0] / 100.0f;
            Temperature[tankOffset+1] = packed_temps[1] / 100.0f;

            // the case status bits are little-endian as well
            int caseStatus = data.GetInt32(16);

            // ok, the serial number is only 19 bits - must be what you get when you chronically overload a microcontroller
            Serial = (caseStatus & 0x07FFFF).ToString();

            // Bit 19 holds the PTO state. It is read only when the caller says the device has a
            // PTO; otherwise the state is null.
            PtoState = haspto ? Convert.ToBoolean(caseStatus & 0x080000): null;

            // Bits 20 to 25 each map to one flag, in order: permit, horn, SS warning, BLE flag,
            // temperature alarm and the Celsius/Fahrenheit flag.
            RiseAlarm_Permit = Convert.ToBoolean(caseStatus & 0x00100000);
            WarningAlarm_Horn = Convert.ToBoolean(caseStatus & 0x00200000);
            warningAlarm_SS = Convert.ToBoolean(caseStatus & 0x00400000);
            BLEFlag = Convert.ToBoolean(caseStatus & 0x00800000);
            TemperatureAlarm = Convert.ToBoolean(caseStatus & 0x01000000);
            Fahrenheit = Convert.ToBoolean(caseStatus & 0x02000000);
            // Each tank's volume unit is 3 bits, 0 to 7: bits 26 to 28 for the first tank of the
            // pair and bits 29 to 31 for the second. The shift binds tighter than the mask.
            byte[] VolUnitsArray = {   (byte)(caseStatus >> 26 & 0x07), 
                                            (byte)(caseStatus >> 29 & 0x07), 
                                            0, 0, 0, 0, 0, 0 };
            VolUnits[tankOffset] = VolUnitsArray[0];
            VolUnits[tankOffset+1] = VolUnitsArray[1];
            // Set only after every field has been decoded. A rejected payload leaves it false.
            IsValid = true;            
        }
        /// <summary>
        /// Placeholder with no tank data. All eight bar states stay -1, so every tank line comes
        /// from SBar.GetExceptionString(-1) until Update merges a decoded packet.
        /// </summary>
        public BLEPacket(string serial) 
        {
            IsValid = false;
            Serial = serial;
        }            

        /// <summary>
        /// Merges a decoded packet into this instance. Only the two tank slots that p covers are
        /// overwritten, and the other tanks keep their last values.
        /// </summary>
        public void Update(BLEPacket p)
        {
            IsValid = p.IsValid;
            // A packet that failed to decode still copies its IsValid of false, but none of its
            // readings or flags.
            if (p.packetId > -1)
            {
                int tankOffset = p.packetId * 2;
                Volume[tankOffset] = p.Volume[tankOffset];
                Volume[tankOffset+1] = p.Volume[tankOffset+1];
                Level[tankOffset] = p.Level[tankOffset];
                Level[tankOffset+1] = p.Level[tankOffset+1];
                BarState[tankOffset] = p.BarState[tankOffset];
                BarState[tankOffset+1] = p.BarState[tankOffset+1];
                LevelMode[tankOffset] = p.LevelMode[tankOffset];
                LevelMode[tankOffset+1] = p.LevelMode[tankOffset+1];
                Temperature[tankOffset] = p.Temperature[tankOffset];
                Temperature[tankOffset+1] = p.Temperature[tankOffset+1];
                VolUnits[tankOffset] = p.VolUnits[tankOffset];
                VolUnits[tankOffset+1] = p.VolUnits[tankOffset+1];
                Serial = p.Serial;
                RiseAlarm_Permit = p.RiseAlarm_Permit;
                WarningAlarm_Horn = p.WarningAlarm_Horn;
                warningAlarm_SS = p.warningAlarm_SS;
                BLEFlag = p.BLEFlag;
                PtoState = p.PtoState;
                TemperatureAlarm = p.TemperatureAlarm;
                Fahrenheit = p.Fahrenheit;
                // These two flags can only switch on here, never off. Once any merged packet had
                // ID 1 or 2, the flag stays set until getTankStatusLine clears it.
                IsExtended = IsExtended == false ? p.IsExtended : IsExtended;
                IsMedium = IsMedium == false ? p.IsMedium : IsMedium;
            }
        }

        /// <summary>
        /// Each getter recomputes the line. Every read also refreshes IsNotInBootloader and may
        /// clear IsExtended and IsMedium.
        /// </summary>
        public string Tank0String { get { return getTankStatusLine(0); } }
        public string Tank1String { get { return getTankStatusLine(1); } }
        public string Tank2String { get { return getTankStatusLine(2); } }
        public string Tank3String { get { return getTankStatusLine(3); } }
        public string Tank4String { get { return getTankStatusLine(4); } }
        public string Tank5String { get { return getTankStatusLine(5); } }
        public string Tank6String { get { return getTankStatusLine(6); } }
        public string Tank7String { get { return getTankStatusLine(7); } }

        public bool IsNotInBootloader { get; protected set; }

        /// <summary>
        /// tank must be 0 to 7; other values go past the array bounds.
        /// </summary>
        public string getTankStatusLine(int tank)
        {
            // A bar state of -6 in any slot marks the whole device as in its bootloader. The scan
            // runs on every call, so the flags follow the current BarState values.
            bool inBootloader = false;
                for (int t = 0; t < BarState.Length; t++)
                {
                    inBootloader |= BarState[t] == (int)SBar.State.Bootloader;
                }

                IsNotInBootloader = !inBootloader;
                IsExtended = IsExtended && IsNotInBootloader;
                IsMedium = IsMedium && IsNotInBootloader;

            // States 0 and above produce a full reading. Negative states produce only the
            // exception text from SBar.
            if (BarState[tank] > -1)
            {
                StringBuilder res = new StringBuilder();
                res.Append(Volume[tank].ToString("0.000"));
                res.Append(" ");
                // The 3-bit unit code is cast straight to SBar.VolumeUnits, and the line shows
                // that enum value's name.
                res.Append((((SBar.VolumeUnits)VolUnits[tank])).ToString());
                res.Append(" (");
                res.Append(SBar.GetLevelString(Level[tank], LevelMode[tank], BarState[tank]));
                res.Append(")");

                // Temperature is appended only for states 0 and 3. Low- and high-level states show
                // volume and level only.
                if (BarState[tank] == 0 || BarState[tank] == 3)
                {
                    float tempInDisplayedSystem = Temperature[tank];
                    if (Fahrenheit)
                    {
                        // When the flag is set, the stored Celsius value is converted and labelled
                        // °F. Example: 21.5 becomes 70.70 °F. When the flag is clear, the value is
                        // shown unchanged with °C.
                        tempInDisplayedSystem = tempInDisplayedSystem * 1.8f + 32.0f;
                    }
                    res.Append(" ");
                    res.Append(tempInDisplayedSystem.ToString("0.00"));
                    res.Append(Fahrenheit == true ? " °F" : " °C");
                }
                return res.ToString();
            }
            // Covers every negative state, including -1 for a tank that has never been filled.
            return SBar.GetExceptionString(BarState[tank]);
        }
    }
}
