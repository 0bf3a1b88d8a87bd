using System;
using System.IO;

namespace VelvoDex
{
    /// <summary>
    /// Loads an S-record text file into an image buffer the size of the flash.
    /// </summary>
    class FlashFile
    {
        internal class FlashData
        {
            internal UInt32 beginAddr;
            internal UInt32 byteCount;
            internal byte[] flashBuffer = new byte[FLASH_SIZE];  // this is the total size of the flash 
        }
        /// <summary>
        /// 0x40 &lt;&lt; 16 = 0x400000, which is 4,194,304 bytes. No record may end beyond this
        /// address.
        /// </summary>
        private const UInt64 FLASH_SIZE = (0x40U << 16);
        private const Int32 READ_BUFFER_SIZE = 256;
        private byte[] line = new byte[READ_BUFFER_SIZE];
        /// <summary>
        /// There is one FlashData per FlashFile, so every LoadFlashFile call refills and returns
        /// this same instance.
        /// </summary>
        private FlashData fd = new FlashData();


       internal FlashFile()
        {
        }


        /// <summary>
        /// Sums bytes into an Int32. The caller uses only the low eight bits, so carries into
        /// higher bits do no harm.
        /// </summary>
        private static Int32 calcChecksum(Int32 checksum, ref byte[] data, Int32 count)
        {
            for (Int32 i = 0; i < count; i++)
            {
                checksum += data[i];
            }
            return (checksum);
        }

        /// <summary>
        /// Fills from the last index down to zero. A length of zero or less changes nothing.
        /// </summary>
        private static void memset(Array value, byte fill, Int32 length)
        {
            while (--length >= 0)
            {
                value.SetValue(fill, length);
            }
        }

        /* srecord format
         * S020000046690598
         * S0 header
         * 02 number of character pairs record including checksum
         * 0000 address
         * 04 data
         * 66 checksum
         * 
         * S1130000285F245F2212226A000424290008237C2A
         * S1 data
         * 13 number of character pairs rest of record
         * 0000 address
         * 285F245F2212226A000424290008237C data
         * 2a checksum
         * 
         * S9 end record terminates program load
         */

        private static UInt32 strntoul(string str, ref Int32 startindex, Int32 num)
        {
            // Reads num hex digits at startindex and moves startindex past them. A short line
            // throws ArgumentOutOfRangeException and non-hex text throws FormatException; this
            // class catches neither.
            string value = str.Substring(startindex, num);
            UInt32 retval = UInt32.Parse(value, System.Globalization.NumberStyles.HexNumber);
            startindex += num;
            return retval;
        }

        /// <summary>
        /// Returns null for an unknown record type, a length field that is too small, a checksum
        /// mismatch, or data ending beyond FLASH_SIZE. Reading stops at S7, S8 or S9 or at end of
        /// input, and lines with no 'S' are skipped.
        /// </summary>
        internal FlashData LoadFlashFile(TextReader flashFile)
        {
            Boolean eof = false;
            UInt32 maxEndAddress = 0;

            // This stays at UInt32.MaxValue if no data record is read.
            fd.beginAddr = UInt32.MaxValue;  // init to highest

            //
            // first initialize the flash buffer.
            //  We only program what is in the s-record file.
            //      Other bytes should be set to 0xff.
            //
            memset(fd.flashBuffer, 0xff, fd.flashBuffer.Length);

            while (!eof)
            {
                // read cycle
                string str = flashFile.ReadLine();
                if (str == null)
                {
                    eof = true;
                }
                else
                {
                    // A record may start anywhere in the line; text before the first 'S' is
                    // ignored.
                    Int32 pos = str.IndexOf('S');
                    if (pos >= 0)
                    {
                        UInt32 chksum = 0;
                        UInt32 dataLength, recordLength, inchar, srec_addr;
                        pos++;
                        inchar = (byte)str[pos++];
                        switch (inchar)
                        {
                            case '0':			// header record: begin of file
                                continue;

                            case '5':			// count record: all previous record received
                                continue;
                            case '9':			// s9 = generic terminator for s1 records
                            case '8':			// s8 = generic terminator for s2 records
                            case '7':			// s7 = generic terminator for s3 records
                                eof = true;
                                continue;
                            case '1':			// data record
                                // The length byte counts the address, data and checksum bytes. An
                                // S1 address takes two bytes, so S113... carries 0x13 - 3 = 16
                                // data bytes.
                                if ((recordLength = strntoul(str, ref pos, 2)) < 3) return (null);	// malformed input, length is less then three bytes
                                srec_addr = strntoul(str, ref pos, 4);
                                chksum += (byte)recordLength;
                                dataLength = (byte)(recordLength - 3);
                                break;
                            case '2':			// data record
                                // An S2 address takes three bytes, so four bytes are overhead.
                                if ((recordLength = strntoul(str, ref pos, 2)) < 4) return (null);	// malformed input, length is less then four bytes
                                srec_addr = strntoul(str, ref pos, 6);
                                chksum += (byte)recordLength;
                                dataLength = (byte)(recordLength - 4);
                                break;
                            case '3':			// data record
                                // An S3 address takes four bytes, so five bytes are overhead.
                                if ((recordLength = strntoul(str, ref pos, 2)) < 5) return (null);	// malformed input, length is less then five bytes
                                srec_addr = strntoul(str, ref pos, 8);
                                chksum += (byte)recordLength;
                                dataLength = (byte)(recordLength - 5);
                                break;
                            default:
                                return (null);
                        }
                        //
                        // save 1st address
                        if (fd.beginAddr > srec_addr)
                        {
                            fd.beginAddr = srec_addr;
                        }
                        //
                        // track the last address
                        if (maxEndAddress < (srec_addr + dataLength))
                        {
                            maxEndAddress = srec_addr + dataLength;
                        }
                        //
                        // test to see if the end address exceeds the flash size.
                        if (maxEndAddress > FLASH_SIZE)
                        {
                            // The record is rejected before any of its data is written, so writes
                            // stay inside flashBuffer.
                            return (null);
                        }
                        // All four address bytes are summed. The unused high bytes of an S1 or S2
                        // address are zero, so they add nothing.
                        byte[] write_buffer = BitConverter.GetBytes(srec_addr);
                        chksum = (UInt32)calcChecksum((Int32)chksum, ref write_buffer, 4);
                        while (dataLength-- > 0)
                        {
                            inchar = strntoul(str, ref pos, 2);
                            chksum += (byte)inchar;
                            // srec_addr advances per byte, so after the loop it points past the
                            // record.
                            fd.flashBuffer[srec_addr++] = (byte)inchar;
                        }
                        // The stored checksum is the one's complement of the byte sum, so checksum
                        // plus sum has 0xFF in its low byte.
                        if ((byte)(strntoul(str, ref pos, 2) + chksum) != 0xff)
                        {
                            return (null);
                        }
                    }
                }
            }
            // Spans from the lowest start to the highest end. Gaps between records are included
            // and keep 0xFF.
            fd.byteCount = maxEndAddress - fd.beginAddr;
            return (fd);
        }
    }
}
