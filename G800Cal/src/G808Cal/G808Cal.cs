using System.Collections.Generic;

namespace G808Cal
{
    public enum VolumeUnits
    {
        /// <summary>
        /// Oil barrels
        /// </summary>
        bbls = 0,
        /// <summary>
        /// US Gallons
        /// </summary>
        us_gal = 1,
        /// <summary>
        /// Cubic meters
        /// </summary>
        m3 = 2,
        /// <summary>
        /// Liters
        /// </summary>
        liters = 3,
        /// <summary>
        /// US Pints
        /// </summary>
        us_pints = 4,
        /// <summary>
        /// British Gallons
        /// </summary>
        gal = 5,
        /// <summary>
        /// British Pints
        /// </summary>
        pints = 6,
        /// <summary>
        /// Any other unit, Label Should reflect the unit name
        /// </summary>
        custom = 7
    }

    public enum LevelMode
    {
        Tenth = 0,
        Sixth = 1,
        Quarter = 2,
        Third = 3,
        Unknown = 4
    }

    public class Calibration
    {
        public CHeader Header { get; set; }

        public List<Point> Points { get; set; }

        public Calibration()
        {
            Points = new List<Point>();
            Header = new CHeader();
        }

        public class CHeader
        {
            public VolumeUnits units { get; set; }

            public ushort decPoint { get; set; }
            public ushort length { get; set; }
            public ushort barOffset { get; set; }
            public ushort tableOffset { get; set; }
            public LevelMode levelMode { get; set; }
            public float maxVolume { get; set; }
            public string label { get; set; } = "";
        }

        public struct Point
        {
            public string Display { get; set; }

            public float Value { get; set; }

        }
    }
}
