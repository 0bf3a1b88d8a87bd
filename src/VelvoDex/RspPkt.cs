/*
 * Holds a device response: a start byte, a status byte and up to 64 payload bytes, unpacked from
 * and repacked into the 8-byte wire header.
 */
using System;

namespace VelvoDex
{
    class RspPkt
    {
        internal byte sof;
        internal byte status;

        internal byte[] data = new byte[BufferSize];
        static internal int BufferSize { get { return 64; } }
        static internal int HeaderSize { get{return 8;} }

        internal void Decode(byte[] bdata)
        {
            sof = bdata[0];
            status = bdata[1];
            // Copies everything after the two header bytes, so bdata may hold at most 66 bytes.
            Array.Copy(bdata, 2, data, 0, bdata.Length - 2);
        }

        internal byte[] Encode()
        {
            byte[] bdata = new byte[HeaderSize];
            bdata[0] = sof;
            bdata[1] = status;
            Array.Copy(data, 0, bdata, 2, 6);

            return bdata;
        }

        internal void Reset()
        {
        }
    }
}
