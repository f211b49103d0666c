/*
 * Holds volume calibration tables and moves them between the app and a device over AT commands.
 * CalibrationFile turns a raw float list, a device File or a TgpCalibrationFile into numbered
 * CalibrationPoint display rows. To push a File, CalibrationHandler sends a header with
 * AT+CALHEADER= and takes the start address from the reply. It then sends points in chunks of 32
 * with AT+CALPT= and finishes with AT+CALCOMMIT. Pulling reads the header with AT+CALHEAD? and
 * fetches points in chunks of 32. Progress goes out as Start, Tick and End events posted to the
 * synchronization context captured at construction.
 */
using ISerialMP;
using System.Globalization;
using System.Linq;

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
        /// <summary>
        /// Keys are decimal places 0 to 3; a DecimalPointLocation outside that range makes the
        /// constructors' lookup throw KeyNotFoundException.
        /// </summary>
        public readonly Dictionary<int, string> _volumeFormats = new Dictionary<int, string>
        {
            { 0, "0" },
            { 1, "0.0" },
            { 2, "0.00" },
            { 3, "0.000" },
        };

        public List<CalibrationPoint> CalibrationPoints { get; set; }

        /// <summary>The level between two table points: a third, sixth or tenth of an inch, else a quarter.</summary>
        public static decimal LevelStep(LevelMode mode) =>
            mode is LevelMode.Third_inch or LevelMode.Sixth_inch or LevelMode.Tenth_inch ? 1m / (int)mode : 0.25m;

        public CalibrationFile()
        {
            CalibrationPoints = new List<CalibrationPoint>();
        }

        /// <summary>
        /// The level step is fixed at 0.25, and decimal places come from the last value, so the
        /// list must not be empty, since Last throws on an empty list. Example: a last value of 150
        /// gives 1 place and format 0.0.
        /// </summary>
        public CalibrationFile(List<float> floats)
        {
            decimal levelStep = 0.25m;
            CalibrationPoints = new List<CalibrationPoint>();
            DecimalPointLocation = (byte)getDecimalPointLocation(floats);
            for (int i = 0; i < floats.Count; i++)
            {
                CalibrationPoints.Add(new CalibrationPoint(i, floats[i], _volumeFormats[DecimalPointLocation], levelStep));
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
            // Third, sixth and tenth inch modes step by 1/3, 1/6 and 1/10; every other mode,
            // including NA, steps by 0.25.
            decimal unit = LevelStep(InchesMode);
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
            decimal unit = LevelStep(InchesMode);

            string volumeFormat = _volumeFormats[DecimalPointLocation];
            // Each Tgp volume gets index i + 1, so with a 0.25 step the first volume sits at level
            // 0.25 with N 2. The inserted zero row takes index 0, N 1 and level 0.00.
            CalibrationPoints = tgpCalibrationFile.VolumePoints.Select((volume, i) => new CalibrationPoint(i + 1, volume, volumeFormat, unit)).ToList();
            CalibrationPoints.Insert(0, new CalibrationPoint(0, 0, volumeFormat, decimal.Zero));
        }

        /// <summary>
        /// Picks decimal places by magnitude with strict comparisons: 1000 gives 0, 999 and 150
        /// give 1, 50 gives 2, and 9 or less gives 3.
        /// </summary>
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

            /// <summary>
            /// N is one-based. Volume uses the current culture, while VolumeGauge uses the
            /// invariant culture with the point removed and is left-padded to at least four
            /// characters. For example, 1.5 with format 0.0 gives "  15", and 12.5 with 0.00 gives
            /// 1250.
            /// </summary>
            public CalibrationPoint(int index, float volume, string volumeFormat, decimal levelStep)
            {
                N = index + 1;
                Level = (index * levelStep).ToString("0.00");
                Volume = volume.ToString(volumeFormat);
                VolumeGauge = volume.ToString(volumeFormat, CultureInfo.InvariantCulture).Replace(".", "").PadLeft(4, ' ');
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
        NA = -1,
        mmss = 0,
        Third_inch = 3,
        Quarter_inch = 4,
        Sixth_inch = 6,
        Tenth_inch = 10,
        G806 = 8,
    }

    /// <summary>
    /// The order matches the v_strings table in the G818 BLEPacket, which shows Invalid and any
    /// code past Custom as Bbls.
    /// </summary>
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
        Invalid,
    }

	public class CalibrationHandler
	{
		public enum Message { Start,End,Tick }
		public class File
		{
			public LevelMode Mode = LevelMode.NA;
			public byte Units = 0;
			public byte DecimalPoint = 0;
			public string Label = "";
			public ushort BarOffset;
			public ushort TableOffset;
			public List<VolumePoint> CalibrationData = new List<VolumePoint>();

		}
		public class VolumePoint
		{
			public VolumePoint(string display_,float value_) { Display = display_;Value = value_;}
			public string Display { get;}
			public float Value { get;}
		}
		public CalibrationHandler(EmbeddedModel dev, File cal) 
		{ 
			dev_ = dev;
			cal_ = cal;
			// Events are posted to the context current at construction, such as a UI thread;
			// without one, a default SynchronizationContext queues them to the thread pool.
			sysSyncContext_ = SynchronizationContext.Current ?? new SynchronizationContext();
		}
		/// <summary>
		/// Start carries 0 and End carries 0. Tick carries the chunk count when pushing and the
		/// entries still to fetch when pulling.
		/// </summary>
		public event EventHandler<(Message message,int total)> CalibrationEvent;
		protected void onCalibrationEvent((Message message,int total) m)
		{
			sysSyncContext_?.Post(_ =>
			{
				CalibrationEvent?.Invoke(this,m);
			}, null);
		}

		EmbeddedModel dev_;
		File cal_;
		protected SynchronizationContext? sysSyncContext_;
		/// <summary>
		/// The header holds the save key, units, decimal point and point count as UInt16 values. A
		/// label cut or NUL-padded to exactly 32 characters follows, then the bar and table
		/// offsets; the whole is base64-encoded and ended with a carriage return.
		/// </summary>
		protected async Task<(bool done, uint address)> SetupCalibrationDownload()
		{
			ByteBuffer cmd = new ByteBuffer("AT+CALHEADER=");

			ByteBuffer work = new ByteBuffer();
			work.AddUInt16(dev_.SaveKey);
			work.AddUInt16(cal_.Units);
			work.AddUInt16(cal_.DecimalPoint);
			work.AddUInt16((ushort)cal_.CalibrationData.Count);
			string label;
			if (cal_.Label.Length > 32) label = cal_.Label.Substring(0, 32);
			else
				label = cal_.Label.PadRight(32, '\0');
			work.AddString(label);
			work.AddUInt16(cal_.BarOffset);
			work.AddUInt16(cal_.TableOffset);
			work.ToBase64();
			work.Add((byte)'\r');
			cmd.AddRange(work);

			OperationResult r = await dev_.ReadLine(cmd.ToString(), 1000);
			if (r.Result)
			{
				// A good reply has a first field containing CALHEAD and a base64 second field
				// whose first four bytes are the start address. NOLEVEL and BAD KEY return false
				// with their own log line. Any other reply, a bad base64 field or no
				// acknowledgment ends at the unknown-response log.
				var parts = r.String.Split(',');
				if (parts.Length > 1)
				{
					if (parts[0].Contains("CALHEAD"))
					{
						work = new ByteBuffer(parts[1]);
						if (work.FromB64())
						{

							uint address = work.GetUInt32(0);
							onCalibrationEvent((Message.Start, 0));
							return (true, address);
						}
					}
					else if (parts[0].Contains("NOLEVEL"))
					{
						dev_.writeLog("No reference level available, can't calibrate");
						return (false, 0);
					}
					else if (parts[0].Contains("BAD KEY"))
					{
						dev_.writeLog("Calibration failed, Bad BLE Key");
						return (false, 0);
					}

				}
			}
			else
			{
				dev_.writeLog("Calibration header not acknowledged.");
			}
			dev_.writeLog("Calibration failed, unknown response: "+r.String);
			return (false, 0);

		}
		/// <summary>
		/// Runs the same exchange as SetupCalibrationDownload, but clears the port first. It also
		/// returns the logged text, or All OK on success, for PushCalibrationWithResponse to pass
		/// on.
		/// </summary>
		protected async Task<(bool done, uint address,string response)> SetupCalibrationDownloadWithResponse()
		{
			ByteBuffer cmd = new ByteBuffer("AT+CALHEADER=");

			ByteBuffer work = new ByteBuffer();
			work.AddUInt16(dev_.SaveKey);
			work.AddUInt16(cal_.Units);
			work.AddUInt16(cal_.DecimalPoint);
			work.AddUInt16((ushort)cal_.CalibrationData.Count);
			string label;
			if (cal_.Label.Length > 32) label = cal_.Label.Substring(0, 32);
			else
				label = cal_.Label.PadRight(32, '\0');
			work.AddString(label);
			work.AddUInt16(cal_.BarOffset);
			work.AddUInt16(cal_.TableOffset);
			work.ToBase64();
			work.Add((byte)'\r');
			cmd.AddRange(work);
			dev_.Port.Clear();
			OperationResult r = await dev_.ReadLine(cmd.ToString(), 1000);
			if (r.Result)
			{
				var parts = r.String.Split(',');
				if (parts.Length > 1)
				{
					if (parts[0].Contains("CALHEAD"))
					{
						work = new ByteBuffer(parts[1]);
						if (work.FromB64())
						{

							uint address = work.GetUInt32(0);
							onCalibrationEvent((Message.Start, 0));
							return (true, address,"All OK");
						}
					}
					else if (parts[0].Contains("NOLEVEL"))
					{
						dev_.writeLog("No reference level available, can't calibrate");
						return (false, 0,"No reference level available, can't calibrate");
					}
					else if (parts[0].Contains("BAD KEY"))
					{
						dev_.writeLog("Calibration failed, Bad BLE Key");
						return (false, 0, "Calibration failed, Bad BLE Key");
					}

				}
			}
			else
			{
				dev_.writeLog("Calibration header not acknowledged.");
			}
			dev_.writeLog("Calibration failed, unknown response: " + r.String);
			return (false, 0, "Calibration failed, unknown response: " + r.String);

		}
		/// <summary>
		/// Groups consecutive items into lists of chunk items, the last one shorter: 70 items with
		/// chunk 32 give 32, 32 and 6. An empty source gives an empty list.
		/// </summary>
		public static List<List<T>> Split<T>(IList<T> source, int chunk)
		{
			return source
				.Select((x, i) => new { Index = i, Value = x })
				.GroupBy(x => x.Index / chunk)
				.Select(x => x.Select(v => v.Value).ToList())
				.ToList();
		}
		/// <summary>
		/// Returns an empty string on success, otherwise the first failure message; a header
		/// failure skips every point and the commit.
		/// </summary>
		public async Task<string> PushCalibrationWithResponse()
		{
			string msg = "";
			var header = await SetupCalibrationDownloadWithResponse();
			if (header.done)
			{
				uint address = header.address;
				var splits = Split<VolumePoint>(cal_.CalibrationData, 32);
				// Each Tick, before and after every chunk, carries the chunk total rather than the
				// chunk index, so listeners must count ticks to track progress.
				onCalibrationEvent((Message.Tick, splits.Count));
				for (int i = 0; i < splits.Count; ++i)
				{
					ByteBuffer cmd = new ByteBuffer("AT+CALPT=");
					ByteBuffer buff = new ByteBuffer();
					buff.AddUInt32(address);
					// Each chunk carries its start address and point count, then each point's
					// display string and float value.
					buff.AddUInt32((uint)splits[i].Count);
					for (int j = 0; j < splits[i].Count; ++j)
					{
						VolumePoint p = splits[i][j];
						buff.AddString(p.Display);
						buff.AddFloat(p.Value);
					}
					buff.ToBase64();
					cmd.AddRange(buff);
					cmd.Add((byte)'\r');
					OperationResult re = await dev_.ReadLine(cmd.ToString(), 1000);
					onCalibrationEvent((Message.Tick, splits.Count));
					if (re.Result)
					{
						dev_.writeLog(re.String);
					}
					else
					{
						msg = "Calibration points not acknowledged";
						dev_.writeLog(msg);
						break;
					}
					// Addresses advance 8 bytes per point, so a full 32-point chunk moves the
					// address by 256.
					address += (uint)(splits[i].Count * 8);
				}
				if (msg.Length == 0)
				{
					OperationResult re2 = await dev_.ReadLine("AT+CALCOMMIT\r", 1000);
					dev_.writeLog((re2.String ?? "NO RESPONSE\r"));
					if (!re2.Result) msg = "Calibration commit not acknowledged";
				}
			}
			else
			{
				msg = header.response;
			}
			// End is raised on every path, including header failure, where no Start was raised.
			onCalibrationEvent((Message.End, 0));
			return msg;
		}
		/// <summary>
		/// Follows the same sequence as PushCalibrationWithResponse, but failures only reach the
		/// log and a failed commit isn't reported.
		/// </summary>
		public async Task PushCalibration()
		{
			var header = await SetupCalibrationDownload();
			if (header.done)
			{
				uint address = header.address;
				bool acknowledged = true;
				var splits = Split<VolumePoint>(cal_.CalibrationData, 32);
				onCalibrationEvent((Message.Tick,splits.Count));
				for (int i = 0; i < splits.Count; ++i)
				{
					ByteBuffer cmd = new ByteBuffer("AT+CALPT=");
					ByteBuffer buff = new ByteBuffer();
					buff.AddUInt32(address);
					buff.AddUInt32((uint)splits[i].Count);
					for (int j = 0; j < splits[i].Count; ++j)
					{
						VolumePoint p = splits[i][j];
						buff.AddString(p.Display);
						buff.AddFloat(p.Value);
					}
					buff.ToBase64();
					cmd.AddRange(buff);
					cmd.Add((byte)'\r');
					OperationResult r = await dev_.ReadLine(cmd.ToString(), 1000);
					onCalibrationEvent((Message.Tick, splits.Count));
					if (r.Result)
					{
						dev_.writeLog(r.String);
					}
					else
					{
						dev_.writeLog("Calibration points not acknowledged");
						acknowledged = false;
						break;
					}
					address += (uint)(splits[i].Count * 8);
				}
				if (acknowledged)
				{
					OperationResult r2 = await dev_.ReadLine("AT+CALCOMMIT\r", 1000);
					dev_.writeLog((r2.String ?? "NO RESPONSE\r"));
				}
			}
			onCalibrationEvent((Message.End, 0));
		}
		/// <summary>
		/// Always returns a File, which keeps its defaults, such as empty CalibrationData, on any
		/// failure. Mode is not read from the reply and stays NA. Header fields come from fixed
		/// offsets in the decoded reply: units at 4, decimal point at 6, entry count at 8, a
		/// 32-byte label at 18, bar offset at 50 and table offset at 52.
		/// </summary>
		public async Task<File> PullCalibration()
		{
			dev_.Port.Clear();
			OperationResult r = await dev_.ReadLine("AT+CALHEAD?\r",1000);
			File f = new File();
			if (r.Result)
			{
				var parts = r.String.Split(',');
				if (parts.Length > 1 && parts[0].Contains("CALHEAD"))
				{
					ByteBuffer work = new ByteBuffer(parts[1]);
					if (work.FromB64())
					{
						f.Units = (byte)work.GetUInt16(4);
						f.DecimalPoint = (byte)work.GetUInt16(6);
						int len = work.GetUInt16(8);
						f.Label = work.GetString(18, 32).Trim();
						f.BarOffset = work.GetUInt16(50);
						f.TableOffset = work.GetUInt16(52);
						onCalibrationEvent((Message.Start, 0));
						var points = await getCalibration(len);
						// Points are kept only when every requested entry arrived; otherwise
						// CalibrationData stays empty.
						if(points.Count == len)
						{
							f.CalibrationData = points;
						}
						else
						{
							dev_.writeLog("Table length was less than number of entries received");
						}

					}
				}
				else
				{
					dev_.writeLog("Malformed calibration responsw. Label: " + (parts.Length > 0 ? parts[0] : "No Label"));
				}
			}
			onCalibrationEvent((Message.End,0));
			return f;
		}
		/// <summary>
		/// Requests entries in chunks of up to 32 by start index and count: 70 entries give
		/// requests (0, 32), (32, 32) and (64, 6).
		/// </summary>
		protected async Task<List<VolumePoint>> getCalibration(int len)
		{
			int totalEntries = len;
			int startPoint = 0;
			List<VolumePoint> pts = new List<VolumePoint>();
			onCalibrationEvent((Message.Tick,totalEntries));
			while (totalEntries > 0)
			{
				int pointCount = totalEntries > 32 ? 32 : totalEntries;
				ByteBuffer cmd = new ByteBuffer("AT+CALPT?");
				ByteBuffer work = new ByteBuffer();
				work.AddInt32(startPoint);
				work.AddInt32(pointCount);
				work.ToBase64();
				cmd.AddRange(work);
				cmd.Add((byte)'\r');
				// Counters advance before the reply is checked, so a failed or malformed chunk is
				// skipped rather than retried, and the result ends up shorter than len.
				totalEntries -= pointCount;
				startPoint += pointCount;
				var r = await dev_.ReadLine(cmd.ToString(),1000);
				onCalibrationEvent((Message.Tick, totalEntries));
				if (r.Result)
				{
					var parts = r.String.Split(',');
					if (parts.Length > 1)
					{
						work = new ByteBuffer(parts[1]);
						if (work.FromB64())
						{
							// A reply is used only when it decodes to exactly 8 bytes per
							// requested point: a 4-byte display string followed by a 4-byte float.
							if (pointCount * 8 == work.Count)
							{
								for (int i = 0; i < pointCount; ++i)
								{
									int idx = i * 8;
									var str_vol = work.GetString(idx, 4);
									var vol = work.GetFloat(idx + 4);
									pts.Add(new VolumePoint(str_vol, vol));
								}
							}
						}
					}
				}
			}
			return pts;
		}
	}
}
