/*
 * Models a gauge calibration table as a header of settings plus a list of display-text and value
 * points, with enums naming the volume units and level modes.
 */
using System.Collections.Generic;

namespace G808BT3Sys;

public class Calibration
{
    public CHeader Header { get; set; }


    public List<Point> Points { get; set; }

    /// <summary>
    /// Both members start non-null, so a new instance has an empty point list and a default header.
    /// </summary>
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
        public string label { get; set; } = "";

        public LevelMode levelMode { get; set; }

        public float maxVolume { get; set; }

        public CHeader()
        {
        }
    }

    /// <summary>
    /// Point is a value type, so an item read from Points is a copy and must be assigned back to
    /// change the list.
    /// </summary>
    public struct Point
    {
        public string Display { get; set; }
        public float Value { get; set; }
    }
}

public enum VolumeUnits
{
    bbls,
    us_gal,
    m3,
    liters,
    us_pints,
    gal,
    pints,
    custom
}

public enum LevelMode
{
    Tenth,
    Sixth,
    Quarter,
    Third,
    Unknown
}
