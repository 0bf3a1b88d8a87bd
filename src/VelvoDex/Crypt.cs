/*
 * Symmetric byte-stream cipher keyed by a 16-bit base code and a block index. The index's four
 * bytes are run through crc16 from the base code to seed a running CRC. Each byte is then XORed
 * with both CRC bytes, and the CRC advances over the plaintext byte.
 */
using System;

namespace VelvoDex
{
    static class KeyConstants
    {
        internal const UInt16 HARDWARE_KEY = 0xA55A;
    }

    static class Crypt
    {
        internal static void DecryptBlock(ref byte[] block, int offset, uint blockSize, UInt16 baseCode, UInt32 blockIndex)
        {
            UInt16 lastCrc;
            byte[] b = BitConverter.GetBytes(blockIndex);
            lastCrc = crc16.CalcBlockCRC(baseCode, b, 0, 4);
            for (int i = offset; i < blockSize + offset; i++)
            {
                // After this XOR, block[i] is already plaintext, so the CRC advances exactly as in
                // EncryptBlock.
                block[i] = (byte)(block[i] ^ lastCrc ^ (lastCrc >> 8));
                lastCrc = crc16.CalcByteCRC(lastCrc, block[i]);
            }
        }

        internal static void EncryptBlock(ref byte[] block, UInt32 blockSize, UInt16 baseCode, UInt32 blockIndex)
        {
            UInt16 lastCrc;
            byte[] b = BitConverter.GetBytes(blockIndex);
            lastCrc = crc16.CalcBlockCRC(baseCode, b, 0, 4);
            for (uint i = 0; i < blockSize; i++)
            {
                byte tmp = block[i];
                block[i] = (byte)(block[i] ^ lastCrc ^ (lastCrc >> 8));
                lastCrc = crc16.CalcByteCRC(lastCrc, tmp);
            }
        }
    }
}
