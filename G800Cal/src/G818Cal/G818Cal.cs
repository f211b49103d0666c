/*
 * Turns a list of volume values into calibration points. The list constructor picks a decimal
 * place count from the last value and looks up the matching format string. It then creates one
 * point per value, with levels rising in 0.25 steps. Each point keeps the raw float, a string
 * formatted for the current culture, and a four-character gauge string with the decimal separator
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace G818Cal
{
    public enum VolumeUnits
    {
        Bbls = 0,
        USGal = 1,
        m3 = 2,
        L = 3,
        USPt = 4,
        Gal = 5,
        Pt = 6,
        Custom = 7
    }
    public enum LevelMode
    {
        Sixth_inch = 6,
        Quarter_inch = 4,
        Third_inch = 3,
        G806 = 8,
        Tenth_inch = 10
    }

    public class CalibrationFile
    {
        public VolumeUnits Units { get; set; }
        public LevelMode InchesMode { get; set; }
        public ushort BarOffset { get; set; }
        public ushort TableOffset { get; set; } 
        public string Label { get; set; } = "";
        public byte DecimalPointLocation { get; set; } = 0;
        public List<CalibrationPoint> CalibrationPoints { get; set; }
        /// <summary>
        /// Keys 0 to 3 cover every result of getDecimalPointLocation, so the lookup in the list
        /// constructor always finds a format.
        /// </summary>
        public readonly Dictionary<int, string> _volumeFormats = new Dictionary<int, string>()
        {
            {0, "0" },
            {1, "0.0" },
            {2, "0.00" },
            {3, "0.000" }
        };

        public CalibrationFile()
        {
            CalibrationPoints = new List<CalibrationPoint>();
        }
        public CalibrationFile(List<float> floats)
        {

            decimal levelStep = 0.25M;
            CalibrationPoints = new List<CalibrationPoint>();
            //Find the decimal point location from the size of the last value
            DecimalPointLocation = (byte)getDecimalPointLocation(floats);
            for (int point = 0; point < floats.Count; point++)
            {
                CalibrationPoints.Add(
                    new CalibrationPoint(point, floats[point], _volumeFormats[DecimalPointLocation], levelStep)
                );
            }
        }

        /// <summary>
        /// Only the last value is checked, and Last throws on an empty list. For example, 150 is
        /// above 99, so it gets 1 decimal place and the format "0.0"; 5 gets 3 decimal places and
        /// "0.000".
        /// </summary>
        protected int getDecimalPointLocation(List<float> values)
        {
            var dpl = 0;
            var max = values.Last();
            //Get the integer size
            if(max> 999)
            {
                dpl = 0;
            } else if(max > 99)
            {
                dpl = 1;
            } else if(max > 9)
            {
                dpl = 2;
            } else
            {
                dpl = 3;
            }

            return dpl;
        }

        public class CalibrationPoint
        {
            public CalibrationPoint(int index, float volume, string volumeFormat, decimal levelStep)
            {
                // N is one-based, so index 0 becomes 1.
                this.N = index + 1;
                // For example, index 5 gives 5 × 0.25 = 1.25, which formats as "1.25".
                this.Level = (index * levelStep).ToString("0.00");
                this.Volume = volume.ToString(volumeFormat);
                // The invariant culture makes the separator '.', so Replace removes it. For
                // example, 12.5 with "0.00" becomes "12.50", then "1250". Shorter results are
                // left-padded with spaces to four characters.
                this.VolumeGauge = volume.ToString(volumeFormat, CultureInfo.InvariantCulture).Replace(".", "").PadLeft(4, ' ');
                this.VolumeValue = volume;
            }

            public CalibrationPoint()
            {
                this.Level = "";
                this.Volume = "";
                this.VolumeGauge = "";

            }
            public int N { get; set; }
            public string Level { get; set; }
            public string Volume { get; set; }

            public string VolumeGauge { get; set; }
            public float VolumeValue { get; set; }
        }
    
    }



    
}
