/*
 * Splits a firmware image into address-tagged sectors and smaller slices, each with a CRC32 from
 * ISerialMP.CRC.CRC32_Ethernet seeded with 0xFFFFFFFF, and streams them to a device over an
 * ISerial port. GenericFirmware cuts the binary into sectors with running addresses, and each
 * Sector cuts its own bytes into slices. G818TPlexUpdater.Update sends a setup packet, then every
 * sector from last to first as numbered slices followed by a CRC check of that sector, and finally
 * a CRC check of the whole image. Each packet is a binary field list that starts with a 16-bit
 * value and goes out as Base64, and progress is reported as text through the Message event.
 */
using G818Sys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace G818Sys
{
    /// <summary>
    /// One sector of a firmware image: its start address, its bytes cut into slices small enough
    /// for one serial packet, and a CRC over the whole sector.
    /// </summary>
    public class Sector
    {
        public uint Address { get; protected set; }
        /// <summary>
        /// Computed over the full byte array passed to the constructor, not per slice; sendSector
        /// compares it with the CRC the device returns for this sector.
        /// </summary>
        public uint CRC32E { get; protected set; }

        public List<byte[]> Slices { get; protected set; }
        /// <summary>
        /// Sums the slice lengths, which equals the constructor's byte count because diceAndSlice
        /// covers the array without gaps or overlap, e.g. slices of 4, 4 and 2 bytes give 10.
        /// </summary>
        public int Size
        {
            get
            {
                int size = 0;
                for(int i=0; i<Slices.Count; i++)
                {
                       size+=Slices[i].Length;
                }
                return size;
            }
        }
        private int sliceSize;
        public Sector(uint address, byte[] bytes, int sliceSize_)
        {
            this.sliceSize = sliceSize_;
            Address = address;
            // sliceSize must be assigned first, because this call reads the field rather than the
            // parameter.
            Slices = diceAndSlice(bytes, sliceSize);
            CRC32E = ISerialMP.CRC.CRC32_Ethernet(bytes, 0xFFFFFFFF);                        // Our CRC
        }

        /// <summary>
        /// Cuts an array into consecutive pieces of sliceSize bytes, with a shorter last piece for
        /// any leftover. Example: 10 bytes with sliceSize 4 gives wholeSlices 2 and remainder 2, so
        /// pieces of 4, 4 and 2 bytes copied from offsets 0, 4 and 8.
        /// </summary>
        public static List<byte[]> diceAndSlice(byte[] array, int sliceSize)
        {
            List<byte[]> slices = new List<byte[]>();
            // An array no longer than sliceSize is returned as its single piece, the same array
            // instance rather than a copy, so an empty array yields one empty piece; a sliceSize
            // of 0 with a nonempty array throws DivideByZeroException on the division.
            if (sliceSize < array.Length)
            {
                int wholeSlices = array.Length / sliceSize;
                int remainder = array.Length % sliceSize;
                for (int i = 0; i < wholeSlices; i++)
                {
                    byte[] slice = new byte[sliceSize];
                    Buffer.BlockCopy(array, i * sliceSize, slice, 0, slice.Length);
                    slices.Add(slice);
                }
                if (remainder > 0)
                {
                    byte[] slice = new byte[remainder];
                    // After the loop slices.Count equals wholeSlices, so this offset is where the
                    // last whole piece ended.
                    Buffer.BlockCopy(array, slices.Count * sliceSize, slice, 0, remainder);
                    slices.Add(slice);
                }
            }
            else
            {
                slices.Add(array);
            }
            return slices;
        }
    }
    /// <summary>
    /// A complete firmware image: the sectors in address order, the total byte count, and a CRC
    /// over the whole binary for the final check in Update.
    /// </summary>
    public class GenericFirmware
    {
        public uint Address { get; protected set; }
        public uint CRC32E { get; protected set; }
        public List<Sector> Sectors { get; protected set; }
        public int SliceSize { get; protected set; }
        public int Size { get; protected set; }
        /// <summary>
        /// Example: baseAddress 0x8000, 10000 bytes and sectorSize 4096 give sectors at 0x8000
        /// (4096 bytes), 0x9000 (4096 bytes) and 0xA000 (1808 bytes), and Size 10000.
        /// </summary>
        public GenericFirmware(uint baseAddress, byte[] binaryData, int sectorSize, int sliceSize) 
        {
            CRC32E = ISerialMP.CRC.CRC32_Ethernet(binaryData, 0xFFFFFFFF);                        // Our CRC
            Address = baseAddress;
            SliceSize = sliceSize;
            Size = 0;
            List<byte[]> sectorBytes = Sector.diceAndSlice(binaryData, sectorSize);
            Sectors = new List<Sector>();
            for(int i=0; i < sectorBytes.Count; i++)
            {
                Sectors.Add(new Sector(baseAddress, sectorBytes[i], sliceSize));
                // The address advances only after the sector is built, so each sector starts where
                // the previous one ended.
                baseAddress += (uint)sectorBytes[i].Length;
                Size += sectorBytes[i].Length;
            }
        }
        /// <summary>
        /// Same splitting as Sector.diceAndSlice, including returning the original array when it is
        /// no longer than sliceSize.
        /// </summary>
        public static List<byte[]> SplitIntoChunks(byte[] array, int sliceSize)
        {
            List<byte[]> slices = new List<byte[]>();
            if (sliceSize < array.Length)
            {
                int wholeSlices = array.Length / sliceSize;
                int remainder = array.Length % sliceSize;
                for (int i = 0; i < wholeSlices; i++)
                {
                    byte[] slice = new byte[sliceSize];
                    Buffer.BlockCopy(array, i * sliceSize, slice, 0, slice.Length);
                    slices.Add(slice);
                }
                if (remainder > 0)
                {
                    byte[] slice = new byte[remainder];
                    Buffer.BlockCopy(array, slices.Count * sliceSize, slice, 0, remainder);
                    slices.Add(slice);
                }
            }
            else
            {
                slices.Add(array);
            }
            return slices;
        }
    }

    public class G818TPlexUpdater
    {
        public event EventHandler<String>? Message;
        protected void onMessage(string msg)
        {
            // Invoked synchronously on the thread running the update, so every handler runs before
            // the next packet is sent.
            if (Message != null)
                Message.Invoke(this, msg);  // updates we don't mind overlapping 
        }

        private ISerialMP.ISerial port;
        private GenericFirmware Firmware;
        public G818TPlexUpdater(ISerialMP.ISerial port, GenericFirmware firmware) 
        { 
            this.port = port;
            this.Firmware = firmware;
        }
        public ISerialMP.ISerial Port
        {
            get
            {
                return this.port; 
            }  
        }
        public bool UpdateSuccessful { get; set; }

        /// <summary>
        /// Sends a packet whose only field is the 16-bit value 10 and reports the device's reply
        /// line; when no reply arrives within 1000 ms it reports nothing.
        /// </summary>
        public async Task JumpToApp()
        {
            ISerialMP.ByteBuffer bb = new ISerialMP.ByteBuffer();
            bb.AddInt16(10);
            bb.ToBase64();
            bb.Add(0x0D);
            ISerialMP.OperationResult ret = await Port.ReadLine(bb.ToString(), 1000);
            if (ret.Result)
            {
                onMessage(ret.String);
            }
        }
        /// <summary>
        /// Packet layout: UInt16 2, the slice number, the slice length, then the raw slice bytes,
        /// all converted to Base64 and ended with a carriage return, with up to 2000 ms for the
        /// reply.
        /// </summary>
        protected async Task<bool> sendSectorSlice(byte[] slice, int sliceNumber)
        {
            ISerialMP.ByteBuffer bytes = new ISerialMP.ByteBuffer();
            bytes.AddUInt16(2);
            bytes.AddUInt16((UInt16)sliceNumber);
            bytes.AddUInt16((UInt16)slice.Length);
            bytes.AddRange(slice);
            bytes.ToBase64();
            bytes.Add(0x0D);
            ISerialMP.OperationResult ret = await port.ReadLine(bytes.ToString(), 2000);
            if (ret.Result)
            {
                onMessage(ret.String + " Sector slice " + sliceNumber.ToString());
                // One [TICK] message for each acknowledged slice, so a listener can count slices
                // as they go through.
                onMessage("[TICK]");
                return true;
            }
            onMessage("No response to sector setup command");
            return false;
        }
        /// <summary>
        /// Tells the device how many sectors will follow, using the leading value 0; Update sends
        /// nothing else if this gets no reply.
        /// </summary>
        protected async Task<bool> setupFirmwareUpdate()
        {
            ISerialMP.ByteBuffer bytes = new ISerialMP.ByteBuffer();
            bytes.AddUInt16(0);
            bytes.AddUInt16((UInt16)Firmware.Sectors.Count);
            bytes.ToBase64();
            bytes.Add(0x0D);
            ISerialMP.OperationResult ret = await port.ReadLine(bytes.ToString(), 1000);
            if (ret.Result)
            {
                onMessage(ret.String + " Setup Command");
                return true;
            }
            onMessage("No response to firmware setup command");
            return false;
        }
        /// <summary>
        /// Sends the slices in order numbered from 0, stopping at the first one without a reply,
        /// then asks the device for the CRC of the sector it received. Returns true only when that
        /// reply decodes and its first four bytes equal the local CRC.
        /// </summary>
        protected async Task<bool> sendSector(Sector sector)
        {
            bool keepGoing = false;
            bool match = false;
            for (int i=0; i<sector.Slices.Count;i++)
            {
                keepGoing = await sendSectorSlice(sector.Slices[i], i);
                if(!keepGoing) { return false; }
            }
            ISerialMP.ByteBuffer bb = new ISerialMP.ByteBuffer();
            bb.AddInt16(0x03);
            // The cast keeps only the low 16 bits, so a sector of 65536 bytes is sent as a size of
            // 0.
            bb.AddUInt16((UInt16)sector.Size);
            bb.AddUInt32(sector.Address);
            bb.ToBase64();
            bb.Add(0x0D);
            ISerialMP.OperationResult ret = await port.ReadLine(bb.ToString(), 1000);
            if (ret.Result)
            {
                bb = new ISerialMP.ByteBuffer(ret.String);
                if (bb.FromBase64())
                {
                    UInt32 crc = bb.GetUInt32(0);
                    onMessage("Local CRC: " + sector.CRC32E.ToString("X8") + " Remote CRC: " + crc.ToString("X8") + "\r");
                    if (sector.CRC32E == crc)
                    {
                        onMessage("MATCH\r");
                        match = true;
                    }
                    else
                    {
                        onMessage("ERROR\r");
                    }
                }
            }
            else
            {
                onMessage("No response to CRC32 request.");
            }
            return match;
        }
        public async Task Update()
        {
            // Sectors Contain Slices, The LARGEST useful serial packet sends a slice.
            if (await setupFirmwareUpdate())
            {
                bool success = false;
                // Reset only after setup is acknowledged; when setup gets no reply,
                // UpdateSuccessful keeps its earlier value and no [END] message is sent.
                this.UpdateSuccessful = false;
                // Runs from the highest-addressed sector down to address Firmware.Address; with
                // zero sectors the loop never runs, success stays false, and the update is
                // reported as failed.
                for (int i = Firmware.Sectors.Count - 1; i > -1; i--)
                {
                    onMessage("Sending Sector: " + i.ToString() + " Address: " + Firmware.Sectors[i].Address.ToString("X8"));
                    success = await sendSector(Firmware.Sectors[i]);
                    if (!success) { break; };
                }
                if (success)
                {
                    ISerialMP.ByteBuffer request = new ISerialMP.ByteBuffer();
                    request.AddInt16(5);
                    request.AddInt32(Firmware.Size);
                    request.ToBase64('\r');
                    // The final check sends the leading value 5 and the image size, and the first
                    // four bytes of the decoded reply must equal the CRC of the whole binary.
                    ISerialMP.OperationResult reply = await this.port.ReadLine(request.ToString(), 1000);
                    success = reply.Result;
                    if (reply.Result)
                    {
                        ISerialMP.ByteBuffer bytes = new ISerialMP.ByteBuffer(reply.String);
                        bytes.FromBase64();
                        uint crc = bytes.GetUInt32(0);                                                      // Read the packet's CRC32E
                        onMessage(this.Firmware.CRC32E.ToString("X8") + " " + crc.ToString("X8"));
                        success = (this.Firmware.CRC32E == crc);
                        onMessage(success ? "CRC Matches" : "CRC Doesn't Match");
                    }
                }
                if (success)
                {
                    onMessage("Firmware update successful");
                    this.UpdateSuccessful = true;
                }
                else
                {

                    this.UpdateSuccessful = false;
                    onMessage("Firmware update failed, please try again, this unit no longer holds a valid program");
                }
                // Sent after both outcomes, so a listener can tell that the update sequence has
                // ended.
                onMessage("[END]");
            }
        }
    }
}
