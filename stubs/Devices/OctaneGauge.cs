/*
 * Stand-in for an Octane-family tank gauge (G808 / G806 / G812) and its bootloader. It advertises
 * "<product> <serial>" with the 21-byte manufacturer data of its tanks (packet ids 0-3, one per
 * pair of tanks, in turn) and answers the command lines of shared/PROTOCOL-G808.md from the state
 * it keeps: settings, tanks, one calibration table per tank, log records and flash image. Volumes
 * are looked up in a tank's table at its level. It refuses a wrong save key, a table longer than
 * its level mode or the tank's sender bar allows ("TALL TANK"), slices and sectors whose CRC does
 * not match, and answers "ERROR" to what it cannot decode.
 */
using System.Text;
using WinRTStub;

namespace Devices
{
    public sealed class OctaneGauge : LineDevice
    {
        public const uint AppBase = 0x08010000, TableBase = 0x08060000, LogBase = 4096 * 48;
        private static readonly int[] maxPoints = { 471, 512, 349, 256, 256 };
        private static readonly DateTime epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly byte[] flash = new byte[0x70000];
        private readonly SortedDictionary<int, byte[]> slices = new();
        private int packet, pendingIndex, pendingFilled, imageSize;
        private Table? pending;
        private bool verified = true;

        public OctaneGauge(string product, int channels, int serial, ushort saveKey)
        {
            Product = product;
            Serial = serial;
            SaveKey = saveKey;
            Tanks = Enumerable.Range(0, channels).Select(i => new Tank { Table = new Table { Label = "Tank " + (i + 1) } }).ToArray();
        }

        public string Product { get; }
        public int Serial { get; }
        public ushort SaveKey { get; set; }
        public Tank[] Tanks { get; }
        public int Channels => Tanks.Length;
        public bool Fahrenheit { get; set; }
        public int SelectedTank { get; set; }
        public byte ResetEdge { get; set; }
        public byte WarningEdge { get; set; }
        public byte ShutdownEdge { get; set; }
        public byte TemperatureEdge { get; set; }
        /// <summary>When false AT+CFG? gets no answer, so a connect fails.</summary>
        public bool AnswersConfiguration { get; set; } = true;
        public bool InBootloader { get; set; }
        /// <summary>Commands starting with this get no answer (a gauge gone quiet).</summary>
        public string? SilentTo { get; set; }
        /// <summary>When set, each command left unanswered is followed this many ms later by the last status line (a late reply to the status poll).</summary>
        public int? LateStatus { get; set; }
        private string? lastStatus;
        /// <summary>Reset, warning, overflow and temperature pointers of the last AT+STA.</summary>
        public ushort[] LastPointers { get; private set; } = new ushort[4];
        /// <summary>Every override bit received with AT+STA.</summary>
        public int OverrideBits { get; private set; }
        public List<LogRecord> Log { get; } = new();
        public byte[] FlashImage => flash[..imageSize];
        /// <summary>"G808 123" / "G806 123" / "G812 123"; in the bootloader "G808Boot", "B806", "G812Boot" (as UIRecord names them).</summary>
        public string Name => (!InBootloader ? Product : Product == "G806" ? "B806" : Product + "Boot") + " " + Serial;

        public sealed class Tank
        {
            public int Level { get; set; }
            public short Temperature { get; set; } = 2150;
            /// <summary>Installed bar: 0 TX, 1 X, 2 HX/XD, 3 TE; below 0 an error code (-4 NoL, -5 NoCal...).</summary>
            public int BarState { get; set; }
            public ushort Reset { get; set; }
            public ushort Warning { get; set; }
            public ushort Overflow { get; set; }
            public short TemperatureSetpoint { get; set; }
            /// <summary>Points the installed sender bar reaches; null: as many as the table's level mode allows.</summary>
            public int? BarLength { get; set; }
            public Table Table { get; set; } = new();
        }

