/*
 * Parses a live status packet from a ByteBuffer into tank volumes, alarm flags and the selected
 * tank's bar readings, then turns those values into display strings. RTPacketV1 reads every field
 * in one pass in its constructor, so its read order must match the packet layout exactly. Its
 * string methods then hand the stored mode and bar state to SBar. SBar holds the lookup tables and
 * conversions that decide whether an installed bar matches the calibration mode, how raw level
 * counts become a decimal figure, and which text names a negative exception code.
 */
using ISerialMP;
using G808Cal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace G808BT3Sys
{
    public class RTPacketV1
    {
        /// <summary>
        /// Number of per-tank entries read from the buffer. It is given by the caller, not read
        /// from the packet.
        /// </summary>
        public int Channels { get; protected set; }
        public float ResetVolume { get; protected set; }
        public float WarningVolume { get; protected set; }
        public float OverflowVolume { get; protected set; }
        public int AlarmTemperatureSelected { get; protected set; }
        public int SelectedTankRemote { get; protected set; }
        public float[] Volume { get; protected set; }
        public int Level_Selected { get; protected set; }
        /// <summary>
        /// Stays -1 when the trailing raw level cannot be read.
        /// </summary>
        public int RawLevel_Selected { get; protected set; } = -1;
        public int Temperature_Selected { get; protected set; }
        public int[] BarState { get; protected set; }
        public bool[] BarMismatch { get; protected set; }
        public int BarState_Selected { get; protected set; }
        public int LevelMode_Selected { get; protected set; }
        public int[] VolumeUnits { get; protected set; }
        public bool Fahrenheit { get; protected set; }
        public bool RiseAlarm_SS { get; protected set; }
        public bool WarningAlarm_Horn { get; protected set; }
        public bool OverflowAlarm_SS { get; protected set; }

        public bool RiseAlarm_SS_Selected { get; protected set; }
        public bool WarningAlarm_Horn_Selected { get; protected set; }
        public bool OverflowAlarm_SS_Selected { get; protected set; }

        public bool TemperatureAlarm_SS { get; protected set; }
        public bool TemperatureAlarm_SS_Selected { get; protected set; }

        public bool PtoState { get; protected set; }
        public int AvailableLogs { get; protected set; }

        /// <summary>
        /// Reads in a fixed order: three floats, a flags byte, an alarm byte and the log count.
        /// Next come the selected tank's level, temperature and bar state, then a float and a byte
        /// per channel, and finally an optional raw level.
        /// </summary>
        public RTPacketV1(ByteBuffer b, int channels)
        {
            ResetVolume = b.GetFloat();
            WarningVolume = b.GetFloat();
            OverflowVolume = b.GetFloat();

            // Bit 7 is the Fahrenheit flag, bit 6 the PTO state, and bits 0-5 the selected tank
            // index, 0 to 63.
            byte dataByte1 = b.GetUInt8();
            Fahrenheit = Convert.ToBoolean((dataByte1 & 128));
            PtoState = Convert.ToBoolean((dataByte1 & 64));
            SelectedTankRemote = dataByte1 & 63;

            byte dataByte4 = b.GetUInt8();
            // The buffer is consumed in wire order, so this read must come right after the alarm
            // byte even though that byte is decoded afterwards; moving it would shift every later
            // field.
            AvailableLogs = b.GetUInt16();
            // The low nibble holds the four alarm states; the high nibble holds the same four
            // alarms for the selected tank.
            RiseAlarm_SS = Convert.ToBoolean((dataByte4 & 1));
            WarningAlarm_Horn = Convert.ToBoolean((dataByte4 & 2));
            OverflowAlarm_SS = Convert.ToBoolean((dataByte4 & 4));
            TemperatureAlarm_SS = Convert.ToBoolean((dataByte4 & 8));

            RiseAlarm_SS_Selected = Convert.ToBoolean((dataByte4 & 16));
            WarningAlarm_Horn_Selected = Convert.ToBoolean((dataByte4 & 32));
            OverflowAlarm_SS_Selected = Convert.ToBoolean((dataByte4 & 64));
            TemperatureAlarm_SS_Selected = Convert.ToBoolean((dataByte4 & 128));

            Channels = channels;

            Volume = new float[channels];
            BarState = new int[channels];
            int[] Mode = new int[channels];
            VolumeUnits = new int[channels];
            BarMismatch = new bool[channels];
            Level_Selected = b.GetUInt16();
            Temperature_Selected = b.GetInt16();
            BarState_Selected = b.GetUInt8();
            for (int i = 0; i < Channels; i++)
            {
                float volume = b.GetFloat();
                // A volume of -1 or below is an exception code, and its integer part goes into
                // BarState. Example: -5.0 gives -5, which GetExceptionString shows as NoCal.
                // Otherwise BarState stays 0, which the formatters treat as a valid reading.
                if (volume > -1)
                {
                    Volume[i] = volume;
                }
                else
                {
                    Volume[i] = volume;
                    BarState[i] = (int)volume;
                }

                byte dataByte2 = b.GetUInt8();
                // Bits 0-1 hold the calibration mode. Bit 2 is stored inverted, so a clear bit
                // marks a mismatch. Bits 4-7 hold the unit code.
                Mode[i] = (dataByte2 & 3);                  //modes (0-3)
                BarMismatch[i] = !Convert.ToBoolean((dataByte2 >> 2) & 1); //ignore calibration request (2)
                VolumeUnits[i] = ((dataByte2 >> 4) & 15);   //volume Unit (4-7)
           
            }

            // If reading the raw level throws ArgumentException, the field keeps -1 and
            // construction still succeeds.
            try
            {
                RawLevel_Selected = b.GetUInt16();


            }catch (ArgumentException)
            { }


            // SelectedTankRemote must be below channels; otherwise this index throws
            // IndexOutOfRangeException.
            LevelMode_Selected = Mode[SelectedTankRemote];
        }

        /// <summary>
        /// Formats the volume with bar state as needed
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        public string GetVolumeString(float volume, int channel)
        {
            // Only indexes below Channels are formatted; any other index gets a fixed error text.
            if (channel < Channels)
            {
                // A non-negative BarState is a valid reading. Example: 12.5 with unit code 1 gives
                // 12.500 us_gal.
                if (BarState[channel] > -1)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append(volume.ToString("0.000"));
                    builder.Append(" ");
                    // The cast to the SBar enum prints the unit's name. Codes 8-15, which the
                    // 4-bit field allows, have no name and print as the number.
                    builder.Append((SBar.VolumeUnits)VolumeUnits[channel]);
                    return builder.ToString();
                }
                else
                {
                    return SBar.GetExceptionString(BarState[channel]);
                }
            }
            return "Bad Channel";
        }

        public string GetVolumeStringWithoutBarState(float volume, int channel)
        {
            // Reads Level_Selected as a mode, rather than the channel's BarState, to choose
            // between the volume text and the exception text.
            SBar.Mode mode = (SBar.Mode)Level_Selected;
            if (channel < Channels)
            {
                if (mode >= SBar.Mode.Tenth)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append(volume.ToString("0.000"));
                    builder.Append(" ");
                    builder.Append((SBar.VolumeUnits)VolumeUnits[channel]);
                    return builder.ToString();
                }
                else
                {
                    return SBar.GetExceptionString(BarState[channel]);
                }
            }
            return "Bad Channel";
        }

        public string GetLevelStringWithoutBarState(int counts, int channel)
        {
            string result = "";
            SBar.Mode mode = (SBar.Mode)LevelMode_Selected;

            // Formats the counts as if the installed bar were the one the selected calibration
            // mode expects, so no mismatch is reported. Example: Tenth mode expects HX_XD, which
            // maps to HX, so 50 counts give 5.00 followed by a double quote. A mode with no entry
            // in Modes leaves the result empty.
            if (SBar.Modes.TryGetValue(mode, out SBar.State expectedState))
            {
                result = SBar.GetLevelString(counts, (int)mode, (int)expectedState);
            }

            return result;

        }

        public string GetExtendedInformationStringX(int channel)
        {
             
            if (channel < Channels)
            {
                if (BarState[channel] > -1)
                {
                    
                    // On a match, this builds the same text as GetExtendedInformationString. On a
                    // mismatch, it reports the expected and installed bar instead of a level.
                    bool isMatch = SBar.BarMatchesCalibration(LevelMode_Selected, BarState_Selected);

                    var builder = new StringBuilder();

                    SBar.State state = (SBar.State)BarState_Selected;

                    if (isMatch)
                    {

                        builder.Append(string.Format("[Tank {0}] ", channel+1));
                        builder.Append(Volume[channel].ToString("0.00"));
                        builder.Append(" ");
                        builder.Append((SBar.VolumeUnits)VolumeUnits[channel]);
                        builder.Append(" (");
                        builder.Append(SBar.GetLevelString(Level_Selected, LevelMode_Selected, BarState_Selected));

                        if (isMatch)
                        {
                            builder.Append("/");
                            builder.Append(SBar.GetLevelString(RawLevel_Selected, LevelMode_Selected, BarState_Selected));
                        }

                        builder.Append(")");

                        if (state == SBar.State.TX || state == SBar.State.TE)
                        {
                            float t = (Temperature_Selected / 100.0f);
                            if (Fahrenheit)
                            {
                                t = (t * 1.8f) + 32;
                            }
                            builder.Append(" ");
                            builder.Append(t.ToString("0.00"));
                            builder.Append(Fahrenheit ? " °F" : " °C");
                        }
                    }
                    else
                    {

                        string expected = "Unknown";
                        float level = Volume[channel];

                        // The channel's Volume is read as a code here: exactly 0, 1, 2 or 3 names
                        // the expected bar, and any other value leaves Unknown.
                        switch(level)
                        {                            
                            case 0.0f:
                                expected = "HX";
                                break;
                            case 1.0f:
                                expected = "XD";
                                break;
                            case 2.0f:
                                expected = "TX_TE";
                                break;
                            case 3.0f:
                                expected = "X";
                                break;
                        }

                        // Each bar name gets the same fixed prefix; the text ends with the
                        // installed state's enum name and the unconverted raw level.
                        builder.Append($"710{expected} expected, 710{state.ToString()} installed: {RawLevel_Selected}");                        
                    }



                    return builder.ToString();
                }
                else
                {
                    return SBar.GetExceptionString(BarState[channel]); ;
                }
            }
            return "BAD CHANNEL";
        }

        
        /// <summary>
        /// Builds the full line for one tank: volume with units, the converted level, the raw level
        /// after a slash when bar and calibration agree, and the temperature for TX or TE bars.
        /// Example: [Tank 1] 12.34 bbls (1.00"/1.00") 21.50 °C.
        /// </summary>
        public string GetExtendedInformationString(int channel)
        {
            if (channel < Channels)
            {
                if (BarState[channel] > -1)
                {
                    bool match = SBar.BarMatchesCalibration(LevelMode_Selected, BarState_Selected);

                    StringBuilder builder = new StringBuilder();
                  
                    // The level, raw level, bar state and temperature are the selected tank's
                    // values, whatever channel is passed.
                    builder.Append(string.Format("[Tank {0}] ", channel + 1));
                    builder.Append(Volume[channel].ToString("0.00"));
                    builder.Append(" ");
                    builder.Append((SBar.VolumeUnits)VolumeUnits[channel]);
                    builder.Append(" (");
                    
                    // On a mismatch, GetLevelString returns the Wrong Bar text, and the slash and
                    // raw level are left out.
                    builder.Append(SBar.GetLevelString(Level_Selected, LevelMode_Selected, BarState_Selected));

                    if (match)
                    {                        
                        builder.Append("/");
                        builder.Append(SBar.GetLevelString(RawLevel_Selected, LevelMode_Selected, BarState_Selected));
                    }

                    builder.Append(")");

                    SBar.State state = (SBar.State)BarState_Selected;
                    // Temperature is appended only for TX or TE bars. The raw hundredths of a
                    // degree Celsius are divided by 100, then converted when Fahrenheit is set.
                    if (state == SBar.State.TX || state == SBar.State.TE)
                    {
                        float t = (Temperature_Selected / 100.0f);
                        if (Fahrenheit)
                        {
                            t = (t * 1.8f) + 32;
                        }
                        builder.Append(" ");
                        builder.Append(t.ToString("0.00"));
                        builder.Append(Fahrenheit ? " °F" : " °C");
                    }


                    

                    return builder.ToString();
                    
                    
                }
                else
                {
                    return SBar.GetExceptionString(BarState[channel]); ;
                }
            }
            return "BAD CHANNEL";
        }

    }



    public  class SBar
    {
        /// <summary>
        /// Looked up by the magnitude of a negative code in GetExceptionString. Entry 0 is never
        /// reached, because only negative codes are looked up.
        /// </summary>
        private static readonly string[] exception = { "OK", "Init", "BL", "Sun", "NoL", "NoCal", "Bootloader", "Wrong Bar" };

        // Mapping Modes to State categories for comparison
        public static readonly Dictionary<Mode, State> Modes = new()
        {
            { Mode.Quarter, State.TX },
            { Mode.Third, State.X },
            { Mode.Sixth, State.HX_XD },
            { Mode.Tenth, State.HX_XD }
        };

        // Mapping Modes directly to DisplayModes for simplified switch-based decoding
        private static readonly Dictionary<Mode, DisplayMode> ModeToDisplayMode = new()
        {
            { Mode.Quarter, DisplayMode.TX },
            { Mode.Third, DisplayMode.X },
            { Mode.Sixth, DisplayMode.XD },
            { Mode.Tenth, DisplayMode.HX }
        };

        

        /// <summary>
        /// The numeric values are the 2-bit mode codes from the packet, so the member order must
        /// not change.
        /// </summary>
        public enum Mode
        {
            Tenth,      // 0
            Sixth,      // 1
            Quarter,    // 2
            Third,      // 3
            Invalid
        }


        /// <summary>
        /// WrongBar starts at -7 so the negative members run up to Init at -1. TX through TE then
        /// take 0 to 3, matching the packet's state codes.
        /// </summary>
        public enum State
        {
            WrongBar = -7,
            Bootloader,
            NoCal,
            NoL,
            Sun,
            BL,
            Init,
            TX,         //0
            X,        //1
            HX_XD ,     //2
            TE,         //3
           

        }


        /// <summary>
        /// Unit names in code order 0-7; the enum name is what the formatters print.
        /// </summary>
        public enum VolumeUnits
        {
            bbls,           // 0
            us_gal,         // 1
            m3,             // 2
            L,              // 3
            us_pints,        // 4
            gal,         // 5
            pints,        // 6
            custom          // 7
        };

        /// <summary>
        /// Returns a range error when either argument is outside 0-3, then compares the state
        /// against Modes: a match gives the mapped display mode, otherwise Mismatch. Example: state
        /// 3 with mode 2 (Quarter) becomes TX, matches and gives DisplayMode.TX. State 1 with mode
        /// 2 gives Mismatch.
        /// </summary>
        public static DisplayMode GetDisplayMode(int state_, int mode_)
        {
            if (state_ < 0 || state_ > 3)
                return DisplayMode.BarOoR;
            if (mode_ < 0 || mode_ > 3)
                return DisplayMode.CalOoR;

            State state = (State)state_;
            Mode mode = (Mode)mode_;

            // TE bars are checked as TX, since Modes lists only TX for Quarter.
            state = state == State.TE ? State.TX : state;

            // Check if the mode and state match
            if (Modes.ContainsKey(mode))
            {
                if (Modes[mode] == state)
                {
                    // If they match, use the pre-mapped DisplayMode      
                    if (ModeToDisplayMode.ContainsKey(mode))
                    {
                        return ModeToDisplayMode[mode];
                    }
                }
                else
                {
                    // If they don't match, return the mismatch mode
                    return DisplayMode.Mismatch;
                }
            }

            // Otherwise, return Unknown as fallback
            return DisplayMode.Unknown;
        }

        public enum DisplayMode
        {
            InvalidLow = 0,
            TX = 1,
            X = 2,
            HX = 3,
            XD = 4,
            TE = 5,
            BarOoR = 6,
            CalOoR = 7,
            Mismatch = 8,
            Unknown = 9,
            Invalid = 10
        };


        

        
       

        /// <summary>
        /// Negative codes index the exception table by magnitude, e.g. -2 gives BL. Codes of -8 or
        /// below give NaE, and zero or positive codes give OoR.
        /// </summary>
        public static string GetExceptionString(  int ex)
        {
            if (ex < 0)
            {
                int e = ex * -1;
                if (e < exception.Length)
                {
                    return exception[e];
                }
                else
                {
                    return "NaE";
                }
            }
            else
            {
                return "OoR";
            }
        }

        /// <summary>
        /// Returns Bad State or Bad Mode for arguments outside 0-3, and Bad Array for any in-range
        /// pair.
        /// </summary>
        public static string getBarString(int state_, int mode_)
        {
            if (state_ < 0 || state_ > 3)
                return "Bad State";
            if (mode_ < 0 || mode_ > 3)
                return "Bad Mode";

            return "Bad Array";
        }

        /// <summary>
        /// Any result other than Mismatch counts as a match, including the out-of-range results.
        /// </summary>
        public static bool BarMatchesCalibration(int calMode, int barState)
        {
            DisplayMode mode = GetDisplayMode(barState, calMode);
            return (mode != DisplayMode.Mismatch);
        }


        /// <summary>
        /// Multiplies the counts by a per-mode factor to get hundredths, then divides by 100.
        /// Examples: XD with 12 counts gives 192 + 6 + 2 = 200, shown as 2.00. X with 3 counts
        /// gives 99 + 1 = 100, HX with 10 counts gives 100, and TX with 4 counts gives 100.
        /// </summary>
        public static string GetLevelString( int level, int calMode, int barState)
        {
            int decoded = level;
            DisplayMode mode = SBar.GetDisplayMode(barState, calMode);
            switch (mode)
            {
                case DisplayMode.TX:
                case DisplayMode.TE:
                    decoded = level * 25;
                    break;
                case DisplayMode.XD:
                    // The integer divisions add the fractional part of about 16.67 per count
                    // without floating point; the X case does the same for 33.33.
                    decoded = level * 16 + level / 2 + level / 6;
                    break;
                case DisplayMode.X:
                    decoded = level * 33 + level / 3;
                    break;
                case DisplayMode.HX:
                    decoded = level * 10;
                    break;
                case DisplayMode.Mismatch:
                    return " Wrong Bar ";
                // Range errors and Unknown print the display mode's enum name.
                default:
                    return mode.ToString();
            }

            return (decoded / 100.0f).ToString("0.00") + "\"";
        }

        /// <summary>
        /// Decodes by calibration mode alone and ignores barState. Modes 4 and above return the raw
        /// count with a c suffix. A negative mode matches no case and prints the count divided by
        /// 100.
        /// </summary>
        public static string getLevelString2(int level, int calMode, int barState)
        {
            int decoded = level;
            
            if (calMode < 4 )
            {
                switch ((Mode)calMode)
                {
                    case Mode.Quarter:
                        decoded = level * 25;
                        break;
                    case Mode.Sixth:
                        decoded = level * 16 + level / 2 + level / 6;
                        break;
                    case Mode.Third:
                        decoded = level * 33 + level / 3;
                        break;
                    case Mode.Tenth:
                        decoded = level * 10;
                        break;
                }
                return (decoded / 100.0f).ToString("0.00") + "\"";
            }
            return $"{decoded} c";
        }

    }
}
