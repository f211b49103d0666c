/*
 * Loads a firmware image from a stream and splits it into 2048-byte sectors at consecutive flash
 * addresses. Each sector is further split into slices of up to 256 bytes, and a CRC is kept for
 * every sector and for the whole image. Flash opens a serial or HID port and uses GoToBootLoader
 * to reach the bootloader. It then sends a prepare command carrying the step count, every slice of
 * every sector with a flash command after each sector, and a final verify of the whole image.
 * Progress and replies are reported through UpdateEvent as a fraction of the step total that the
 * constructor computes.
 */
using ISerialMP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace G808BT3Sys
{
    public class G800Firmware 
    {
        

        // Hard coded for G806 and G808.  The max slice payload size is 256 bytes.  The base-64 encoding of 
        // an AT command adds 1/3 to the size, hence 256 * 4/3 = 341.3. This total number of characters PLUS the 
        // Escape/start, AT+XXX..."LenOfEncodedSlice", crc, LenOfEncodedSlice, Escape/End, Return characters all
        // have to fit within a 512 byte serial buffer.                 
        static uint main_firmware_location = 0x08010000;
        /// <summary>
        /// Sector i starts at the fixed base address plus i * 2048. Example: the third sector
        /// starts at 0x08011000.
        /// </summary>
        static uint sector_size = 2048;

        /// <summary>
        /// Reads the whole stream into one array and closes the stream before splitting. The stream
        /// must report its Length, and an image over int.MaxValue bytes cannot be read this way.
        /// </summary>
        public static async Task<G800Firmware> Make(Stream s)
        {
            byte[] allbytes = new byte[s.Length];
            await s.ReadExactlyAsync(allbytes, 0, (int)s.Length);
            s.Close();
            Util.CRC32_Ethernet(allbytes);
            G800Firmware res = new G800Firmware(allbytes);
            // The constructor builds Size by summing sector chunk lengths, so this compares that
            // sum with the number of bytes read.
            if(res.Size != allbytes.Length)
            {
                throw new InvalidDataException("Firmware payload size mismatch");
            }
            return res;
        }

        /// <summary>
        /// Whole-image CRC, chained over every slice in address order. The verify command sends it.
        /// </summary>
        public UInt32 CRC32{ get; protected set; }
        public int Size { get; protected set; }
        /// <summary>
        /// Sectors are in ascending address order after construction. Flash reverses this list in
        /// place while it sends the sectors, then restores it.
        /// </summary>
        public List<Sector> Sectors { get; protected set; }

        /// <summary>
        /// Raised for every log line, with progress as a fraction from 0 to 1 of the computed step
        /// total.
        /// </summary>
        public event EventHandler<UpdateMessage> UpdateEvent;        
        public class UpdateMessage
        {
            public string Message { get; protected set; }            
            public float Progress { get; protected set; }

            public UpdateMessage(string message, float progress) 
            { 
                Message = message;                
                Progress = progress;
            }

        }

        /// <summary>
        /// One flash sector of up to 2048 bytes, along with its own CRC and its 256-byte slices.
        /// </summary>
        public class Sector
        {
            public UInt32 Address { get; protected set; }
            public UInt32 CRC32 { get; protected set; }
            public int Size { get; protected set; }
            
            public List<byte[]> Slices { get; protected set; }

            /// <summary>
            /// Only the last sector of an image can be shorter than 2048 bytes. Its Size and slice
            /// count shrink to match.
            /// </summary>
            public Sector(UInt32 address, byte[] payload)
            {
                Address = address;
                Slices = new List<byte[]>();
                Size = payload.Length;
                                
                // The per-sector CRC is sent with the sector's flash command.
                CRC32 = Util.CRC32_Ethernet(payload);
                
                // Chunk yields 256-byte pieces, and the last piece holds the remainder. Example: a
                // 904-byte sector gives three 256-byte slices and one 136-byte slice.
                foreach(byte[] chunk in payload.Chunk(256))
                {
                    Slices.Add(chunk);
                }
                UInt32 localCRC = 0xffffffff;
                for(int i = 0; i < Slices.Count; i++)
                {
                    localCRC = Util.CRC32_Ethernet(Slices[i], localCRC);
                }

            }
        }

        /// <summary>
        /// Example: a 5000-byte image yields sectors of 2048, 2048 and 904 bytes at 0x08010000,
        /// 0x08010800 and 0x08011000, with 8, 8 and 4 slices.
        /// </summary>
        protected G800Firmware(byte[] payload)
        {
            UInt32 sectorAddress = main_firmware_location;
            Size = 0;
            List<Sector> sectors = new List<Sector>();                
            foreach(byte[] sector_bytes in payload.Chunk((int)sector_size))
            {                
                sectors.Add(new Sector(sectorAddress, sector_bytes));
                sectorAddress += sector_size;
                Size += sector_bytes.Length;
            }
            Sectors = sectors;

            int wpCount = 0;
            UInt32 localCRC = 0xffffffff;
            // Starts at 0xffffffff and passes each result into the next call. The final CRC
            // therefore covers every slice in address order, across sector boundaries.
            for (int i = 0; i < sectors.Count; i++)
            {                
                    for (int j = 0; j < sectors[i].Slices.Count; j++)
                    {
                        wpCount += sectors[i].Slices[j].Length;
                        localCRC = Util.CRC32_Ethernet(sectors[i].Slices[j], localCRC);
                        // One progress step per slice and one per sector. For the 5000-byte
                        // example this gives 20 + 3, plus 3 below, so wholeProgress is 26.
                        wholeProgress++;
                    }                    
                wholeProgress++;
            }
            //Add in time it takes to 'prepare' 
            wholeProgress += 3;
            
            CRC32 = localCRC;            
            progress = 0;
        }

        /// <summary>
        /// Total step count, fixed at construction. Progress counts completed steps during Flash.
        /// </summary>
        int wholeProgress = 0;
        int progress = 0;

        protected void writeLogLine(string text)
        {            
            writeLog(text+Environment.NewLine);
        }

        protected void writeLog(string text)
        {
            // Example: 13 steps done out of 26 reports 0.5. Before Flash runs, the fraction is 0.
            float prog = (float)progress / wholeProgress;
            UpdateEvent?.Invoke(this, new UpdateMessage(text, prog));
        }

        /// <summary>
        /// Runs the whole exchange on a worker task. Each command runs only if the one before it
        /// replied with text containing "OK", and the first failure stops all later slices and
        /// sectors.
        /// </summary>
        public async Task Flash(ISerial port)
        {
            // Forwards the port's own log text to UpdateEvent for the duration of the update. The
            // handler is detached once the worker task finishes.
            port.LogEvent += Port_LogEvent;
            await Task.Run(async () =>
            {
                OperationResult ores = await port.Open();                
                if (ores.Result) //opening, not guarenteed
                {
                    // On failure, GoToBootLoader has already closed the port and logged the
                    // reason, so nothing more is sent.
                    if (await GoToBootLoader(port))
                    {
                        ByteBuffer messageToSend = new ByteBuffer();

                        progress++;
                        messageToSend = new ByteBuffer();
                        messageToSend.AddInt16((short)progress);

                        // The prepare command passes the total step count minus one. For the
                        // 5000-byte example that is 25.
                        OperationResult opres = await port.ReadLine($"BOOT+PREPARE,{wholeProgress - 1}\r", 1000);
                        
                        if (opres.Result)
                        {
                            progress++;
                            writeLogLine(opres.String);
                            bool ok = true;
                            if (opres.String.Contains("OK"))
                            {
                                string command = "";
                                // The base address must be read before the list is reversed.
                                // Afterwards, index 0 holds the highest sector, and verify needs
                                // the lowest.
                                UInt32 baseAddress = Sectors[0].Address;
                                // Sectors are sent from the highest address down to the lowest. The
                                // list is reversed back after the loop, ready for another Flash.
                                Sectors.Reverse();
                                // The label counts down, so the first sector sent is labelled with
                                // the sector count.
                                int sectorN = Sectors.Count;
                                for (int j = 0; j < Sectors.Count & ok; j++)
                                {
                                    Sector sector = Sectors[j];
                                    writeLogLine($"{Environment.NewLine} Sector {sectorN} : {sector.Address.ToString("X8")}");
                                    for (int i = 0; i < sector.Slices.Count & ok; i++)
                                    {
                                        byte[] slice = sector.Slices[i];
                                        messageToSend = new ByteBuffer();
                                        // Each slice message is the slice's CRC (4 bytes), its
                                        // index (2), its length (2) and then the slice bytes. The
                                        // whole buffer goes through ToBase64, and a carriage
                                        // return is added after encoding.
                                        messageToSend.AddUInt32(Util.CRC32_Ethernet(slice));
                                        // The index restarts at 0 for each sector, so it locates a
                                        // slice only within the current sector.
                                        messageToSend.AddUInt16((UInt16)i);
                                        messageToSend.AddUInt16((UInt16)slice.Length);
                                        messageToSend.AddRange(slice);
                                        messageToSend.ToBase64();
                                        messageToSend.Add(0x0d);
                                        writeLog("Sending Slice..." + i.ToString()+" ");
                                        ByteBuffer outgoing = new ByteBuffer("BOOT+SLICE,");
                                        outgoing.AddByteBuffer(messageToSend);
                                        command = (outgoing).ToString();
                                        opres = await port.ReadLine(command, 1000);                                        
                                        if (opres.Result)
                                        {
                                            progress++;
                                            writeLogLine(opres.String);
                                            // Any reply without "OK" clears ok, which ends both
                                            // loops. The sector's flash command is never sent.
                                            ok = opres.String.Contains("OK");
                                        }
                                        else
                                        {
                                            writeLogLine("No response, aborting");
                                            ok = false;
                                        }
                                    }
                                    // A sector is flashed only after all its slices were
                                    // acknowledged. The flash command carries the sector's
                                    // address, CRC and byte count.
                                    if (ok)
                                    {
                                        sectorN--;
                                        messageToSend = new ByteBuffer();
                                        messageToSend.AddUInt32(sector.Address);
                                        messageToSend.AddUInt32(sector.CRC32);
                                        messageToSend.AddInt32(sector.Size);
                                        messageToSend.ToBase64();
                                        messageToSend.Add(0x0d);
                                        ByteBuffer outgoing = new ByteBuffer("BOOT+FLASH,");
                                        outgoing.AddByteBuffer(messageToSend);
                                        command = (outgoing).ToString();
                                        opres = await port.ReadLine(command, 1000);
                                        if (opres.Result)
                                        {
                                            progress++;
                                            writeLogLine(opres.String);
                                            ok = opres.String.Contains("OK");
                                        }
                                        else
                                        {
                                            writeLogLine("No response, aborting");
                                            ok = false;
                                        }
                                    }
                                }
                                Sectors.Reverse();

                                // Verify runs only if every sector flashed. It sends the lowest
                                // address, the whole-image CRC and the total Size, e.g. 0x08010000
                                // and 5000.
                                if (ok)
                                {
                                    messageToSend = new ByteBuffer();
                                    messageToSend.AddUInt32(baseAddress);
                                    messageToSend.AddUInt32(CRC32);
                                    messageToSend.AddInt32(Size);
                                    messageToSend.ToBase64();
                                    messageToSend.Add(0x0d);
                                    ByteBuffer outgoing = new ByteBuffer("BOOT+VERIFY,");
                                    outgoing.AddByteBuffer(messageToSend);
                                    command = (outgoing).ToString();
                                    opres = await port.ReadLine(command, 1000);
                                    if (opres.Result)
                                    {
                                        writeLogLine(opres.String);
                                        ok = opres.String.Contains("OK");
                                    }
                                    else
                                    {
                                        ok = false;
                                        writeLogLine("No response, aborting");
                                    }
                                }
                            }
                            //its over
                            progress = wholeProgress;
                            // On success, the device is told to start the main application. On
                            // failure, a disconnect command is sent and the log asks the user to
                            // update again.
                            if (ok)
                            {
                                // The success message is logged even if the start command gets no
                                // reply.
                                OperationResult closeResult = await port.ReadLine("BOOT+MAINAPP\r", 250);
                                writeLog("Firmware update successful\r");
                                if (closeResult.Result)
                                {
                                    writeLogLine(closeResult.String);
                                }
                                
                            }
                            else
                            {                                
                                writeLog("Firmware update failed, doesn't have a valid application image, try updating again\r");
                                await port.ReadLine("AT+DISC\r", 250);
                            }
                        }
                        // Closed whether or not the prepare command got a reply.
                        port.Close();
                    }
                } //port opened
            });
            port.LogEvent -= Port_LogEvent;
        }
        
        /// <summary>
        /// Returns true once the version string's second comma-separated field names a G812 or G808
        /// bootloader. If the device reports a G812, G808 or G806 application instead, it sends
        /// AT+UPDATE and queries the version again. Every failing path closes the port before
        /// returning false.
        /// </summary>
        protected async Task<bool> GoToBootLoader(ISerial port)
        {
            // Serial ports query the version again on the same open port after the switch, while
            // HID ports reopen first. Any other port type is refused.
            if (port.Type == IType.UART)//BEWARE, new MCU has to be in menu mode above G04.05.01 please also take a look at the AT UPDATE, this is not compat with G812B
            {
                ByteBuffer ret = await port.ReadPacket("AT+VERSTR?\r", 500);
                if (ret.Count > 0)
                {
                    string str = ret.ToString();
                    writeLog(str);
                    string[] lines = str.Split(',');
                    if (lines.Length > 1)
                    {
                        // The bootloader check must come first. "G808Boot" also contains "G808",
                        // so reversing the checks would send AT+UPDATE to a device already in its
                        // bootloader.
                        if (lines[1].Contains("G812Boot") | lines[1].Contains("G808Boot"))
                        {
                            return true;
                        }
                    }
                    if (lines.Length > 1)
                    {
                        if (lines[1].Contains("G812") | lines[1].Contains("G808") | lines[1].Contains("G806"))
                        {
                            OperationResult update = await port.ReadLine("AT+UPDATE\r", 500);                            
                            if (update.Result)
                            {
                                writeLogLine(update.String);
                                // This blocks the calling thread for 500 ms before the version
                                // query is repeated. Flash calls it from its worker task.
                                System.Threading.Thread.Sleep(500);

                                // After AT+UPDATE, only the "Boot" names count. A reply still
                                // naming the application falls through to the failure path.
                                ret = await port.ReadPacket("AT+VERSTR?\r", 500);
                                str = ret.ToString();
                                writeLog(str);
                                lines = str.Split(',');
                                if (lines.Length > 1)
                                {
                                    if (lines[1].Contains("G812Boot") | lines[1].Contains("G808Boot"))
                                    {
                                        writeLogLine("Booloader On");
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                port.Close();
                writeLogLine("Failed to Invoke Bootloader");
                return false;
            }
            else if (port.Type == IType.HID)
            {

                ByteBuffer ret = await port.ReadPacket("AT+VERSTR?\r", 500);
                if (ret.Count > 0)
                {
                    string str = ret.ToString();
                    writeLog(str);
                    string[] lines = str.Split(',');
                    if (lines.Length > 1)
                    {
                        if (lines[1].Contains("G812Boot") | lines[1].Contains("G808Boot"))
                        {
                            return true;
                        }
                    }                    
                    if (lines.Length > 1)
                    {
                        if (lines[1].Contains("G812") | lines[1].Contains("G808") | lines[1].Contains("G806"))
                        {
                            OperationResult update = await port.ReadLine("AT+UPDATE\r", 500);
                            if (update.Result)
                            {
                                writeLogLine(update.String);
                                System.Threading.Thread.Sleep(500);
                                //repoen
                                ///note, this is platform specific
                                await port.Open();
                                
                                if(port.IsOpen)
                                {
                                    ret = await port.ReadPacket("AT+VERSTR?\r", 500);
                                    str = ret.ToString();
                                    writeLog(str);
                                    lines = str.Split(',');
                                    if (lines.Length > 1)
                                    {
                                        if (lines[1].Contains("G812Boot") | lines[1].Contains("G808Boot"))
                                        {
                                            writeLogLine("Booloader On");
                                            return true;
                                        }
                                    }

                                }
                                else
                                {
                                    writeLogLine("HID Port Reenumeration Error");
                                }
                            }
                        }
                    }
                }
                port.Close();
                writeLogLine("Failed to Invoke Bootloader");
                return false;
            }
            // Reached only for a port type that is neither Serial nor Hid. The port is left as it
            // was.
            writeLogLine("Firmware update is not supported on port type: " + port.Type.ToString());
            return false;
        }

        /// <summary>
        /// Each forwarded port message gets a line break and the current progress fraction.
        /// </summary>
        private void Port_LogEvent(object? sender, string text)
        {
            writeLogLine(text);
        }
    }
}
