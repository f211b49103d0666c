using ISerialMP;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace G818Sys
{
    // NOTHING IN THIS OBJECT DOES UI UPDATES
    // You should do thos in the class that uses this class, this is a commmunicator only
    public class EmbeddedModel
    {
        //
        // One shot events, backup, restore, events cmd, etc, removed delegages, raise synchronous
        // Short duration, timed, events, FW update, that need periodic UI updates, need an event for that event
        // Long, continuous events, e.g. live status and graphing, need events from them
        // There is no provided way to check if the port is reconnected after a disconnect, you need
        // to code that yourself if you need it. 
        //
        private ISerialMP.GenericDeviceRecord? deviceRecord;

        private SynchronizationContext? syncContext;  // used to marshal events onto the UI thead
        private EventHandler<String>? logEvent; // event handler for the port log event

        // time out and if an update is missed, prevents the timer from running when a session is ongoing
        private volatile bool timed_out;
        private volatile int skipUpdate;
        private int missedUpdates;
        private volatile bool rxEnabled;
        private Task rtUpdate = Task.CompletedTask; // the status polling loop, ends with the port closed after rxEnabled goes false
        protected SemaphoreSlim portLock;

        public EmbeddedModel(ISerialMP.GenericDeviceRecord record)
        {
            deviceRecord = record;
            syncContext = SynchronizationContext.Current ?? new SynchronizationContext(); // Marshall
            Port = deviceRecord.MakePort();
            VersionString = "";  //Since this is not nullable at construction, vs should be quiet now.
            ShortVersionString = ""; //Since this is not nullable at construction, vs should be quiet now.
            MockLevel = -1;
            Settings = new Settings();
            /////////////////////////////////////////////
            portLock = new SemaphoreSlim(1, 1);  //Guards the port during communications and backups
        }

        // INTERFACE
        public ISerial Port { get; protected set; }
        public string VersionString { get; protected set; }
        public string ShortVersionString { get; protected set; }
        public int MockLevel { get; set; }
        public bool IsConnected { get { return Port.IsOpen; } }
        public int WLevelSelected { get; set; }   //Orthogonal display elements
        public int RLevelSelected { get; set; }   //Orthogonal display elements
        public int SLevelSelected { get; set; }   //Orthogonal display elements
        public int AvailableLogs { get; set; }
        public UInt16 SaveKey { get; set; }

        public Settings Settings { get; protected set; }

        public event EventHandler<String> LogMessageEvent
        {
            add { logEvent += value; }
            remove { logEvent -= value; }
        }
        // this one happens when the device connects and is communcating or when it has been disconnected
        // this has to be connected on the UI thread to know connection was lost
        public event EventHandler<ISerialMP.OperationResult>? ConnectionChanged;
        protected void onConnectionChanged(ISerialMP.OperationResult result)
        {
            if (syncContext != null)
                syncContext.Post(_ => ConnectionChanged?.Invoke(this, result), null);  // marshals thread to UI
        }

        public event EventHandler<RTUpdatePacket>? NewUpdateAvailable;
        protected void onNewUpdateAvailable(RTUpdatePacket update)
        {
            if (syncContext != null)
                syncContext.Post(_ => NewUpdateAvailable?.Invoke(this, update), null);
        }
        public void Connect()
        {
            if (deviceRecord != null)
            {
                // Makes new port to reconnect on
                Port = deviceRecord.MakePort();
                // you should connect logEvent before trying to connect
                // This forwards this Model's port's connection changed event to 
                //  this Model's ConnectionChanged event
                Port.ConnectionChanged += Port_ConnectionChanged;
                Port.LogEvent += logEvent;
                Port.Open();
            }
        }
        public async Task<bool> ConnectAsync()
        {
            // a polling loop told to stop sends AT+DISC and closes the port before it opens again
            if (!rxEnabled) await Task.WhenAny(rtUpdate);
            // you should connect logEvent before trying to connect
            Port.LogEvent += logEvent;
            if ((await Port.Open()).Result)
            {
                if ((await Port.ReadLine("AT+VERSTR?\r", 1000)).Result)
                {
                    if (await GetVersion())
                    {
                        if (await GetSettings())
                        {
                            string dev = " - FW:";
                            string[] bits = VersionString.Split('_');
                            dev += (bits.Length > 2 ? bits[2] : "NA");
                            ShortVersionString = Settings.SerialNumber + dev;
                            await ClockSync(); //most of the time will be bad response
                            RT_Update();
                            Port.ConnectionChanged += Port_ConnectionChanged;
                            return true;
                        }
                        Port.Close(); //This is here because if settings are not available, this is a bad connect.
                    }
                    else 
                    { 
                        Port.Close();   //This is here because if version is not available, this is a bad connect.
                    }
                }
                else
                {
                    Port.Close();   //This is here because if the device does not answer, this is a bad connect.
                }
            }
            return false;
        }
        public async Task ConnectSynchronous()
        {
            if (deviceRecord != null)
            {
                // a polling loop told to stop closes its port before a new one replaces it
                if (!rxEnabled) await Task.WhenAny(rtUpdate);
                // Makes new port to reconnect on
                Port = deviceRecord.MakePort();
                Port.Mode = RxMode.Synchronous;
                // This forwards this Model's port's connection changed event to 
                //  this Model's ConnectionChanged event
                Port.ConnectionChanged += Port_ConnectionChanged;
                // you should connect logEvent before trying to connect
                Port.LogEvent += logEvent;
                ISerialMP.OperationResult result = await Port.Open();
                if (result.Result)
                {
                    if (await GetVersion())
                    {
                        if (await GetSettings())
                        {
                            await ClockSync();
                            RT_Update();
                            onConnectionChanged(new OperationResult(true, "Connected"));
                        }
                        else
                        {
                            onConnectionChanged(new OperationResult(false, "No response to settings request"));
                            Port.Close();
                        }
                    }
                    else
                    {
                        Port.Close();
                        onConnectionChanged(new OperationResult(false, "No response to version request"));
                    }
                }
                else
                {
                    Port.LogEvent -= logEvent;
                    onConnectionChanged(new OperationResult(false, result.String));
                }
            }
            else
            {
                onConnectionChanged(new OperationResult(false, "Null Record"));
            }
        }
        public void Disconnect()
        {
            rxEnabled = false;
        }
        public async Task<ISerialMP.OperationResult> ReadLine(string cmd, uint timeout)
        {
            // fail case
            ISerialMP.OperationResult ret = new ISerialMP.OperationResult(false, "none");
            
            await Task.Run(async () =>
            {
                try
                {
                    await portLock.WaitAsync();

                    if (timed_out)
                    {
                        await this.Port.ReadLine(250); //wait for response but don't accept
                        timed_out = false;
                    }
                    ret = await this.Port.ReadLine(cmd, timeout);
                }
                catch
                {
                    ret = new ISerialMP.OperationResult(false, "catch");
                }
                finally
                {
                    if (!ret.Result)
                    {
                        // just in case the command doesn't go out
                        ret = await Port.ReadLine(timeout);  // just in case our command doesn't go through
                        if (ret.Result)
                        {
                            skipUpdate = 2;
                        }
                    }
                    timed_out = !ret.Result;
                    this.portLock.Release();
                }
            });
            return ret;
        }

        private async void Port_ConnectionChanged(object? sender, ISerialMP.OperationResult r)
        {
            writeLog(r.String);
            if (!r.Result)
            {
                // stop the RT check if it is running
                rxEnabled = false;
                //It's free, no need to lock anything
                Port.ConnectionChanged -= Port_ConnectionChanged;
                Port.LogEvent -= logEvent;
                onConnectionChanged(new ISerialMP.OperationResult(false, "Port closed"));
            }
            else
            {
                if (await GetVersion())
                {
                    if (await GetSettings())
                    {
                        await ClockSync();
                        RT_Update();
                        onConnectionChanged(new OperationResult(true, "Connected"));
                    }
                    else
                    {
                        onConnectionChanged(new OperationResult(false, "No response to settings request"));
                        Port.Close();
                    }
                }
                else
                {
                    Port.Close();
                    onConnectionChanged(new OperationResult(false, "No response to version request"));
                }
            }
        }
        public async Task<bool> GetVersion()
        {
            ISerialMP.OperationResult ret = await Port.ReadLine("AT+VERSTR?\r", 1000);
            if (ret.Result)
            {
                VersionString = ret.String;
                Port.PostLog(ret.String);
                return true;
            }
            return false;
        }
        // Responds with uTC time and a timer value. if a zero is returned, I hope it is because the clock isn't set. 
        public async Task<string> ClockSync()
        {
            DateTime utc = DateTime.UtcNow;   //UTC is the default everywhere else
            ByteBuffer bb = new ByteBuffer("AT+RTC=");
            bb.AddString(utc.Second.ToString() + ",");
            bb.AddString(utc.Minute.ToString() + ",");
            bb.AddString(utc.Hour.ToString() + ",");
            bb.AddString(utc.Day.ToString() + ",");
            bb.AddString(((int)utc.DayOfWeek).ToString() + ",");
            bb.AddString(utc.Month.ToString() + ",");
            bb.AddString((utc.Year - 2000).ToString() + "\r");
            var result = await Port?.ReadLine(bb.ToString(), 500);   //No base64 here because hey
            return result.Result ? result.String : "No Response" ;
        }

        public async Task x()
        {
            using HttpClient client = new HttpClient(new HttpClientHandler());
            HttpResponseMessage resp;
            resp = await client.GetAsync("http://nist.time.gov/actualtime.cgi?lzbc=siqm9b");
            if ((resp != null) && (resp.StatusCode == HttpStatusCode.OK))
            {
                StreamReader sr = new StreamReader(resp.Content.ReadAsStream());
                string timeinfo = sr.ReadToEnd();
                string r = Regex.Match(timeinfo, @"(?<=\btime=\"")[^\""]*").Value;
                double a = (Convert.ToInt64(r) / 1000.0);
                DateTime origin = new DateTime(1970, 01, 01);
                origin = origin.AddMilliseconds(a);
                origin.ToLocalTime();
            }
            
        }

        // Returns true if successful at communications, false otherwise
        protected async Task<bool> GetSettings()
        {
            ISerialMP.OperationResult ret = await Port.ReadLine("AT+CFG?\r", 1000);
            if (ret.Result)
            {
                string[] bits = ret.String.Split(',');
                if (bits.Length > 1)
                {
                    try
                    {
                        ISerialMP.ByteBuffer bytes = new ISerialMP.ByteBuffer(Convert.FromBase64String(bits[1]));
                        Settings.TemperatureUnits = (TemperatureUnits)bytes[0];
                        Settings.ActiveCalibrationTable = bytes[1];
                        Settings.LevelAlarms.Clear();
                        Settings.LevelAlarms.Add(bytes.GetUInt16(2));
                        Settings.LevelAlarms.Add(bytes.GetUInt16(4));
                        Settings.LevelAlarms.Add(bytes.GetUInt16(6));
                        Settings.LevelAlarms.Add(bytes.GetUInt16(8));
                        Settings.ForceDisable = bytes[10];
                        Settings.ThisLatches = bytes[11];
                        int serial = bytes.GetInt32(12);
                        Settings.PeriodExpiration = bytes.GetInt32(16);
                        Settings.a4to20Threshold = bytes.GetUInt16(20);

                        // this should not change unless we push new firmware to 818.
                        Settings.SerialNumber = "818-Plex-" + serial.ToString("D6");
                        writeLog("Settings retrieved successfully");
                        return true;
                    }
                    catch (Exception e)
                    {
                        writeLog(e.Message);
                    }
                }
                else
                {
                    writeLog("Malformed settings response, not enough parts");
                }
            }
            else
            {
                writeLog("No response to get settings query");
            }
            return false;
        }
        public async Task<string> SaveSettings()
        {
            ByteBuffer bytes = new ByteBuffer();
            bytes.AddUInt16(this.SaveKey); //Make sure this is set at boot, not sure I trust this key logic.
            bytes.Add((byte)Settings.TemperatureUnits);
            bytes.Add((byte)(Settings.ActiveCalibrationTable));
            bytes.AddUInt16((UInt16)Settings.LevelAlarms[0]);
            bytes.AddUInt16((UInt16)Settings.LevelAlarms[1]);
            bytes.AddUInt16((UInt16)Settings.LevelAlarms[2]);
            bytes.AddUInt16((UInt16)Settings.LevelAlarms[3]);
            bytes.Add(Settings.ForceDisable);
            bytes.Add(Settings.ThisLatches);
            bytes.AddInt32(Settings.PeriodExpiration);
            bytes.AddUInt16(Settings.a4to20Threshold);
            bytes.ToBase64();
            bytes.Add(0x0D);
            ByteBuffer bb = new ByteBuffer("AT+CFG=");
            bb.AddRange(bytes);
            var ret = await ReadLine(bb.ToString(), 500);
            string retVal = "";
            //the above query happens too fast I think
            if (ret.Result)
            {
                retVal = ret.String;
                writeLog(ret.String);
            }
            else 
            {
                retVal = "Save Settings Timeout.";
            }
            return retVal;
        }

        public async Task SaveSettings(Settings settings_)
        {
            this.Settings = settings_;
            ByteBuffer bytes = new ByteBuffer();
            bytes.AddUInt16(this.SaveKey); //Make sure this is set at boot, not sure I trust this key logic.
            bytes.Add((byte)Settings.TemperatureUnits);
            bytes.Add((byte)(Settings.ActiveCalibrationTable));
            bytes.AddUInt16((UInt16)Settings.LevelAlarms[0]);
            bytes.AddUInt16((UInt16)Settings.LevelAlarms[1]);
            bytes.AddUInt16((UInt16)Settings.LevelAlarms[2]);
            bytes.AddUInt16((UInt16)Settings.LevelAlarms[3]);
            bytes.Add(Settings.ForceDisable);
            bytes.Add(Settings.ThisLatches);
            bytes.AddInt32(Settings.PeriodExpiration);
            bytes.AddUInt16(Settings.a4to20Threshold);
            bytes.ToBase64();
            bytes.Add(0x0D);
            ByteBuffer bb = new ByteBuffer("AT+CFG=");
            bb.AddRange(bytes);
            var ret = await ReadLine(bb.ToString(), 500);
            //the above query happens too fast I think
            if (ret.Result)
            {
                writeLog(ret.String);
            }
            else 
            {
                writeLog("Save Settings Timeout.");
            }
        }
        public async Task<(UInt32 eventStartAddress, int eventCount)> GetNumberOfLogEventsAvailable()
        {
            int count = -1;
            UInt32 latestAddress = 0;
            await semaphoreWait();
            Port.Clear();
            semaphoreRelease();
            OperationResult ret = await ReadLine("AT+LOGHEAD?\r", 1000);
            if (ret.Result)
            {
                string[] bits = ret.String.Split(",");
                if (bits.Length > 1)
                {
                    if (bits[0].Contains("LOGHEAD"))
                    {
                        ByteBuffer bytes = new ByteBuffer(bits[1]);
                        if (bytes.FromB64())
                        {
                            latestAddress = bytes.GetUInt32(0);
                            count = bytes.GetInt32(4);
                        }
                    }
                }
            }
            return (latestAddress, count);
        }
        public async Task<List<BasicLogEvent>>RetrieveEvents(List<UInt32>eventAddresses)
        {
            List<BasicLogEvent> events = new List<BasicLogEvent>();
            ByteBuffer bb = new ByteBuffer("AT+GETLOGS=");
            ByteBuffer bytes = new ByteBuffer();
            bytes.AddInt32(eventAddresses.Count);
            for (int i = 0; i < eventAddresses.Count; i++)
            {
                bytes.AddUInt32(eventAddresses[i]);
            }
            bytes.ToBase64();
            bb.AddRange(bytes);
            bb.Add(0x0D);
            try
            {

                ISerialMP.OperationResult ret = await ReadLine(bb.ToString(), 1000);

                if (ret.Result)
                {
                    string[] bits = ret.String.Split(",");
                    if (bits.Length > 1)
                    {
                        if (bits[0].Contains("GETLOGS"))
                        {
                            bytes = new ByteBuffer(bits[1]);
                            if (bytes.FromB64())
                            {
                                int numRetrieved = bytes[0];
                                bytes.RemoveRange(0, 2);
                                for (int i = 0; i < numRetrieved; i++)
                                {
                                    byte[] raw = bytes.GetRange(i * 64, 64).ToArray<byte>();
                                    events.Add(new BasicLogEvent(raw));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) 
            {
            // These are just timeouts, so if a few go by, everything is okay, 
            // you should have a way to see that log events are updating to see if the device is
            // still connected.
            }
            return events;
        }
        protected async Task<RTUpdatePacket?> GetStatus()
        {
            ByteBuffer bytes = new ByteBuffer();
            bytes.AddUInt16((UInt16)WLevelSelected);
            bytes.AddUInt16((UInt16)RLevelSelected);
            bytes.AddUInt16((UInt16)SLevelSelected);
            bytes.AddInt16((Int16)MockLevel);
            bytes.ToBase64();
            bytes.InsertRange(0, Encoding.ASCII.GetBytes("AT+STA?"));
            bytes.Add(0x0D);
            ISerialMP.OperationResult ret = await ReadLine(bytes.ToString(), 500);
            if (ret.Result)
            {
                string[] bits = ret.String.Split(',');
                if (bits.Length > 1)
                {
                    if (bits[0].Equals("STA"))
                    {
                        // RT update
                        try
                        {
                            return new RTUpdatePacket(Convert.FromBase64String(bits[1]));
                        }
                        catch (Exception)
                        {
                            // an invalid response would generate an exception, just do nothing.
                        }
                    }
                }
            }
            return null;
        }
        public void RT_Update()
        {
            if (!rxEnabled)
            {
                var sw = new Stopwatch();
                rxEnabled = true;
                rtUpdate = Task.Run(async () =>// not awaited (so it doesn't block the main thread)
                {
                    sw.Start();
                    missedUpdates = 0;

                    RTUpdatePacket? r = await GetStatus();
                    if (r != null)
                    {
                        onNewUpdateAvailable(r);
                    }
                    while (rxEnabled)
                    {
                        if(sw.ElapsedMilliseconds > 900)
                        {
                            if (skipUpdate < 1)
                            {
                                r = await GetStatus();
                                if(r != null)
                                {
                                    onNewUpdateAvailable(r);
                                }
                                else
                                {
                                    missedUpdates++;
                                }
                            }
                            else
                            {
                                skipUpdate--;
                            }
                            sw.Restart();
                        }
                        else
                        {
                            Thread.Sleep(5);
                        }
                    }
                    MockLevel = -1;
                    await GetStatus();
                    await this.Port.Write("AT+DISC\r");
                    Port.Close();
                    while (Port.IsOpen)
                    {
                        Thread.Sleep(5); // its reading ends before a reconnect opens the port again
                    }
                });
            }
        }
        public void writeLogLine(string text)
        {
            // So the port can use whatever logging scheme it wants
            Port.PostLogLine(text);
        }
        public void writeLog(string text)
        {
            // So the port can use whatever logging sccheme it wants
            Port.PostLog(text);
        }
        protected async Task semaphoreWait()
        {
            await portLock.WaitAsync();
            Thread.Sleep(5);  // sacrifice 5mS so maybe that RT update issue goes away.
        }
        protected void semaphoreRelease()
        {
            Thread.Sleep(5);  // sacrifice 5mS so maybe that RT update issue goes away.
            portLock.Release();
        }

        public static readonly uint log_flash_sector_size = 4096;
        public static readonly uint log_start = 0x32000;
        public static readonly uint log_last_sector = 0x432000;
        public static readonly uint log_end = log_last_sector + log_flash_sector_size;
        public static readonly uint log_entry_size = 0x40;
        public static readonly uint log_entries_per_buffer = 4;
    }
}
