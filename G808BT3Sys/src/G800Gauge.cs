/*
 * Drives a tank gauge over a line-based serial link with AT-style commands whose binary payloads
 * are carried as Base64 text after a comma. Open reads the configuration and then starts a
 * background loop that polls real-time status about every 500 ms. Every request goes through
 * ReadLine, which uses portLock to allow one exchange at a time, so polling, settings writes,
 * calibration transfers and log reads never overlap on the port. Status packets that arrive in
 * place of an expected reply are still decoded, and the next two polls are skipped. Events are
 * posted through the captured synchronization context rather than raised on the worker thread.
 */
using G808Cal;
using ISerialMP;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static G808Cal.Calibration;
#nullable disable warnings
namespace G808BT3Sys
{
    /// <summary>
    /// Open must succeed before the polling loop runs, and Close stops it; settings, calibration
    /// and log calls can be used in between.
    /// </summary>
    public class G800Gauge
    {
        public int Channels { get; protected set; }
        public ushort SaveKey { get; set; } = 0;
        public int SerialNumber { get; protected set; } = 0;
        public SettingsStruct Settings { get; protected set; }
        public SettingsStruct SettingsBackup { get; protected set; }
        public bool HasPto { get; protected set; } = false;
        public string Version { get; protected set; } = "NA";
        /// <summary>
        /// One flag per override bit; getRTUpdate packs them into the next status request and then
        /// clears them, so setting one has effect for a single poll only.
        /// </summary>
        public bool[] Overrides { get; set; } = [false, false, false, false, false, false, false, false];
        public ISerialMP.ISerial port { get; protected set; }

        /// <summary>
        /// Captured when the object is constructed, so events reach the creating thread (for
        /// example a UI thread). Without a current context, a default SynchronizationContext is
        /// used, and its Post queues the handler on the thread pool.
        /// </summary>
        protected SynchronizationContext syncContext = SynchronizationContext.Current ?? new();

        public event EventHandler<string> LogMessage;
        /// <summary>
        /// Posting rather than invoking means the handler runs later and may run after the caller
        /// has moved on.
        /// </summary>
        protected void onLogMessage(string message)
        {
            syncContext?.Post(_ =>
            {
                LogMessage?.Invoke(this, message);
            }, null);
        }
        public event EventHandler<RTPacketV1> RTUpdateReceived;
        /// <summary>
        /// Bar states are copied before posting, so barStates is up to date even if the posted
        /// handler has not run yet.
        /// </summary>
        protected void onRTUpdateReceived(RTPacketV1 packet)
        {
            // Caps at eight because barStates has a fixed length of 8. For example, with Channels
            // = 12 only the first 8 entries are copied.
            int count = Math.Min(Channels, barStates.Length);
            for(int p=0;p<count; p++)
                barStates[p] = (SBar.Mode)packet.BarState[p];

            syncContext?.Post(_ =>
            {
                RTUpdateReceived?.Invoke(this, packet);
            }, null);
        }
        /// <summary>
        /// Latest bar mode per channel, written from the polling or ReadLine thread in
        /// onRTUpdateReceived.
        /// </summary>
        SBar.Mode[] barStates = new SBar.Mode[8];

