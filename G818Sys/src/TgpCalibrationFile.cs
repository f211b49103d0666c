/*
 * Loads a calibration table from comma-separated lines. The first line gives label and bank, the
 * second gives level mode, volume units, offsets and length, and each later line gives one volume
 * with four TRUE/FALSE flags. Constructors parse the header into read-only fields, snapshot the
 * positive volumes into VolumePoints, then derive DecimalPoint. Reading GridItemSource rebuilds
 * CalibrationPoints and resets DecimalPoint. Until that getter runs, CalibrationPoints stays
 * empty. Unparseable header fields fall back to defaults, and IsValid reports the resulting
 * problems.
 */
using G818Cal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace G818Sys;

public class TgpCalibrationFile
{
    #region Constructor

    /// <summary>
    /// The header success flags are discarded, so a malformed header still yields defaults.
    /// VolumePoints must be set before getDecimalPointLocation, which reads it.
    /// </summary>
    public TgpCalibrationFile(string pathToCalibrationFile)
    {
        _lines = File.ReadLines(pathToCalibrationFile).ToList();

        (_, string label, int bank) = GetFirstLine();
        (_, LevelMode inMode, VolumeUnits units, float inOffset, float vOffset, float length) = GetSecondLine();

        Label = label;
        Bank = bank;
        InMode = inMode;
        Units = units;
        InOffset = inOffset;
        VOffset = vOffset;
        Length = length;
        VolumePoints = CalibrationPointsFloat;
        getDecimalPointLocation();
    }

    /// <summary>
    /// Same parsing as the file constructor, over lines already in memory.
    /// </summary>
    public TgpCalibrationFile(string[] lines)
    {
        _lines = lines.ToList();
        (_, string label, int bank) = GetFirstLine();
        (_, LevelMode inMode, VolumeUnits units, float inOffset, float vOffset, float length) = GetSecondLine();
        Label = label;
        Bank = bank;
        InMode = inMode;
        Units = units;
        InOffset = inOffset;
        VOffset = vOffset;
        Length = length;
        VolumePoints = CalibrationPointsFloat;

        getDecimalPointLocation();
    }

    #endregion Constructor

    #region Private 

    private readonly List<string> _lines;

    /// <summary>
    /// Skips the two header lines and keeps only volumes above zero, dropping FULL markers (-1) and
    /// rejected lines (0). The flags are ignored, and the list is recomputed on every read.
    /// </summary>
    protected List<float> CalibrationPointsFloat =>
        _lines.Skip(2)
             .Select((string line) => ParseCalibrationLine(line))
             .Where((parsedLine) => parsedLine.Volume > 0)
             .Select((parsedLine) => parsedLine.Volume).ToList();
    /// <summary>
    /// Array position is the VolumeUnits value GetVolumeUnits returns. The last entry is never
    /// compared.
    /// </summary>
    private static readonly string[] UnitsStr = ["Bbls", "US Gal", "m3", "L", "US Pt", "Gal", "Pt","Invalid"];

    /// <summary>
    /// Picks the digits after the point from the last volume. For example, 150.5 gives 1 and 9.5
    /// gives 3. An empty list reads 0 and gives 3.
    /// </summary>
    protected int getDecimalPointLocation()
    {
        var lastVolume = VolumePoints.LastOrDefault();

        if (lastVolume > 999f)
        {
            DecimalPoint = (0);
        }
        else if (lastVolume > 99f)
        {
            DecimalPoint = (1);
        }
        else if (lastVolume > 9f)
        {
            DecimalPoint = (2);
        }
        else
        {
            DecimalPoint = (3);
        }
        return DecimalPoint;
    }

    #endregion Private 

    #region Protected 

    public List<float> VolumePoints { get; protected set; } = [];

    #endregion Protected 

    #region Public 

    /// <summary>
    /// Reading this clears and refills CalibrationPoints and resets DecimalPoint, so read it before
    /// using either. A zero point is prepended, giving one more row than VolumePoints.
    /// </summary>
    public List<GridEntry> GridItemSource
    {
        get
        {
            var lastVolume = VolumePoints.LastOrDefault();

            string format = "0.000";
            DecimalPoint = 0;

            // Above 999 no decimals are kept. Larger values print more digits, e.g. 12345.6
            // becomes 12346.
            if (lastVolume > 9999)
            {
                format = "0000";
            }
            else if (lastVolume > 999)
            {
                format = "0000";
            }
            else if (lastVolume > 99)
            {
                format = "000.0";
                DecimalPoint = (1);
            }
            else if (lastVolume > 9)
            {
                format = "00.00";
                DecimalPoint = (2);
            }
            else
            {
                format = "0.000";
                DecimalPoint = (3);
            }

            List<GridEntry> entries = [];


            CalibrationPoints.Clear();
            List<float> points = [0f, .. VolumePoints];
            for (int i = 0; i < points.Count; i++)
            {
                entries.Add(new GridEntry(i, points[i].ToString(format, CultureInfo.InvariantCulture), CalibrationFile.LevelStep(InMode)));
                // The stored string is the formatted volume with its point removed, e.g. 12.5 with
                // 00.00 gives 1250, so DecimalPoint is needed to read it back.
                CalibrationPoints.Add(new CalibrationPoint((entries[i].Volume.Replace(".", "")), points[i]));
            }
            return entries;
        }
    }
    public List<CalibrationPoint> CalibrationPoints { get; protected set; } = [];

