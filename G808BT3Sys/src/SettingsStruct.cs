/*
 * Holds per-channel alarm settings and converts each channel's edge-direction flags to and from a
 * single byte bitmask. SettingsStruct keeps one AlarmsStruct and four flags per channel in
 * parallel arrays, which must all have the same length. Clone and Import copy into fresh arrays,
 * so the result shares no arrays or alarm objects with its source. AlarmsStruct and TankStruct are
 * plain property bags.
 */
using System;

namespace G808BT3Sys
{
    public class AlarmsStruct
    {
        public int Reset { get; set; }    
        public int Warning { get; set; }
        public int Overflow { get; set; }
        public int Temperature { get; set; }

        public AlarmsStruct()
        { }
    }


    public class TankStruct
    {
        public int Reset { get; set; }
        public bool ResetMode { get; set; }
        public int Warning { get; set; }
        public bool WarningMode { get; set; }
        public int Overflow { get; set; }
        public bool OverflowMode { get; set; }
        public int Temperature { get; set; }
        public bool TemperatureMode { get; set; }
        public TankStruct()
        { }
    }


    public class SettingsStruct
    {
        public bool Fahrenheit { get; set; }
        public AlarmsStruct[] Alarms { get; set; }
        public bool[] ResetEdgeAbove { get; set; }
        public bool[] WarningEdgeAbove { get; set; }
        public bool[] ShutdownEdgeAbove { get; set; }
        public bool[] TemperatureEdgeAbove { get; set; }

        /// <summary>
        /// Bit i of the byte is channel i's flag. Example: flags true, false, true give 0b101 = 5,
        /// and setting 5 on a three-channel array restores them. The setter writes only as many
        /// bits as the array holds and never resizes it.
        /// </summary>
        public byte ResetEdge
        {
            get 
            {
                byte results = 0;
                for (int i = 0; i < ResetEdgeAbove.Length; i++)
                {
                    // The cast to byte drops the bit of channel 8 and beyond, so only the first
                    // eight channels fit.
                    results |= (byte)(ResetEdgeAbove[i] ? (1 << i) : 0);
                }
                return results; 
            }
            set
            {
                for (int i = 0; i < ResetEdgeAbove.Length; i++)
                {
                    ResetEdgeAbove[i] = Convert.ToBoolean(value & (1 << i));
                }
            }
        }

        public byte WarningEdge
        {
            get
            {
                byte results = 0;
                for (int i = 0; i < WarningEdgeAbove.Length; i++)
                {

                    results |= (byte)(WarningEdgeAbove[i] ? (1 << i) : 0);
                }
                return results;
            }
            set
            {
                for (int i = 0; i < WarningEdgeAbove.Length; i++)
                {
                    WarningEdgeAbove[i] = Convert.ToBoolean(value & (1 << i));
                }
            }
        }

        public byte ShutdownEdge
        {
            get
            {
                byte results = 0;
                for (int i = 0; i < ShutdownEdgeAbove.Length; i++)
                {

                    results |= (byte)(ShutdownEdgeAbove[i] ? (1 << i) : 0);
                }
                return results;
            }
            set
            {
                for (int i = 0; i < ShutdownEdgeAbove.Length; i++)
                {
                    ShutdownEdgeAbove[i] = Convert.ToBoolean(value & (1 << i));
                }
            }
        }

        public byte TemperatureEdge
        {
            get
            {
                byte results = 0;
                for (int i = 0; i < TemperatureEdgeAbove.Length; i++)
                {

                    results |= (byte)(TemperatureEdgeAbove[i] ? (1 << i) : 0);
                }
                return results;
            }
            set
            {
                for (int i = 0; i < TemperatureEdgeAbove.Length; i++)
                {
                    TemperatureEdgeAbove[i] = Convert.ToBoolean(value & (1 << i));
                }
            }
        }



        /// <summary>
        /// Zero channels: every array is empty, so the edge bytes read as 0 and setting them
        /// changes nothing.
        /// </summary>
        public SettingsStruct()
        {
            Fahrenheit = false;
            Alarms = new AlarmsStruct[0];
            ResetEdgeAbove = new bool[0];
            WarningEdgeAbove = new bool[0];
            ShutdownEdgeAbove = new bool[0];
            TemperatureEdgeAbove = new bool[0];
        }

        /// <summary>
        /// Each alarm object is created here, so callers can set fields on Alarms[i] directly.
        /// </summary>
        public SettingsStruct(int channels)
        {
            Fahrenheit = false;
            Alarms = new AlarmsStruct[channels];
            for (int i = 0; i < channels; i++)
            {
                Alarms[i] = new AlarmsStruct();
            }
            ResetEdgeAbove = new bool[channels];
            WarningEdgeAbove = new bool[channels];
            ShutdownEdgeAbove = new bool[channels];
            TemperatureEdgeAbove = new bool[channels];
        }

        /// <summary>
        /// Sizes the copy from Alarms.Length and copies the edge flags by the same index, so each
        /// edge array must be at least as long as Alarms.
        /// </summary>
        public SettingsStruct Clone()
        {
            SettingsStruct n = new(Alarms.Length);
            n.Fahrenheit = Fahrenheit;
            for (int i = 0; i < Alarms.Length; i++)
            {
                n.Alarms[i].Reset = Alarms[i].Reset;
                n.Alarms[i].Warning = Alarms[i].Warning;
                n.Alarms[i].Overflow = Alarms[i].Overflow;
                n.Alarms[i].Temperature = Alarms[i].Temperature;
                n.ResetEdgeAbove[i] = ResetEdgeAbove[i];
                n.WarningEdgeAbove[i] = WarningEdgeAbove[i];
                n.ShutdownEdgeAbove[i] = ShutdownEdgeAbove[i];
                n.TemperatureEdgeAbove[i] = TemperatureEdgeAbove[i];

            }
            return n;

        }


        /// <summary>
        /// Replaces every array instead of filling the existing ones, so the channel count follows
        /// s. Later changes to s do not reach this object, but each of s's edge arrays must be at
        /// least as long as s.Alarms.
        /// </summary>
        public void Import(SettingsStruct s)
        {
            Fahrenheit = s.Fahrenheit;
            Alarms = new AlarmsStruct[s.Alarms.Length];
            ResetEdgeAbove = new bool[s.Alarms.Length];
            WarningEdgeAbove = new bool[s.Alarms.Length];
            ShutdownEdgeAbove = new bool[s.Alarms.Length];
            TemperatureEdgeAbove = new bool[s.Alarms.Length];
            for (int i = 0; i < Alarms.Length; i++)
            {
                Alarms[i] = new AlarmsStruct();
                Alarms[i].Reset = s.Alarms[i].Reset;
                Alarms[i].Warning = s.Alarms[i].Warning;
                Alarms[i].Overflow = s.Alarms[i].Overflow;
                Alarms[i].Temperature = s.Alarms[i].Temperature;
                ResetEdgeAbove[i] = s.ResetEdgeAbove[i];
                WarningEdgeAbove[i] = s.WarningEdgeAbove[i];
                ShutdownEdgeAbove[i] = s.ShutdownEdgeAbove[i];
                TemperatureEdgeAbove[i] = s.TemperatureEdgeAbove[i];
            }
        }

    }
}
