/*
 * Computes CRC-16 with polynomial 0x1021 one byte at a time without a table, and folds it over a
 * whole array or a slice of one; the caller supplies the starting value.
 */
using System;

namespace VelvoDex
{
    static class crc16
    {
        internal static UInt16 CalcByteCRC(UInt16 crc, byte data)
        {
            crc = (ushort)(crc >> 8 | crc << 8);
            crc ^= data;
            crc ^= (ushort)((byte)crc >> 4);
            crc ^= (ushort)(crc << 12);
            crc ^= (ushort)((crc & 0x00ff) << 5);

            return crc;
        }

        internal static UInt16 CalcBlockCRC(UInt16 crc, byte[] data, uint count)
        {
            for (uint i = 0; i < count; i++)
            {
                crc = CalcByteCRC(crc, data[i]);
            }

            return crc;
        }

        internal static UInt16 CalcBlockCRC(UInt16 crc, byte[] data, uint offset, uint count)
        {
            // Covers data[offset] through data[offset + count - 1].
            for (uint i = offset; i < count+offset; i++)
            {
                crc = CalcByteCRC(crc, data[i]);
            }
            return crc;
        }
    }
}
