/*
 * Packs a loader command into a fixed 12-byte frame: magic, command, offset and count, followed by
 * a CRC-16. Encode computes the CRC and also keeps it in the crc field.
 */
using System;

namespace VelvoDex
{
    class LdrCmd
    {
        const uint LDR_CMD_MAGIC = 0x52444C6B;//"kLDR"

        internal ushort ldrCmd;
        internal ushort dataOffset;
        internal ushort dataCount;
        internal ushort crc;
        internal uint magic = LDR_CMD_MAGIC; // 'kLDR'

        internal byte[] Encode(ushort crc16Preload)
        {
            // The layout is bytes 0-3 magic, 4-5 command, 6-7 offset, 8-9 count and 10-11 CRC.
            // BitConverter writes the fields in host byte order.
            byte[] buff = new byte[LdrCmd.Size()];
            Array.Copy(BitConverter.GetBytes(magic), 0, buff, 0, 4);
            Array.Copy(BitConverter.GetBytes(ldrCmd), 0, buff, 4, 2);
            Array.Copy(BitConverter.GetBytes(dataOffset), 0, buff, 6, 2);
            Array.Copy(BitConverter.GetBytes(dataCount), 0, buff, 8, 2);

            // The 4 and 6 passed here match the start and total length of the command, offset and
            // count fields. The caller's preload seeds the calculation.
            crc = crc16.CalcBlockCRC(crc16Preload, buff, 4, 6);

            // The CRC is written high byte first, unlike the BitConverter fields above.
            buff[buff.Length - 2] = (byte)((crc >> 8) & 0xFF);
            buff[buff.Length - 1] = (byte)(crc & 0xFF);

            return buff;
        }
        internal void Reset()
        {
            // Magic keeps its value, so a reset command still encodes the same header bytes.
            ldrCmd = 0;
            dataOffset = 0;
            dataCount = 0;
            crc = 0;
        }
        internal static int Size()
        {
            return 12;
        }
    }
}
