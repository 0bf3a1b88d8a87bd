/*
 * Unit tests for the VelvoDex building blocks below the device operations: S-record loading into a
 * flash buffer, block encryption, CRC-16, the loader command header codec and message logging.
 * SRec builds checksummed S-record lines. Load joins lines with newlines and passes them to
 * FlashFile.LoadFlashFile. ProgramTests also uses SRec to build its images. Parallel test runs are
 * turned off for the whole assembly, since the tests share static state such as the logger, the
 * progress callbacks and Console output.
 */
using System;
using System.IO;
using System.Linq;
using VelvoDex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvoDex.Tests
{
    public class CodecTests
    {
        // An S-record line with its count and checksum worked out: type '1', '2' or '3'.
        internal static string SRec(char type, uint address, params byte[] data)
        {
            // Type '1' gives 2 address bytes, '2' gives 3 and '3' gives 4.
            int addrBytes = type - '0' + 1;
            byte[] body = new byte[1 + addrBytes + data.Length];
            // The count byte covers the address, the data and the checksum, but not itself:
            // SRec('1', 0x10, 0xAA) gives 2 + 1 + 1 = 4.
            body[0] = (byte)(addrBytes + data.Length + 1);
            for (int i = 0; i < addrBytes; i++)
            {
                // Address bytes go most significant first; for 0x012345 with 3 address bytes the
                // shifts are 16, 8 and 0, giving 01 23 45.
                body[1 + i] = (byte)(address >> (8 * (addrBytes - 1 - i)));
            }
            Array.Copy(data, 0, body, 1 + addrBytes, data.Length);
            // The checksum is the one's complement of the low byte of the sum of count, address
            // and data: for SRec('1', 0x10, 0xAA) the sum is 4 + 0x00 + 0x10 + 0xAA = 0xBE, so the
            // checksum is 0x41 and the line is S1040010AA41.
            byte sum = (byte)~body.Aggregate(0, (s, b) => s + b);
            return "S" + type + BitConverter.ToString(body).Replace("-", "") + sum.ToString("X2");
        }

        static FlashFile.FlashData Load(params string[] lines)
        {
            // The loader reads one text through a StringReader, with no newline after the last
            // line.
            return new FlashFile().LoadFlashFile(new StringReader(string.Join("\n", lines)));
        }

        [Fact]
        public void LoadFlashFile_PlacesS1S2S3RecordsAtTheirAddresses()
        {
            // Only the three data records between the first and last lines should place bytes in
            // the buffer.
            FlashFile.FlashData fd = Load("S00600004844521B",
                                          SRec('1', 0x0100, 1, 2, 3),
                                          SRec('2', 0x012345, 4, 5),
                                          SRec('3', 0x00020000, 6),
                                          "S9030000FC");

            Assert.NotNull(fd);
            Assert.Equal(0x0100u, fd.beginAddr);
            // byteCount runs from the lowest written address to one past the highest, 0x20000, so
            // the span includes the addresses no record wrote.
            Assert.Equal(0x20001u - 0x100u, fd.byteCount);
            // The byte after the S1 data reads 0xFF, so addresses that no record writes are left
            // at 0xFF.
            Assert.Equal(new byte[] { 1, 2, 3, 0xFF }, fd.flashBuffer.Skip(0x100).Take(4));
            Assert.Equal(new byte[] { 4, 5 }, fd.flashBuffer.Skip(0x12345).Take(2));
            Assert.Equal(6, fd.flashBuffer[0x20000]);
        }

        [Fact]
        public void LoadFlashFile_RejectsBadChecksumShortRecordAndAddressPastFlash()
        {
            string good = SRec('1', 0x10, 0xAA);
            // Replacing the last two hex digits with 00 breaks the checksum, because this record's
            // checksum is 0x41.
            string badSum = good.Substring(0, good.Length - 2) + "00";

            // LoadFlashFile returns null rather than throwing for each of these three inputs.
            Assert.Null(Load(badSum));
            Assert.Null(Load("S1020000FD"));
            // Address 0x400000 lies past the end of the flash buffer, even though the record
            // itself is well formed.
            Assert.Null(Load(SRec('3', 0x400000, 0x55)));
        }

        [Fact]
        public void Crypt_DecryptBlockUndoesEncryptBlock()
        {
            byte[] plain = Enumerable.Range(0, 16).Select(i => (byte)(i * 7)).ToArray();
            byte[] block = (byte[])plain.Clone();

            // EncryptBlock works in place on the whole array; 0x1234 and 3 are the key inputs, and
            // the decrypt call must use the same ones.
            Crypt.EncryptBlock(ref block, (uint)block.Length, 0x1234, 3);
            Assert.NotEqual(plain, block);

            // DecryptBlock takes a start offset, so four leading zero bytes check that it decrypts
            // only from index 4 on.
            byte[] framed = new byte[4].Concat(block).ToArray();
            Crypt.DecryptBlock(ref framed, 4, (uint)block.Length, 0x1234, 3);
            Assert.Equal(plain, framed.Skip(4));
        }

        [Fact]
        public void Crc16_IsCrcCcitt()
        {
            byte[] check = System.Text.Encoding.ASCII.GetBytes("123456789");

            // 0x29B1 is the standard CRC-16/CCITT check value for "123456789" with a 0xFFFF start,
            // and 0x31C3 is the value with a zero start; the second call also skips a two-byte
            // offset.
            Assert.Equal(0x29B1, crc16.CalcBlockCRC(0xFFFF, check, (uint)check.Length));
            Assert.Equal(0x31C3, crc16.CalcBlockCRC(0, new byte[2].Concat(check).ToArray(), 2, (uint)check.Length));
        }

        [Fact]
        public void LdrCmdEncode_ReadsBackByLdrRspDecodeRules()
        {
            LdrCmd cmd = new LdrCmd();
            // The fields are set byte-swapped because LdrRsp reads them in the other byte order:
            // 0x0C00 decodes as 12 and 0x1300 as 19.
            cmd.ldrCmd = 0x1510;
            cmd.dataOffset = 0x0C00;
            cmd.dataCount = 0x1300;

            byte[] buff = cmd.Encode(KeyConstants.HARDWARE_KEY);
            LdrRsp rsp = new LdrRsp();
            rsp.Decode(buff);

            // The twelve bytes are the four-byte magic, the fields, and a CRC over the six bytes
            // after the magic, preloaded with HARDWARE_KEY.
            Assert.Equal(12, buff.Length);
            Assert.Equal("kLDR", System.Text.Encoding.ASCII.GetString(buff, 0, 4));
            Assert.Equal(12, rsp.dataOffset);
            Assert.Equal(19, rsp.dataCount);
            Assert.Equal(crc16.CalcBlockCRC(KeyConstants.HARDWARE_KEY, buff, 4, 6), rsp.crc);
            Assert.Equal(cmd.crc, rsp.crc);
        }

        [Fact]
        public void Logger_WritesSentMessagesToTheFile()
        {
            string path = Path.GetTempFileName();

            SELSARIA.logger.OpenLogFile(path);
            // The message is written as the tag wrapped around the display id, a bar and the
            // formatted text.
            SendMsg.PCSendMsg(7, "STATUS", null, "logged {0}", 42);
            SELSARIA.logger.Close();
            // Sending after Close must not throw and must not reach the file.
            SendMsg.PCSendMsg(7, "STATUS", null, "after close");

            string text = File.ReadAllText(path);
            Assert.Contains("<STATUS>7|logged 42</STATUS>", text);
            Assert.DoesNotContain("after close", text);
        }
    }
}