        public sealed class Table
        {
            public ushort Units { get; set; } = 1;
            public ushort DecPoint { get; set; } = 1;
            public ushort BarOffset { get; set; }
            public ushort TableOffset { get; set; }
            public ushort LevelMode { get; set; } = 2;
            public float MaxVolume { get; set; } = 50;
            public string Label { get; set; } = "";
            public List<float> Values { get; set; } = Enumerable.Range(0, 101).Select(i => i * 0.5f).ToList();
            public List<string> Displays { get; set; } = new();
        }

        public sealed record LogRecord(uint Time, int Event, bool Fahrenheit, int[] TankIds, byte Alarms, int[] Units, int[] States, short[] Temperatures, float[] Volumes);

        public SimulatedPeripheral PutOnRadio()
        {
            var p = PutOnRadio(Name, advertisement(0));
            p.Advertising = advertise;
            return p;
        }

        /// <summary>Adds n records (events 0..14 in turn, tank pairs in turn) from the tanks' present state.</summary>
        public void FillLog(int n)
        {
            var now = (uint)(DateTime.UtcNow - epoch).TotalSeconds;
            for (int k = 0; k < n; k++)
            {
                int[] ids = { k % Channels, (k + 1) % Channels };
                var t = ids.Select(i => Tanks[i]).ToArray();
                int a0 = alarms(ids[0]), a1 = alarms(ids[1]), bits = 0;
                for (int b = 0; b < 4; b++) bits |= ((a0 >> b & 1) | (a1 >> b & 1) << 1) << 2 * b;
                Log.Add(new LogRecord(now - (uint)(n - k) * 60, k % 15, Fahrenheit, ids, (byte)bits, t.Select(x => (int)x.Table.Units).ToArray(),
                    t.Select(x => x.BarState switch { >= 0 => 0, -5 => 2, -7 => 3, _ => 1 }).ToArray(),
                    t.Select(x => x.Temperature).ToArray(), ids.Select(i => Math.Max(volume(i), 0)).ToArray()));
            }
        }

        public float VolumeAt(int tank, int level)
        {
            var v = Tanks[tank].Table.Values;
            return v[Math.Clamp(level, 0, v.Count - 1)];
        }

        private float volume(int tank) => Tanks[tank].BarState < 0 ? Tanks[tank].BarState : VolumeAt(tank, Tanks[tank].Level);

        private bool crossed(int value, int setpoint, byte edges, int tank) => (edges >> tank & 1) == 1 ? value > setpoint : value < setpoint;

        /// <summary>b0 rise, b1 warning, b2 overflow, b3 temperature.</summary>
        private int alarms(int i)
        {
            var t = Tanks[i];
            return (crossed(t.Level, t.Reset, ResetEdge, i) ? 1 : 0) | (crossed(t.Level, t.Warning, WarningEdge, i) ? 2 : 0)
                | (crossed(t.Level, t.Overflow, ShutdownEdge, i) ? 4 : 0) | (crossed(t.Temperature, t.TemperatureSetpoint, TemperatureEdge, i) ? 8 : 0);
        }

        private int systemAlarms() => Enumerable.Range(0, Channels).Aggregate(0, (a, i) => a | alarms(i));

        private static bool barFits(int levelMode, int bar) => levelMode switch { 0 or 1 => bar == 2, 2 => bar == 0 || bar == 3, 3 => bar == 1, _ => false };

        private void advertise()
        {
            packet = (packet + 1) % ((Channels + 1) / 2);
            Peripheral!.Name = Name;
            Peripheral.ManufacturerData = advertisement(packet);
        }

