using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace G818Sys
{
    public class CalibrationFile
    {
        public string Label { get; set; } = "";
        public VolumeUnits Units { get; set; }
        public LevelMode InchesMode { get; set; }
        public UInt16 BarOffset { get; set; }
        public UInt16 TableOffset { get; set; }
        public byte DecimalPointLocation { get; set; }
        public readonly Dictionary<int, string> _volumeFormats = new Dictionary<int, string>
        {
            { 0, "0" },
            { 1, "0.0" },
            { 2, "0.00" },
            { 3, "0.000 " },
        };

        public List<CalibrationPoint> CalibrationPoints { get; set; }

        public CalibrationFile()
        {
            CalibrationPoints = new List<CalibrationPoint>();
        }

        public CalibrationFile(List<float> floats)
        {
            decimal level = (decimal)0.25;
            CalibrationPoints = new List<CalibrationPoint>();
            DecimalPointLocation = (byte)getDecimalPointLocation(floats);
            for (int i = 0; i < floats.Count; i++)
            {
                CalibrationPoints.Add(new CalibrationPoint(i, floats[i], _volumeFormats[DecimalPointLocation], level));
            }
        }

        public CalibrationFile(CalibrationHandler.File f)
        {
            Label = f.Label;
            Units = (VolumeUnits)f.Units;
            InchesMode = (LevelMode)f.Mode;
            DecimalPointLocation = f.DecimalPoint;
            BarOffset = f.BarOffset;
            TableOffset = f.TableOffset;
            decimal unit = (decimal)0.25;
            CalibrationPoints = new List<CalibrationPoint>();
            for (int i = 0; i < f.CalibrationData.Count; i++)
            {
                CalibrationHandler.VolumePoint vp = f.CalibrationData[i];
                CalibrationPoints.Add(new CalibrationPoint(i, vp.Value, _volumeFormats[DecimalPointLocation], unit));
            }
        }

        public CalibrationFile(TgpCalibrationFile tgpCalibrationFile)
        {
            Label = tgpCalibrationFile.Label;
            Units = tgpCalibrationFile.Units;
            InchesMode = tgpCalibrationFile.InMode;
            DecimalPointLocation = tgpCalibrationFile.DecimalPoint;
            BarOffset = 0;
            TableOffset = 0;
            decimal unit = (decimal)0.25;

            string volumeFormat = _volumeFormats[DecimalPointLocation];
            CalibrationPoints = tgpCalibrationFile.VolumePoints.Select((volume, i) => new CalibrationPoint(i + 1, volume, volumeFormat, unit)).ToList();
            CalibrationPoints.Insert(0, new CalibrationPoint(0, 0, volumeFormat, decimal.Zero));
        }

        protected int getDecimalPointLocation(List<float> values)
        {
            int d = 0;
            float v = values.Last();
            if (v > 999f)
            {
                d = 0;
            }
            else if (v > 99f)
            {
                d = 1;
            }
            else if (v > 9f)
            {
                d = 2;
            }
            else
            {
                d = 3;
            }
            return d;
        }

        public class CalibrationPoint
        {
            public int N { get; set; }
            public string Level { get; set; }
            public string Volume { get; set; }
            public string VolumeGauge { get; set; }
            public float VolumeValue { get; set; }

            public CalibrationPoint(int index, float volume, string volumeFormat, decimal level)
            {
                N = index + 1;
                Level = (index * level).ToString("0.00");
                string volumeStr = volume.ToString(volumeFormat);
                Volume = volumeStr;
                VolumeGauge = volumeStr.Replace(".", "").PadLeft(4, ' ');
                VolumeValue = volume;
            }

            public CalibrationPoint() 
            {
                Level = "";
                Volume = "";
                VolumeGauge = "";
            }
        }
    }

    public enum LevelMode
    {
        Third_inch = 3,
        Quarter_inch = 4,
        Sixth_inch = 6,
        Tenth_inch = 10,
        G806 = 8,
    }

    public enum VolumeUnits
    {
        Bbls,
        USGal,
        m3,
        L,
        USPt,
        Gal,
        Pt,
        Custom,
    }
}