        /// <summary>
        /// Maximum point counts indexed by the integer value of LevelMode; WriteCalibration trims
        /// tables longer than the entry for their mode.
        /// </summary>
        private readonly ushort[] TableLengths = [471, 512, 349, 256];
        /// <summary>
        /// Underscores in the version text become spaces, and a version containing "G812" marks the
        /// gauge as having a PTO. The settings are left empty until Open decodes the real
        /// configuration.
        /// </summary>
        public G800Gauge(ISerial p, string version)
        {
            port = p;
            Version = version.Replace('_', ' ');
            Settings = new();
            SettingsBackup = new();
            SaveKey = 0;
            HasPto = version.Contains("G812");

        }
        /// <summary>
        /// Sends the current UTC time with the configuration request, decodes the reply into
        /// Settings, and starts polling only when every check passes. Each failure path logs a
        /// reason and returns false.
        /// </summary>
        public async Task<bool> Open()
        {
            onLogMessage("Requesting configuration\r");
            ByteBuffer cmd = new ByteBuffer("AT+CFG?");
            ByteBuffer time = new ByteBuffer();
            // Seven UInt16 fields in the order second, minute, hour, day, month, year and day of
            // week (Sunday is 0).
            var now = DateTime.UtcNow;

            time.AddUInt16((ushort)now.Second);
            time.AddUInt16((ushort)now.Minute);
            time.AddUInt16((ushort)now.Hour);
            time.AddUInt16((ushort)now.Day);
            time.AddUInt16((ushort)now.Month);
            time.AddUInt16((ushort)now.Year);
            time.AddUInt16((ushort)now.DayOfWeek);

            // ToBase64 is applied before the carriage return is added, so the terminator is left
            // outside the encoded part.
            time.ToBase64();

            time.Add((byte)'\r');
            cmd.AddByteBuffer(time);

            ByteBuffer buff;
            OperationResult ans = await ReadLine(cmd.ToString(), 500);
            if (ans.Result)
            {
                onLogMessage("Got configuration, decoding it...\r");
                string[] c = ans.String.Split(',');
                if (c.Length > 1)
                {
                    buff = new ByteBuffer(c[1]);
                    if (buff.FromB64())
                    {
                        Channels = buff.GetUInt8();
                        // Required size is 1 channel byte + 1 option byte + 4 serial bytes + 4
                        // edge bytes = 10, plus 8 bytes per channel. For 4 channels that is 32 +
                        // 10 = 42 bytes.
                        int length = Channels * 4 * 2;
                        length += 10;
                        if (buff.Count >= length)
                        {
                            onLogMessage("Got correct number of bytes\r");
                            try
                            {
                                // Packed options byte: the low nibble is the temperature-unit flag
                                // and the high nibble is the selected tank. For example, 0x31
                                // gives Fahrenheit and tank 3.
                                int opts = buff.GetUInt8();

                                Settings = new(Channels);
                                Settings.Fahrenheit = Convert.ToBoolean(opts&0xF);

                                // A tank index that is not a valid channel falls back to 0. For
                                // example, tank 3 on a 2-channel gauge becomes 0.
                                SelectedTankPointer = opts >> 4;
                                SelectedTankPointer = (SelectedTankPointer < 0)?0:SelectedTankPointer;
                                SelectedTankPointer = (SelectedTankPointer >= Channels)?0:SelectedTankPointer;

                                SerialNumber = buff.GetInt32();
                                for (int p = 0; p < Channels; p++)
                                {
                                    Settings.Alarms[p].Reset = buff.GetUInt16();
                                    Settings.Alarms[p].Warning = buff.GetUInt16();
                                    Settings.Alarms[p].Overflow = buff.GetUInt16();
                                    Settings.Alarms[p].Temperature = buff.GetInt16();
                                }
                                Settings.ResetEdge = buff.GetUInt8();
                                Settings.WarningEdge = buff.GetUInt8();
                                Settings.ShutdownEdge = buff.GetUInt8();
                                Settings.TemperatureEdge = buff.GetUInt8();

                                // The backup copy is taken only after a full decode, so
                                // SettingsBackup always matches the last configuration read from
                                // the device.
                                SettingsBackup = Settings.Clone();
                                goOnline();
                                return true;
                            }
                            catch (Exception e)
                            {
                                onLogMessage(e.Message + Environment.NewLine);
                            }
                        }
                        else
                        {
                            onLogMessage("Got incorrect number of bytes\r");
                        }
                    }
                    else
                    {
                        onLogMessage("Corrupted Base64, can't decode\r");
                    }
                }
                else
                {
                    onLogMessage("Malformed response, can't decode\r");
                }
            }
            else
            {
                onLogMessage("No response to configuration request\r");
                // Blocks the calling thread for 500 ms before false is returned.
                Thread.Sleep(500);
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless Open succeeded. Clearing online first ends the polling loop and
        /// makes getRTUpdate return early, so no status request races the disconnect command.
        /// </summary>
        public async Task Close()
        {
            if (online)
            {
                online = false;
                await ReadLine("AT+DISC\r", 500);
                port.Close();
            }
        }

        /// <summary>
        /// The payload is SaveKey (2 bytes), the Fahrenheit flag (1), the channel count (1), 8
        /// bytes per channel and 4 edge bytes. For 4 channels that is 8 + 32 = 40 bytes. Its field
        /// order differs from the configuration read in Open: it has no serial number or tank byte.
        /// </summary>
        public async Task<string> SaveSettings()
        {
            ByteBuffer buff;
            ByteBuffer payload = new ByteBuffer("AT+CFG,");

            buff = new ByteBuffer();

            buff.AddUInt16(SaveKey);
            buff.Add((byte)((Settings.Fahrenheit)?1:0));
            buff.Add((byte)Channels);

            for (int p = 0; p < Channels; p++)
            {
                buff.AddUInt16((ushort)Settings.Alarms[p].Reset);
                buff.AddUInt16((ushort)Settings.Alarms[p].Warning);
                buff.AddUInt16((ushort)Settings.Alarms[p].Overflow);
                buff.AddInt16((short)Settings.Alarms[p].Temperature);
            }
            buff.Add(Settings.ResetEdge);
            buff.Add(Settings.WarningEdge);
            buff.Add(Settings.ShutdownEdge);
            buff.Add(Settings.TemperatureEdge);
            buff.ToBase64();

            buff.Add((byte)'\r');

            payload.AddByteBuffer(buff);

            OperationResult ans = await ReadLine(payload.ToString(), 500);
            // The device reply text is returned as is, so callers must check its content
            // themselves to see whether the save was accepted.
            return ans.Result ? ans.String : "No response";

        }

        /// <summary>
        /// Guards the port so that only one command and reply are in flight at a time. goOnline
        /// replaces it with a fresh instance each time the gauge goes online.
        /// </summary>
        protected SemaphoreSlim portLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Shared between callers and the polling thread: a pending forced poll, the timeout state
        /// of the last exchange, the number of polls still to skip, and whether the loop should
        /// run.
        /// </summary>
        volatile bool scheduleForcedUpdate = false;
        static readonly int rtPacketSize = 12;
        RTPacketV1 state;
        volatile bool timed_out = false;
        volatile int skipUpdate = 0;
        volatile bool online = false;
        /// <summary>
        /// If the lock is free, a status request is started right away and not awaited. Otherwise
        /// the flag makes the polling loop request one on its next pass.
        /// </summary>
        public void ForceUpdate()
        {
            if (portLock.CurrentCount > 0)
                getRTUpdate();
            else
                scheduleForcedUpdate = true;
        }

        /// <summary>
        /// Sent in every status request in the order reset, warning, overflow, temperature,
        /// selected tank.
        /// </summary>
        public int ResetPointer { get; set; } = 0;
        public int WarningPointer { get; set; } = 0;
        public int TemperaturePointer { get; set; } = 0;
        public int OverflowPointer { get; set; } = 0;
        public int SelectedTankPointer { get; set; } = 0;
        /// <summary>
        /// Indexed by the calibration header's decimal-point count. Any count of 4 or more falls
        /// back to "0000".
        /// </summary>
        public static readonly string[] FloatDisplayFormat = ["0000", "0.0", "0.00", "0.000"];
        /// <summary>
        /// Reads the header first, then fetches the points in blocks of up to 80, reporting
        /// progress as a fraction and failures as -1 with a message. A partial table is still
        /// returned; the -1 callback reports the shortfall.
        /// </summary>
        public async Task<Calibration?> ReadCalibrationTable(int index, Action<double, string> callback)
        {
            Calibration ?cal = null;
            string? error = "No exception";
            OperationResult ans = await ReadLine(string.Format("AT+CALHEAD?,{0}\r", index), 1000);
            if (ans.Result)
            {
                string[] p = ans.String.Split(',');
                if (p.Length > 1)
                {
                    if (p[0].Equals("CALHEAD"))
                    {
                        var buff = new ByteBuffer(p[1]);
                        if (buff.FromB64())
                        {
                            // The reply echoes the table index, and a mismatch rejects the header
                            // before any point is requested.
                            var id = buff.GetUInt16();
                            if (id == index)
                            {
                                cal = new Calibration();
                                cal.Header.units = (VolumeUnits)buff.GetUInt16();
                                cal.Header.decPoint = buff.GetUInt16();
                                cal.Header.length = buff.GetUInt16();
                                cal.Header.barOffset = buff.GetUInt16();
                                cal.Header.tableOffset = buff.GetUInt16();
                                cal.Header.levelMode = (LevelMode)buff.GetUInt16();
                                cal.Header.maxVolume = buff.GetFloat();
                                cal.Header.label = buff.GetString(32).Trim('\0');

                                // For example, decPoint 2 selects "0.00", so 7.25 becomes "7.25",
                                // then "725" with the dot removed, and " 725" after padding to 4.
                                string DisplayFormat = FloatDisplayFormat[(cal.Header.decPoint >= FloatDisplayFormat.Length) ? 0 : cal.Header.decPoint];

                                // Integer division happens before the conversion. For a length of
                                // 160, the count is 160/80 + 1 = 3, and the ticks are 1/3 for the
                                // header, then 2/3 and 3/3 for the two 80-point blocks.
                                double update_count = ((cal.Header.length / 80) + 1);
                                double updates = 1;
                                callback(updates++ / update_count, "");

                                int left = cal.Header.length;
                                for (int start = 0; left > 0;)
                                {
                                    // A block is 80 points or whatever is left. For example, 200
                                    // points are requested as 80, 80 and 40 starting at offsets 0,
                                    // 80 and 160.
                                    int points = (left < 80) ? left : 80;

                                    ByteBuffer cmd = new ByteBuffer("AT+CALPT?,");
                                    buff = new ByteBuffer();
                                    // Request payload is table index, start offset and point
                                    // count, each as a UInt16.
                                    buff.AddUInt16((ushort)index);
                                    buff.AddUInt16((ushort)start);
                                    buff.AddUInt16((ushort)points);
                                    buff.ToBase64();
                                    buff.Add((byte)'\r');
                                    cmd.AddByteBuffer(buff);

                                    ans = await ReadLine(cmd.ToString(), 1000);
                                    if (ans.Result)
                                    {
                                        p = ans.String.Split(',');
                                        if (p.Length > 1)
                                        {
                                            if (p[0].Equals("CALPT"))
                                            {
                                                buff = new ByteBuffer(p[1]);
                                                if (buff.FromB64())
                                                {
                                                    // Each point is a 4-byte float, so the decoded
                                                    // payload is split into 4-byte pieces.
                                                    var co = buff.ToArray().Chunk(4);


                                                    var points_in = new List<Point>();
                                                    foreach (var cm in co)
                                                    {
                                                        ByteBuffer z = new ByteBuffer(cm);
                                                        Point d = new Point();
                                                        d.Value = z.GetFloat();
                                                        d.Display = d.Value.ToString(DisplayFormat).Replace(".", "").PadLeft(4);
                                                        points_in.Add(d);
                                                    }
                                                    cal.Points.AddRange(points_in);
                                                }
                                                else
                                                {
                                                    error = "CalPt BadB64: " + ans.String;
                                                }
                                            }
                                            else
                                            {
                                                error = "Race condition, update received instead of cal point";
                                            }
                                        }
                                        else
                                        {
                                            error = "CalPt malformed ans";
                                        }

                                    }
                                    else
                                    {
                                        error = "CalPt no response";
                                    }
                                    // Progress depends only on whether a reply arrived. A reply
                                    // that failed to parse still advances start, leaving that
                                    // block's points missing, and the final count check then
                                    // reports the table as incomplete.
                                    if (ans.Result)
                                    {
                                        left -= points;
                                        start += points;
                                        callback(updates++ / update_count, "");
                                        error = start + " " + ans.String;
                                    }
                                    else
                                    {
                                        error = "No response";
                                        break;
                                    }

                                }

                                

                            }
                            else
                            {
                                error = "Invalid table requested " + index;
                            }
                        }
                        else
                        {
                            error = "Bad base64 header" + ans.String;
                        }
                    }
                    else
                    {
                        error = "Race condition, update received instead of header";
                    }
                }
                else
                {
                    error = "Malformed header response, expected 2 parts";
                }
            }
            else
            {
                error = "No response to table request";
            }

            // A null table means the header stage failed; a count mismatch means some blocks were
            // lost or short.
            if (cal == null)
            {
                callback(-1.0, error);
            }
            else if (cal.Header.length != cal.Points.Count)
            {
                callback(-1.0, string.Format("Incomplete table, expected {0} entries, received {1}", cal.Header.length, cal.Points.Count));
            }
            return cal;
        }

        /// <summary>
        /// Sends the header, then the points in blocks of 40 to the address the device returns,
        /// then asks the device to commit the table. Progress is reported as a fraction, and any
        /// failure is reported once as -1 with a message.
        /// </summary>
        public async Task WriteCalibration(int index, Calibration? cal, Action<double, string> callback)
        {
            string? answer = "Sequence (not) OK";
            bool go = false;
            Int32 address = -1;

            if (cal != null)
            {
                // For example, 120 points give 120/40 + 1 = 4 steps: the header, then three
                // 40-point blocks.
                int updateCount = cal.Points.Count / 40 + 1;
                int updates = 0;
                ByteBuffer cmd = new ByteBuffer("AT+CALHEAD=");
                ByteBuffer header = new ByteBuffer();

                header.AddUInt16(SaveKey);
                header.AddUInt16((ushort)index);
                header.AddUInt16((ushort)cal.Header.units);
                header.AddUInt16((ushort)cal.Header.levelMode);

                // Only modes that index TableLengths are capped. For example, a mode value of 2
                // limits the table to 349 points, and length and maxVolume are reset from the
                // trimmed list.
                if (cal.Header.levelMode < LevelMode.Unknown)
                {
                    int maxLength = TableLengths[(int)cal.Header.levelMode];
                    if (cal.Points.Count > maxLength)
                    {
                        // Modifies the caller's Calibration object in place, not a copy.
                        cal.Points.RemoveRange(maxLength, cal.Points.Count - maxLength);
                        cal.Header.length = (ushort)cal.Points.Count;
                        cal.Header.maxVolume = cal.Points.Last().Value;
                    }
                }

                header.AddUInt16(cal.Header.decPoint);
                header.AddUInt16(cal.Header.length);
                header.AddUInt16(cal.Header.tableOffset);
                header.AddFloat(cal.Header.maxVolume);
                header.AddString(cal.Header.label.PadRight(32, '\0'));
                header.ToBase64();
                header.Add((byte)'\r');

                cmd.AddByteBuffer(header);
                OperationResult ans = await ReadLine(cmd.ToString(), 500);
                if (ans.Result)
                {
                    string[] k = ans.String.Split(',');
                    if (k.Length > 1)
                    {
                        if (k[0].Equals("CALHEAD"))
                        {
                            header = new ByteBuffer(k[1]);
                            if (header.FromB64())
                            {
                                // The device answers the header with a 32-bit start address for
                                // the point data, which later blocks are written to.
                                address = header.GetInt32();
                                answer = address.ToString("X8");
                                updates++;
                                callback((double)updates / updateCount, "");
                                go = true;
                            }
                            else
                            {
                                answer = "Header response error, bad B64 " + ans.String;
                                go = false;
                            }
                        }
                        else
                        {
                            answer = "Wrong header write response " + ans.String;
                            go = false;
                        }
                    }
                    else
                    {
                        answer = ans.String;
                        go = false;
                    }
                }
                else
                {
                    answer = "No response to header write";
                }



                if (go)
                {
                    // A single bad block clears go, which ends the loop and skips the commit.
                    var chunks = cal.Points.ToArray().Chunk(40).ToArray();
                    for (int p = 0; (p < chunks.Length) && go; p++)
                    {
                        cmd = new ByteBuffer("AT+CALPT=");
                        header.Clear();
                        // Each block carries its target address, its point count, then for each
                        // point its value followed by its display string.
                        header.AddInt32(address);
                        header.AddUInt16((ushort)chunks[p].Length);
                        foreach (var r in chunks[p])
                        {
                            header.AddFloat(r.Value);
                            header.AddString(r.Display);
                        }
                        header.ToBase64();
                        header.Add((byte)'\r');

                        cmd.AddByteBuffer(header);
                        ans = await ReadLine(cmd.ToString(), 1000);
                        if (ans.Result)
                        {
                            updates++;
                            callback((double)updates / updateCount, "");
                        }
                        else
                        {
                            go = false;
                            answer = "No CALPT Ack, Aborted";
                        }
                        // The address advances 8 per point sent. For example, a 40-point block
                        // moves it by 320 (0x140).
                        address += chunks[p].Length * 8;
                    }
                    chunks = null;
                }

                if (go)
                {
                    // After a successful commit, the callback gets 1.0 and then -1.0 together with
                    // the device reply as the message.
                    ans = await ReadLine(String.Format("AT+CALWR={0}\r", index), 1000);
                    callback(1.0, "");
                    if (ans.Result)
                    {
                        callback(-1.0, ans.String);
                    }
                }
                header = null;
            }
            else
            {
                answer = "Nothing to send, table is null";
            }
            // The message holds the reason for the first failure, or the null-table text.
            if (go == false)
            {
                callback(-1.0, answer);
            }

        }

        /// <summary>
        /// Returns the latest log address from offset 0 and the entry count from offset 4 of the
        /// decoded reply. A count of -1 means the request or decode failed.
        /// </summary>
        public async Task<(uint latest, int count)> GetNumberOfLogsAvailable()
        {
            int count = -1;
            uint latest = 0;
            var head = await ReadLine("AT+LOGHEAD?\r", 1000);
            if (head.Result)
            {
                string[] temp = head.String.Split(",");
                if ((temp.Length > 1) && temp[0].Contains("LOGHEAD"))
                {
                    var buffer = new ByteBuffer(temp[1]);
                    if (buffer.FromB64())
                    {
                        latest = buffer.GetUInt32(0);
                        count = buffer.GetInt32(4);
                    }
                }
            }
            return (latest, count);
        }
        /// <summary>
        /// Asks for the given log addresses in one command and decodes the fixed 16-byte entries
        /// returned. Exceptions are caught, and whatever was decoded before the failure is
        /// returned.
        /// </summary>
        public async Task<List<BasicLogEntry>> RetrieveEvents(List<uint> eventAddresses)
        {
            List<BasicLogEntry> events = new();
            ByteBuffer cmd = new ByteBuffer("AT+GETLOGS=");
            ByteBuffer bits = new();
            // Payload is an Int32 count followed by one UInt32 per address, Base64-encoded before
            // the terminator is added.
            bits.AddInt32(eventAddresses.Count);
            for (int p = 0; p < eventAddresses.Count; p++)
                bits.AddUInt32(eventAddresses[p]);
            bits.ToBase64();
            cmd.AddRange(bits);
            cmd.Add((byte)'\r');

            try
            {
                OperationResult ans = await ReadLine(cmd.ToString(), 1000);
                
                if (ans.Result)
                {
                    string[] temp = ans.String.Split(",");
                    if ((temp.Length > 1) && (temp[0].Contains("GETLOGS")))
                    {
                        bits = new ByteBuffer(temp[1]);
                        if (bits.FromB64())
                        {
                            // The first byte is the number of messages returned 
                            int records = bits[0];
                            // The two header bytes are removed, so record N starts at byte N*16 of
                            // the remaining data. For example, 3 records use bytes 0 to 47.
                            bits.RemoveRange(0, 2);

                            for (int re = 0; re < records; re++)
                            {
                                events.Add(BasicLogEntry.Deserialize(bits.GetRange(re * 16, 16).ToArray()));
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {

            }
            return events;
        }

        /// <summary>
        /// Every command goes through here: it waits for the port lock on a worker thread, discards
        /// a stale line if the previous exchange timed out, sends the command, and on failure tries
        /// one more read to pick up a late reply. With a 500 ms timeout, a call can wait about 250
        /// + 500 + 500 ms in the worst case.
        /// </summary>
        public async Task<OperationResult> ReadLine(string cmd, uint timeout)
        {
            OperationResult ans = new(false, "none");
            await Task.Run(async () =>
            {
                try
                {
                    // Synchronous wait inside Task.Run, so the calling thread is not blocked while
                    // another exchange holds the port.
                    portLock.Wait();
                    // A reply from an earlier timed-out command may still be queued; reading it
                    // off first keeps it from being taken as this command's answer.
                    if (timed_out)
                    {
                        await port.ReadLine(250);
                        timed_out = false;
                    }
                    ans = await port.ReadLine(cmd, timeout);
                }
                catch
                {
                    ans = new(false,"catch");
                }
                finally
                {
                    // The second read catches a reply that came after the timeout, or a status
                    // line that came before this command's answer.
                    if (ans.Result == false)
                    {
                        OperationResult ans2;
                        try
                        {
                            ans2 = await port.ReadLine(timeout);
                        }
                        catch
                        {
                            ans2 = new(false, "catch");
                        }
                        if (ans2.Result)
                        {
                            // We have received a repsonse of data that was NOT expected
                            skipUpdate = 2;
                            // An unexpected line that is a status packet is decoded and delivered
                            // as a normal real-time update, and the polling loop skips its next
                            // two requests.
                            string[] temp = ans2.String.Split(',');
                            if ((temp.Length > 1) && (temp[0].Equals("STA")))
                            {
                                ByteBuffer b = new(temp[1]);
                                if (b.FromB64())
                                {
                                    // Decoded only when the byte count does not exceed Channels*12
                                    // + 16. For example, with 4 channels that limit is 64 bytes.
                                    if((Channels*rtPacketSize+16) >= b.Count)
                                    {
                                        onRTUpdateReceived(new RTPacketV1(b, Channels));
                                    }
                                }
                            }
                            else
                            {
                                // a late reply to this command; a status line is no answer to it
                                ans = ans2;
                            }
                        }
                    }
                    // Records whether this exchange failed, so that the next call drains a
                    // possible late reply first.
                    timed_out = (ans.Result == false);
                    portLock.Release();
                }
            });
            return ans;
        }

        // this is a one and done, sends the status request and waits, if the status packet isn't received in time then ignore
        protected async Task getRTUpdate()
        {
            // Returns without sending anything once Close has cleared the online flag.
            if (!online)
                return;
            ByteBuffer cmd = new ByteBuffer("AT+STA");
            ByteBuffer pointers = new();
            pointers.AddUInt16((ushort)ResetPointer);
            pointers.AddUInt16((ushort)WarningPointer);
            pointers.AddUInt16((ushort)OverflowPointer);
            pointers.AddUInt16((ushort)TemperaturePointer);
            pointers.AddUInt16((ushort)SelectedTankPointer);

            // Override flags become bits in index order. For example, overrides 0 and 3 set give 1
            // | 8 = 9, and every flag is cleared once it has been packed.
            int overrides = 0;
            for (int o = 0; o < Overrides.Length; o++)
            {
                overrides |= ((Overrides[o]) ? 1 : 0) << o;
                Overrides[o] = false;
            }
            pointers.AddUInt16((ushort)overrides);

            pointers.ToBase64();
            cmd.AddByteBuffer(pointers);
            cmd.Add((byte)'\r');
            // A status request with no reply is only written to the console; the next poll tries
            // again.
            OperationResult ans = await ReadLine(cmd.ToString(), 500);
            if (ans.Result)
            {
                string[] temp = ans.String.Split(',');
                if (temp.Length > 1)
                {
                    ByteBuffer b = new(temp[1]);
                    if (b.FromB64())
                    {
                        // Same size guard as the status line in ReadLine but with 20 spare bytes.
                        // For example, with 4 channels it accepts up to 68 bytes.
                        if ((Channels * rtPacketSize + 20) >= b.Count)
                        {

                            onRTUpdateReceived(new RTPacketV1(b, Channels));
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine(ans.String);
            }
        }

        /// <summary>
        /// Starts the background polling loop once. The loop runs until Close clears online, and
        /// the first pass polls right away because of the forced flag.
        /// </summary>
        protected void goOnline()
        {
            if (!online)
            {
                // A fresh lock makes sure a lock left held by an earlier session cannot block the
                // new loop.
                portLock = new SemaphoreSlim(1, 1);
                var sw = Stopwatch.StartNew();
                scheduleForcedUpdate = true;
                online = true;
                Task.Run(async () =>
                {
                    while (online)
                    {
                        // A poll is due when 500 ms have passed or a forced update is pending. A
                        // skipped poll still counts as a poll and restarts the timer.
                        if ((sw.ElapsedMilliseconds >= 500) || scheduleForcedUpdate)
                        {
                            if (skipUpdate < 1)
                            {
                                await getRTUpdate();
                            }
                            else
                            {
                                skipUpdate--;
                            }
                            scheduleForcedUpdate = false;
                            sw.Restart();
                        }

                        // Checks every 5 ms; the status poll itself is awaited, so there is never
                        // more than one poll from this loop at a time.
                        Thread.Sleep(5);
                    }
                });
            }
        }
    }
}