        private byte[] advertisement(int id)
        {
            int sys = systemAlarms(), caseWord = (Serial & 0x7FFFF) | (sys & 1) << 20 | (sys >> 1 & 1) << 21 | (sys >> 2 & 1) << 22 | 1 << 23
                | (sys >> 3 & 1) << 24 | (Fahrenheit ? 1 : 0) << 25;
            return bytes(w =>
            {
                w.Write((byte)id);
                for (int i = 2 * id; i < 2 * id + 2; i++) w.Write(i < Channels ? volume(i) : 0f);
                for (int i = 2 * id; i < 2 * id + 2; i++)
                {
                    var t = i < Channels ? Tanks[i] : new Tank { BarState = -1, Temperature = 0 };
                    int bar = InBootloader ? -6 : t.BarState;
                    w.Write((t.Level & 0x3FF) | (bar & 0xF) << 11 | (t.Table.LevelMode & 3) << 15 | (t.Temperature & 0x7FFF) << 17);
                    caseWord |= (t.Table.Units & 7) << (i % 2 == 0 ? 26 : 29);
                }
                w.Write(caseWord);
            });
        }

        private static byte[] bytes(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) write(w);
            return ms.ToArray();
        }

        private static string encode(Action<BinaryWriter> write) => Convert.ToBase64String(bytes(write));

        private static BinaryReader decode(string b64) => new(new MemoryStream(Convert.FromBase64String(b64)));

