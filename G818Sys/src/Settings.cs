/*
 * Holds the device configuration that EmbeddedModel.GetSettings fills from the decoded AT+CFG?
 * reply and SaveSettings packs back into an AT+CFG= command, with Clone producing an independent
 * copy.
 */
using System;
using System.Collections.Generic;

namespace G818Sys
{
    public class Settings
    {
        public Settings()
        {
            
        }
        public TemperatureUnits TemperatureUnits { get; set; }
        public bool EnableDisplaySleep { get; set; }
        public int ActiveCalibrationTable { get; set; }
        public int BarOffset { get; set; }  //allows manual correction
        public byte ForceDisable { get; set; }
        public byte ThisLatches { get; set; }
        public int PeriodExpiration { get; set; }
        public UInt16 a4to20Threshold { get; set; }
        /// <summary>
        /// Starts empty; SaveSettings reads entries 0 to 3, so four values must be present before
        /// saving, as GetSettings provides.
        /// </summary>
        public List<int> LevelAlarms { get; set; } = new List<int>();
        public string SerialNumber { get; set; } = "";

        public Settings Clone()
        {
            Settings retVal = new Settings();
            retVal.TemperatureUnits = this.TemperatureUnits;
            retVal.EnableDisplaySleep = EnableDisplaySleep;
            retVal.ActiveCalibrationTable = ActiveCalibrationTable;
            retVal.BarOffset = BarOffset;
            // Adds each alarm value to the clone's own new list, so changing one object's alarms
            // leaves the other's unchanged.
            foreach (int i in this.LevelAlarms)
            {
                retVal.LevelAlarms.Add(i);
            }
            retVal.ForceDisable = ForceDisable;
            retVal.ThisLatches = ThisLatches;
            retVal.PeriodExpiration = PeriodExpiration;
            retVal.a4to20Threshold = a4to20Threshold;
            retVal.SerialNumber = SerialNumber;
            return retVal;
        }

    }
}
