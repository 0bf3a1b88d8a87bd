using System;

namespace VelvoDex
{
    /// <summary>
    /// CmdPkt class represents the FW defined HID command packet structure.
    /// Using this class make sure all fields of the packet are initialized with appropriate values
    /// Before sending packet using usbUtils.sendCmdPkt
    /// </summary>
    
    class CmdPkt
    {
        byte sof = CmdPrgmr.SOF;
        internal byte command;
        internal byte[] data = new byte[BufferSize];
        internal static int BufferSize
        {
            get { return 64; }
        }

        internal static int HeaderSize
        {
            get { return 8; }
        }

        /// <summary>
        /// Convert information inside CmdPkt class to raw data  stream in byte[] format. 
        /// This function assumes all the binary data is already extracted from user interface 
        /// and copied to CmdPkt
        /// </summary>
        /// <returns> Byte[] representation of CmdPkt</returns>
        internal byte[] Convert()
        {
            // Only the 8-byte header is produced: SOF, the command, then the first 6 data bytes.
            // The rest of the 64-byte data array is not sent.
            byte[] retData = new byte[HeaderSize];
            retData[0] = sof;
            retData[1] = command;
            Array.Copy(data, 0x00, retData, 2, 6);
            return retData;
        }


        /// <summary>
        /// Parse raw data(usually read from Hid) and accumulate this info in CmdPkt structure.
        /// This function does not do null argument check.
        /// </summary>
        /// <param name="buffer">raw data buffer</param>
        /// 
        internal void Decode(byte[] buffer)
        {
            sof = buffer[0x00];
            command = buffer[0x01];
            // Copies at most 0x3E (62) bytes, so 2 header bytes plus data fill a 64-byte packet. A
            // buffer shorter than 2 bytes throws here.
            Array.Copy(buffer, 0x02, data, 0x00, buffer.Length - 2 > 0x3E ? 0x3E : buffer.Length - 2);
        }
    }


    class LdrRsp
    {
        internal UInt32 magic;
        internal UInt16 status;
        internal UInt16 dataOffset;
        internal UInt16 headerCrc;
        internal UInt16 ldrVersion;
        internal UInt16 dataCount;
        internal UInt16 codeCrc;
        internal UInt16 crc;
        internal byte[] rspdata = new byte[0];

        internal const UInt32 LDR_RSP_MAGIC = 0x4752506B; //response from loader

        /// <summary>
        /// Parse ldr mode response format conforming to the structure in loader.h
        /// </summary>
        /// <param name="data"></param>
        internal void Decode(byte[] data)
        {
            // The raw fields are read little-endian from a 12-byte header (Size()). A shorter
            // buffer throws.
            magic = BitConverter.ToUInt32(data, 0);
            status = BitConverter.ToUInt16(data, 4);
            dataOffset = BitConverter.ToUInt16(data, 6);
            dataCount = BitConverter.ToUInt16(data, 8);
            crc = BitConverter.ToUInt16(data, 10);
            // headerCrc keeps the unswapped offset word.
            headerCrc = dataOffset;
            // The offset is stored big-endian, so the bytes are swapped. For example, raw 0x0C00
            // becomes 12.
            dataOffset = (UInt16)((dataOffset << 8) | ((dataOffset >> 8) & 0xff));
            ldrVersion = dataOffset;
            // codeCrc keeps the unswapped count word.
            codeCrc = dataCount;
            dataCount = (UInt16)((dataCount << 8) | ((dataCount >> 8) & 0xff));

            // Byte-swaps the CRC. For example, 0x3412 becomes 0x1234.
            crc = (UInt16)(((crc << 8) & 0xFF00) | ((crc >> 8) & 0xff));
            // The payload is copied only when the offset is nonzero and offset plus count fits in
            // the buffer. Otherwise rspdata keeps its previous value.
            if (dataOffset > 0 && ((dataOffset + dataCount) <= data.Length))
            {
                rspdata = new byte[dataCount];
                Array.Copy(data, dataOffset, rspdata, 0, dataCount);
            }
        }

        /// <summary>
        /// Leaves rspdata, headerCrc, ldrVersion and codeCrc unchanged.
        /// </summary>
        internal void Reset()
        {
            magic = 0x00;
            status = 0x00;
            dataOffset = 0x00;
            dataCount = 0x00;
            crc = 0x00;
        }

        internal static int Size()
        {
            return 12;
        }
    }
}