        /// <summary>CRC-32/MPEG-2: poly 0x04C11DB7, MSB first, start 0xFFFFFFFF, no final xor.</summary>
        public static uint Crc(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= (uint)b << 24;
                for (int i = 0; i < 8; i++) crc = (crc & 0x80000000) != 0 ? crc << 1 ^ 0x04C11DB7 : crc << 1;
            }
            return crc;
        }

        protected override string? Answer(string line)
        {
            try
            {
                if (line == "AT+VERSTR?") return "VERSTR," + (InBootloader ? (Product == "G812" ? "G812" : "G808") + "Boot_1.0" : Product + "_1.0.0");
                if (line == "AT+DISC") return "DISC OK";
                if (SilentTo != null && line.StartsWith(SilentTo))
                {
                    if (LateStatus is int ms && lastStatus is string late) _ = Task.Delay(ms).ContinueWith(_ => Send(Encoding.ASCII.GetBytes(late + "\r")));
                    return null;
                }
                return InBootloader ? boot(line) : app(line);
            }
            catch (Exception e) when (e is FormatException or EndOfStreamException or ArgumentException or IndexOutOfRangeException)
            {
                return "ERROR";
            }
        }

        private string? app(string line)
        {
            if (line.StartsWith("AT+CFG?")) return configuration(line[7..]);
            if (line.StartsWith("AT+CFG,")) return saveSettings(decode(line[7..]));
            if (line.StartsWith("AT+STA")) return lastStatus = status(decode(line[6..]));
            if (line.StartsWith("AT+CALHEAD?,")) return header(int.Parse(line[12..]));
            if (line.StartsWith("AT+CALPT?,")) return points(decode(line[10..]));
            if (line.StartsWith("AT+CALHEAD=")) return writeHeader(decode(line[11..]));
            if (line.StartsWith("AT+CALPT=")) return writePoints(decode(line[9..]));
            if (line.StartsWith("AT+CALWR=")) return commitTable(int.Parse(line[9..]));
            if (line == "AT+LOGHEAD?") return "LOGHEAD," + encode(w => { w.Write((uint)(LogBase + 16 * Math.Max(Log.Count - 1, 0))); w.Write(Log.Count == 0 ? -1 : Log.Count); });
            if (line.StartsWith("AT+GETLOGS=")) return logs(decode(line[11..]));
            if (line == "AT+LOGCLR") { Log.Clear(); return "LOGCLR OK"; }
            if (line == "AT+UPDATE") { InBootloader = true; return "UPDATE OK"; }
            return "ERROR";
        }

        private string? configuration(string time)
        {
            if (decode(time).BaseStream.Length != 14) return "ERROR";
            if (!AnswersConfiguration) return null;
            return "CFG," + encode(w =>
            {
                w.Write((byte)Channels);
                w.Write((byte)((Fahrenheit ? 1 : 0) | SelectedTank << 4));
                w.Write(Serial);
                foreach (var t in Tanks) { w.Write(t.Reset); w.Write(t.Warning); w.Write(t.Overflow); w.Write(t.TemperatureSetpoint); }
                w.Write(new[] { ResetEdge, WarningEdge, ShutdownEdge, TemperatureEdge });
            });
        }

        private string saveSettings(BinaryReader r)
        {
            if (r.ReadUInt16() != SaveKey) return "WRONG KEY";
            bool f = r.ReadByte() != 0;
            if (r.ReadByte() != Channels || r.BaseStream.Length != 8 + 8 * Channels) return "ERROR";
            Fahrenheit = f;
            foreach (var t in Tanks)
            {
                t.Reset = r.ReadUInt16(); t.Warning = r.ReadUInt16(); t.Overflow = r.ReadUInt16(); t.TemperatureSetpoint = r.ReadInt16();
            }
            ResetEdge = r.ReadByte(); WarningEdge = r.ReadByte(); ShutdownEdge = r.ReadByte(); TemperatureEdge = r.ReadByte();
            return "SETTINGS SAVED";
        }

        private string status(BinaryReader r)
        {
            LastPointers = new[] { r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16() };
            int selected = r.ReadUInt16();
            if (selected < Channels) SelectedTank = selected;
            OverrideBits |= r.ReadUInt16();
            var s = Tanks[SelectedTank];
            return "STA," + encode(w =>
            {
                for (int i = 0; i < 3; i++) w.Write(VolumeAt(SelectedTank, LastPointers[i]));
                w.Write((byte)((Fahrenheit ? 0x80 : 0) | SelectedTank));
                w.Write((byte)(systemAlarms() | alarms(SelectedTank) << 4));
                w.Write((ushort)Log.Count);
                w.Write((ushort)s.Level);
                w.Write(s.Temperature);
                w.Write((byte)s.BarState);
                for (int i = 0; i < Channels; i++)
                {
                    var t = Tanks[i];
                    w.Write(volume(i));
                    w.Write((byte)(t.Table.LevelMode & 3 | (barFits(t.Table.LevelMode, t.BarState) ? 4 : 0) | t.Table.Units << 4));
                }
                w.Write((ushort)s.Level);
            });
        }

        private string header(int index)
        {
            var t = Tanks[index].Table;
            return "CALHEAD," + encode(w =>
            {
                foreach (var v in new[] { (ushort)index, t.Units, t.DecPoint, (ushort)t.Values.Count, t.BarOffset, t.TableOffset, t.LevelMode }) w.Write(v);
                w.Write(t.MaxVolume);
                w.Write(Encoding.ASCII.GetBytes(t.Label.PadRight(32, '\0')[..32]));
            });
        }

        private string points(BinaryReader r)
        {
            var values = Tanks[r.ReadUInt16()].Table.Values;
            int start = r.ReadUInt16(), count = r.ReadUInt16();
            if (count > 80) return "ERROR";
            var chunk = values.GetRange(start, count);
            return "CALPT," + encode(w => chunk.ForEach(w.Write));
        }

        private string writeHeader(BinaryReader r)
        {
            if (r.ReadUInt16() != SaveKey) return "WRONG KEY";
            int index = r.ReadUInt16();
            _ = Tanks[index];
            pending = new Table { Units = r.ReadUInt16(), LevelMode = r.ReadUInt16(), DecPoint = r.ReadUInt16() };
            int length = r.ReadUInt16();
            pending.TableOffset = r.ReadUInt16();
            pending.MaxVolume = r.ReadSingle();
            pending.Label = Encoding.ASCII.GetString(r.ReadBytes(32)).TrimEnd('\0');
            pending.Values = new float[length].ToList();
            pending.Displays = new string[length].ToList();
            pendingIndex = index;
            pendingFilled = 0;
            return "CALHEAD," + encode(w => w.Write((int)(TableBase + 0x1000 * index)));
        }

        private string writePoints(BinaryReader r)
        {
            int slot = (r.ReadInt32() - (int)(TableBase + 0x1000 * pendingIndex)) / 8, n = r.ReadUInt16();
            if (pending == null || slot != pendingFilled || slot + n > pending.Values.Count) return "ERROR";
            for (int i = 0; i < n; i++)
            {
                pending.Values[slot + i] = r.ReadSingle();
                pending.Displays[slot + i] = Encoding.ASCII.GetString(r.ReadBytes(4));
            }
            pendingFilled += n;
            return "CALPT OK";
        }

        private string commitTable(int index)
        {
            var table = pending;
            pending = null;
            if (table == null || index != pendingIndex || pendingFilled != table.Values.Count) return "CAL ERROR";
            if (table.Values.Count > (Tanks[index].BarLength ?? maxPoints[table.LevelMode])) return "TALL TANK";
            Tanks[index].Table = table;
            return "CAL OK";
        }

        private string logs(BinaryReader r)
        {
            int k = r.ReadInt32();
            if (k > 16) return "ERROR";
            var found = Enumerable.Range(0, k).Select(_ => (long)r.ReadUInt32() - LogBase)
                .Where(a => a >= 0 && a % 16 == 0 && a / 16 < Log.Count).Select(a => Log[(int)(a / 16)]).ToList();
            return "GETLOGS," + encode(w =>
            {
                w.Write((byte)found.Count);
                w.Write((byte)0);
                foreach (var e in found)
                {
                    w.Write(e.Time);
                    w.Write(e.Alarms);
                    w.Write((byte)(e.Event & 31 | (e.Fahrenheit ? 32 : 0)));
                    w.Write((byte)(e.TankIds[0] & 7 | (e.TankIds[1] & 7) << 3 | (e.Units[0] >> 2 & 1) << 6 | (e.Units[1] >> 2 & 1) << 7));
                    w.Write((byte)(e.Units[0] & 3 | (e.Units[1] & 3) << 2 | (e.States[0] & 3) << 4 | (e.States[1] & 3) << 6));
                    w.Write(e.Temperatures[0]);
                    w.Write(e.Temperatures[1]);
                    foreach (var v in e.Volumes) w.Write((ushort)Math.Round(v * 100));
                }
            });
        }

        private string? boot(string line)
        {
            if (line.StartsWith("BOOT+PREPARE,"))
            {
                int.Parse(line[13..]);
                slices.Clear();
                verified = false;
                return "PREPARE OK";
            }
            if (line.StartsWith("BOOT+SLICE,"))
            {
                var r = decode(line[11..]);
                uint crc = r.ReadUInt32();
                int index = r.ReadUInt16(), length = r.ReadUInt16();
                var data = r.ReadBytes(length);
                if (data.Length != length || r.BaseStream.Position != r.BaseStream.Length || Crc(data) != crc) return "SLICE CRC ERROR";
                slices[index] = data;
                return "SLICE OK";
            }
            if (line.StartsWith("BOOT+FLASH,"))
            {
                var r = decode(line[11..]);
                uint address = r.ReadUInt32(), crc = r.ReadUInt32();
                int size = r.ReadInt32();
                var sector = slices.Values.SelectMany(s => s).ToArray();
                slices.Clear();
                if (sector.Length != size || Crc(sector) != crc || address < AppBase || (address - AppBase) % 2048 != 0) return "FLASH CRC ERROR";
                sector.CopyTo(flash, address - AppBase);
                return "FLASH OK";
            }
            if (line.StartsWith("BOOT+VERIFY,"))
            {
                var r = decode(line[12..]);
                uint address = r.ReadUInt32(), crc = r.ReadUInt32();
                int size = r.ReadInt32();
                verified = address == AppBase && Crc(flash[..size]) == crc;
                if (!verified) return "VERIFY ERROR";
                imageSize = size;
                return "VERIFY OK";
            }
            if (line == "BOOT+MAINAPP" && verified)
            {
                InBootloader = false;
                return "MAINAPP OK";
            }
            return "ERROR";
        }
    }
}