    public byte DecimalPoint { get; protected set; }

    /// <summary>
    /// Checks accumulate, so info covers every failed condition. Because GetSecondLine falls back
    /// to mmss, a missing or short second line still passes the mode check.
    /// </summary>
    public (bool isValid, string info) IsValid()
    {
        string info = "";
        bool isValid = true;

        if (_lines.Count < 2)
        {
            info += "Too few lines in table ";
            isValid = false;
        }
        if (InMode != LevelMode.mmss)
        {
            info += "Invalid Table mode: " + InMode.ToString();
            isValid = false;
        }
        if (VolumePoints.Count == 0)
        {
            info += "No calibration points ";
            isValid = false;
        }
        return (isValid, info);
    }

    #endregion Public 

    public class CalibrationPoint
    {
        public CalibrationPoint(String volume, float value)
        {
            Volume = volume;
            Value = value;
        }

        public String Volume { get; }
        public float Value { get;  }
    }

    public readonly string Label;
    public readonly int Bank;
    public readonly LevelMode InMode;
    public readonly VolumeUnits Units;
    public readonly float InOffset;
    public readonly float VOffset;
    public readonly float Length;

    /// <summary>
    /// A non-numeric bank becomes 1. A line with no comma gives an empty label and bank 0.
    /// </summary>
    private (bool success, string label, int bank) GetFirstLine()
    {
        var line = _lines.First().Split(",");
        if (line.Length <= 1)
        {
            return (false, string.Empty, 0);
        }

        if (!int.TryParse(line[1], out var bank))
        {
            bank = 1;
        }

        return (true, line[0], bank);
    }

    private (bool success, LevelMode inMode, VolumeUnits units, float inOffset , float vOffset, float length) GetSecondLine()
    {
        // Needs at least eight fields, and fields 1 to 3 are not read. Unparseable numbers become
        // 0 and an undefined mode number becomes mmss. A short line gives mmss, units cast from 0
        // and zero offsets.
        var line = _lines.ElementAtOrDefault(1)?.Split(",") ?? [];
        if (line.Length > 7)
        {
            VolumeUnits units = GetVolumeUnits(line[4]);

            _ = int.TryParse(line[0], out int modeInt);
            _ = float.TryParse(line[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float inOffset);
            _ = float.TryParse(line[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float vOffset);
            _ = float.TryParse(line[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float length);

            var inMode = LevelMode.mmss;

            if (Enum.IsDefined(typeof(LevelMode), modeInt))
            {
                inMode = (LevelMode)modeInt;
            }

            return (true, inMode, units, inOffset, vOffset, length);
        }
        return (false, LevelMode.mmss, 0, 0f, 0f, 0f);
    }
    /// <summary>
    /// Needs a volume plus four flag fields. FULL or F.FFF in the volume field yields -1, and any
    /// other text is rejected. Each flag field must contain TRUE or FALSE, matched
    /// case-sensitively.
    /// </summary>
    private (bool isValid, float Volume, bool[] Flags) ParseCalibrationLine(string line)
    {
        var tokens = line.Split(",");
        if (tokens.Length > 4)
        {
            float volume = 0;
            bool[] flags = new bool[4];
            if (!float.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
            {
                if (tokens[0].Contains("FULL") || tokens[0].Contains("F.FFF"))
                {
                    volume = -1;
                }
                else
                {
                    volume = -2;
                }
            }

            if (volume > -2)
            {
                bool isValid = true;
                for (int i = 0; i < 4; i++)
                {
                    if (tokens[i + 1].Contains("TRUE"))
                    {
                        flags[i] = true;
                    }
                    else if (tokens[i + 1].Contains("FALSE"))
                    {
                        flags[i] = false;
                    }
                    else
                    {
                        isValid = false;
                        break;
                    }
                }
                if (isValid)
                {
                    return (true, volume, flags);
                }
            }
        }
        // Rejected lines return volume 0, so only the positive-volume filter in
        // CalibrationPointsFloat excludes them.
        return (true, 0, new bool[] { true, false });
    }

    public class GridEntry
    {
        public GridEntry(int n, string volume, decimal levelStep)
        {
            // N is one-based. Level is the index times the mode's step, e.g. index 3 with step 0.5
            // gives 1.50, formatted in the current culture.
            N = n + 1;
            Level = (n * levelStep).ToString("0.00");
            Volume = volume;
        }

        public int N { get; }
        public string Level { get; }
        public string Volume { get; }
    }

    /// <summary>
    /// Matching ignores case and spaces, so "us gal" matches US Gal at index 1. The cast relies on
    /// VolumeUnits following UnitsStr order. With no match, the result is Invalid.
    /// </summary>
    private VolumeUnits GetVolumeUnits(string unitsName)
    {
        var itemCount = 7;
        var test = unitsName.ToUpper();
        for (var i = 0; i < itemCount; i++)
        {
            if (UnitsStr[i].ToUpper().Replace(" ", "").Equals(test.Replace(" ", "")))
            {
                return (VolumeUnits)i;
            }
        }
        return VolumeUnits.Invalid;
    }
}
