/*
 * Stands in for a TrailerPlex gauge (G818) and its bootloader: a simulated device that answers the
 * command lines of G818Sys in the formats of shared/PROTOCOL-G818.md, from state it keeps
 * (settings, save key, clock, inputs, level, calibration table, log records, flash image). On the
 * simulated radio it advertises "G818 <serial>" ("G818_Boot" in its bootloader) with the 16-byte
 * status data computed from that state.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using WinRTStub;

namespace Devices
{
    public sealed class TPlexDevice : LineDevice
    {
        public const uint AppAddress = 0x08010000, TableAddress = 0x31000, LogAddress = 0x32000;
        public const int MaxLevel = 352, SectorSize = 2048, SliceSize = 256;

        public sealed class Table
        {
            public ushort Units, DecimalPoint, BarOffset, TableOffset;
            public string Label = "";
            public (string? Display, float Value)[] Points = [];
        }

        private readonly int[] inputs = new int[8];
        private readonly byte[] sector = new byte[SectorSize];
        private TimeSpan clockOffset = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc) - DateTime.UtcNow; // until AT+RTC=
        private int level = 120;
        private Table? pending;

        public TPlexDevice(int serial, ushort saveKey)
        {
            Serial = serial;
            SaveKey = saveKey;
            Array.Fill(Flash, (byte)0xFF);
        }

        public int Serial { get; }
        public ushort SaveKey { get; set; }
        public string Version { get; set; } = "G818_TPlex_2.1.0";

        // Settings (the CFG fields).
        public byte TemperatureUnits { get; set; }
        public byte ActiveTable { get; set; }
        public ushort[] LevelAlarms { get; } = [200, 240, 320, 0];
        public byte ForceDisable { get; set; }
        public byte Latches { get; set; }
        public int PeriodExpiration { get; set; } = 300000;
        public ushort Threshold4to20 { get; set; } = 1200;

        // Live values: level in quarter inches (-1 = no level), temperatures in °C x100, 4-20 mA x100.
        public DateTime Clock => DateTime.UtcNow + clockOffset;
        public int Level { get => level; set { level = value; advertise(); } }
        public IReadOnlyList<int> Inputs => inputs;
        public short Temperature { get; set; } = 2150;
        public short[] Temperatures { get; } = [2150, 2100, 1980, 2230];
        public ushort Current4to20 { get; set; } = 1250;

        public Table Calibration { get; set; } = new();
        public List<byte[]> Log { get; } = new();
        /// <summary>The slot of Log[0]; the log goes on from the area's last slot (the end of 0x432000's sector) to its first.</summary>
        public uint LogFirst { get; set; }
        public const uint LogSlots = (0x433000 - LogAddress) / 64;
        /// <summary>The W, R and S levels and the mock level of the last status request.</summary>
        public int[] LastLevels { get; } = new int[3];
        public int MockLevel { get; private set; } = -1;
        /// <summary>The application flash from AppAddress.</summary>
        public byte[] Flash { get; } = new byte[0x10000];
        public bool InBootloader { get; private set; }

        /// <summary>When false the settings request goes unanswered, so a connect fails.</summary>
        public bool AnswersSettings { get; set; } = true;
        /// <summary>Commands (as "AT+CALPT=") that the device takes but neither carries out nor answers.</summary>
        public HashSet<string> Unanswered { get; } = new();
        /// <summary>When true AT+BOOTL is acknowledged but the device stays in its application.</summary>
        public bool NeverBoots { get; set; }

        public SimulatedPeripheral PutOnRadio() => PutOnRadio(name, status());

        public void SetInput(int index, int state)
        {
            inputs[index] = state;
            advertise();
        }

        /// <summary>Adds n log records, one a minute up to now, cycling through the event kinds.</summary>
        public void FillLog(int n)
        {
            var now = Clock;
            for (int k = 0; k < n; k++) Log.Add(record(now.AddMinutes(k + 1 - n), Log.Count % 10, 64));
        }

        private string name => InBootloader ? "G818_Boot" : "G818 " + Serial.ToString("D6");

        private void advertise()
        {
            if (Peripheral == null) return;
            Peripheral.Name = name;
            Peripheral.ManufacturerData = status();
        }

        protected override string? Answer(string line)
        {
            if (line == "@?") return InBootloader ? "G818_BOOT" : Version;
            try
            {
                if (InBootloader) return bootloader(Convert.FromBase64String(line));
                int i = line.IndexOfAny(['?', '=']);
                string command = i < 0 ? line : line[..(i + 1)];
                if (Unanswered.Contains(command)) return null;
                byte[] arg = i < 0 || command == "AT+RTC=" ? [] : Convert.FromBase64String(line[(i + 1)..]);
                return command switch
                {
                    "AT+VERSTR?" => Version,
                    "AT+CFG?" => AnswersSettings ? "CFG," + Convert.ToBase64String(settings()) : null,
                    "AT+CFG=" => saveSettings(arg),
                    "AT+RTC=" => setClock(line[(i + 1)..].Split(',').Select(int.Parse).ToArray()),
                    "AT+STA?" => readStatus(arg),
                    "AT+LOGHEAD?" => "LOGHEAD," + Convert.ToBase64String([.. u32(LogAddress + 64 * ((LogFirst + (uint)Math.Max(Log.Count - 1, 0)) % LogSlots)), .. u32((uint)Log.Count)]),
                    "AT+GETLOGS=" => getLogs(arg),
                    "AT+CLEARLOG" => clearLog(),
                    "AT+CALHEAD?" => "CALHEAD," + Convert.ToBase64String(header()),
                    "AT+CALPT?" => readPoints((int)at32(arg, 0), (int)at32(arg, 4)),
                    "AT+CALHEADER=" => startTable(arg),
                    "AT+CALPT=" => writePoints(arg),
                    "AT+CALCOMMIT" => commitTable(),
                    "AT+DISC" => null,
                    "AT+BOOTL" => startBootloader(),
                    _ => "ERROR",
                };
            }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
            {
                return InBootloader ? null : "ERROR";
            }
        }

        private static byte[] u16(int v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); return b; }
        private static byte[] u32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }
        private static ushort at16(byte[] b, int i) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(i));
        private static uint at32(byte[] b, int i) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i));

        private byte[] settings() =>
        [
            TemperatureUnits, ActiveTable, .. u16(LevelAlarms[0]), .. u16(LevelAlarms[1]), .. u16(LevelAlarms[2]), .. u16(LevelAlarms[3]),
            ForceDisable, Latches, .. u32((uint)Serial), .. u32((uint)PeriodExpiration), .. u16(Threshold4to20),
        ];

        private string saveSettings(byte[] b)
        {
            if (b.Length != 20) return "CFG ERROR";
            if (at16(b, 0) != SaveKey) return "CFG BAD KEY";
            var alarms = Enumerable.Range(0, 4).Select(k => at16(b, 4 + 2 * k)).ToArray();
            if (b[2] > 2 || alarms.Any(a => a > MaxLevel)) return "CFG ERROR";
            TemperatureUnits = b[2];
            ActiveTable = b[3];
            alarms.CopyTo(LevelAlarms, 0);
            ForceDisable = b[12];
            Latches = b[13];
            PeriodExpiration = (int)at32(b, 14);
            Threshold4to20 = at16(b, 18);
            advertise();
            return "CFG OK";
        }

        // s,m,h,D,w,M,YY in UTC
        private string setClock(int[] f)
        {
            clockOffset = new DateTime(2000 + f[6], f[5], f[3], f[2], f[1], f[0], DateTimeKind.Utc) - DateTime.UtcNow;
            return "RTC OK";
        }

        private int shownLevel => MockLevel >= 0 ? MockLevel : level;

        // Volume at a level: the table's point, FULL (NaN) past its end, 0 without a level or a table.
        private float volumeAt(int lvl) =>
            lvl < 0 || Calibration.Points.Length == 0 ? 0f : lvl < Calibration.Points.Length ? Calibration.Points[lvl].Value : float.NaN;

        // The 16 bytes of the advertisement, the status reply and the log records.
        private byte[] status()
        {
            int inputBits = 0;
            for (int k = 0; k < 8; k++) inputBits |= inputs[k] << (2 * k);
            bool permit = inputs.All(s => s is 0 or 2);
            var b = new byte[16];
            BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)inputBits);
            BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(2), (short)shownLevel);
            BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(4), volumeAt(shownLevel));
            BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(8), Temperature);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(10), (ushort)((Current4to20 & 0xFFF) | (Calibration.Units & 7) << 12 | (permit ? 0x8000 : 0)));
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(12), (uint)(Serial & 0xFFFFF) | (uint)(TemperatureUnits & 3) << 28);
            return b;
        }

        // Status, BCD clock (with the event kind at bit 49) and the four temperatures, padded to size.
        private byte[] record(DateTime t, int eventKind, int size)
        {
            static ulong bcd(int v) => (ulong)(v / 10 << 4 | v % 10);
            ulong clock = bcd(t.Second) | bcd(t.Minute) << 7 | bcd(t.Hour) << 14 | bcd(t.Month) << 20 | bcd(t.Day) << 25
                | bcd(t.Year - 2000) << 35 | (ulong)eventKind << 49;
            var b = new byte[size];
            status().CopyTo(b, 0);
            BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(16), clock);
            for (int k = 0; k < 4; k++) BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(24 + 2 * k), Temperatures[k]);
            return b;
        }

        private string readStatus(byte[] b)
        {
            for (int k = 0; k < 3; k++) LastLevels[k] = at16(b, 2 * k);
            MockLevel = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(6));
            var rt = record(Clock, 0, 46);
            for (int k = 0; k < 3; k++) BinaryPrimitives.WriteSingleLittleEndian(rt.AsSpan(32 + 4 * k), volumeAt(LastLevels[k]));
            BinaryPrimitives.WriteUInt16LittleEndian(rt.AsSpan(44), (ushort)Log.Count);
            return "STA," + Convert.ToBase64String(rt);
        }

        private string getLogs(byte[] b)
        {
            int n = (int)at32(b, 0);
            if (n < 1 || n > 4 || b.Length != 4 + 4 * n) return "GETLOGS ERROR";
            var found = Enumerable.Range(0, n).Select(k => at32(b, 4 + 4 * k) - LogAddress)
                .Where(offset => offset % 64 == 0 && offset / 64 < LogSlots).Select(offset => (offset / 64 + LogSlots - LogFirst) % LogSlots)
                .Where(slot => slot < Log.Count).Select(slot => Log[(int)slot]).ToList();
            return "GETLOGS," + Convert.ToBase64String([(byte)found.Count, 0, .. found.SelectMany(r => r)]);
        }

        private string clearLog()
        {
            Log.Clear();
            return "CLEARLOG OK";
        }

        private byte[] header()
        {
            var t = Calibration;
            var label = new byte[32];
            Encoding.ASCII.GetBytes(t.Label).CopyTo(label, 0);
            return [.. u32(TableAddress), .. u16(t.Units), .. u16(t.DecimalPoint), .. u16(t.Points.Length), .. new byte[8], .. label, .. u16(t.BarOffset), .. u16(t.TableOffset)];
        }

        private string readPoints(int start, int count)
        {
            if (start < 0 || count < 1 || count > 32 || start + count > Calibration.Points.Length) return "CALPT ERROR";
            return "CALPT," + Convert.ToBase64String(Calibration.Points.Skip(start).Take(count)
                .SelectMany(p => Encoding.ASCII.GetBytes(p.Display!).Concat(BitConverter.GetBytes(p.Value))).ToArray());
        }

        private string startTable(byte[] b)
        {
            if (b.Length != 44) return "ERROR";
            if (at16(b, 0) != SaveKey) return "BAD KEY,0";
            if (level < 0) return "NOLEVEL,0";
            var t = new Table { Units = at16(b, 2), DecimalPoint = at16(b, 4), Label = Encoding.ASCII.GetString(b, 8, 32).TrimEnd('\0'), BarOffset = at16(b, 40), TableOffset = at16(b, 42) };
            int count = at16(b, 6);
            if (t.Units > 7 || t.DecimalPoint > 3 || count < 1 || count > MaxLevel + 1 || t.TableOffset >= count) return "ERROR";
            t.Points = new (string?, float)[count];
            pending = t;
            return "CALHEAD," + Convert.ToBase64String(u32(TableAddress));
        }

        private string writePoints(byte[] b)
        {
            uint offset = at32(b, 0) - TableAddress, count = at32(b, 4);
            if (pending == null || offset % 8 != 0 || count < 1 || count > 32 || b.Length != 8 + 8 * count || offset / 8 + count > pending.Points.Length) return "CALPT ERROR";
            for (int k = 0; k < count; k++)
                pending.Points[offset / 8 + k] = (Encoding.ASCII.GetString(b, 8 + 8 * k, 4), BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(12 + 8 * k)));
            return "CALPT OK";
        }

        private string commitTable()
        {
            if (pending == null || pending.Points.Any(p => p.Display == null)) return "CALCOMMIT ERROR";
            Calibration = pending;
            pending = null;
            advertise();
            return "CALCOMMIT OK";
        }

        private string startBootloader()
        {
            InBootloader = !NeverBoots;
            advertise();
            return "BOOTL OK";
        }

        private static uint crc32(ReadOnlySpan<byte> data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= (uint)b << 24;
                for (int k = 0; k < 8; k++) crc = (crc & 0x80000000) != 0 ? crc << 1 ^ 0x04C11DB7 : crc << 1;
            }
            return crc;
        }

        // Opcodes: 0 erase {sectors}, 2 slice {index, length, data}, 3 program the sector {size, address}
        // and answer its CRC, 5 answer the CRC of {size} bytes from AppAddress, 10 jump to the application.
        private string? bootloader(byte[] b)
        {
            switch (BinaryPrimitives.ReadInt16LittleEndian(b))
            {
                case 0:
                    Array.Fill(Flash, (byte)0xFF, 0, Math.Min(Flash.Length, at16(b, 2) * SectorSize));
                    return "ERASED";
                case 2:
                    int index = at16(b, 2), length = at16(b, 4);
                    if (length != b.Length - 6 || index * SliceSize + length > SectorSize) return "SLICE ERROR";
                    b.AsSpan(6).CopyTo(sector.AsSpan(index * SliceSize));
                    return "SLICE OK";
                case 3:
                    int size = at16(b, 2), offset = (int)(at32(b, 4) - AppAddress);
                    if (size > SectorSize || offset < 0 || offset + size > Flash.Length) return "SECTOR ERROR";
                    sector.AsSpan(0, size).CopyTo(Flash.AsSpan(offset));
                    Array.Fill(sector, (byte)0xFF);
                    return Convert.ToBase64String(u32(crc32(Flash.AsSpan(offset, size))));
                case 5:
                    return Convert.ToBase64String(u32(crc32(Flash.AsSpan(0, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(2))))));
                case 10:
                    // The application of the flashed image starts (its version text is the one it
                    // answers with) and, as the device restarts, the radio link drops.
                    var version = Regex.Match(Encoding.ASCII.GetString(Flash), @"G818_\w+_[\d.]+");
                    if (version.Success) Version = version.Value;
                    InBootloader = false;
                    advertise();
                    Send(Encoding.ASCII.GetBytes("JUMP\r"));
                    Peripheral?.Disconnect();
                    return null;
                default:
                    return "ERROR";
            }
        }
    }
}
