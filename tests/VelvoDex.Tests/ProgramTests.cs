using System;
using System.IO;
using System.Linq;
using System.Text;
using VelvoDex;
using Xunit;

namespace VelvoDex.Tests
{
    // Program's operations as a host calls them, against the libusb_net0 stand-in (stubs/).
    public class ProgramTests : IDisposable
    {
        internal const uint VID = 0x20F2, PID = 0xC0DE;
        internal static readonly byte[] Code = Enumerable.Range(0, 60).Select(i => (byte)(i * 3 + 1)).ToArray();
        readonly string statePath = Path.Combine(Path.GetTempPath(), "libusb_net0-" + Guid.NewGuid() + ".state");

        public ProgramTests()
        {
            Environment.SetEnvironmentVariable("LIBUSB_NET0_STATE", statePath);
            Program.mProgressBarReset = () => { };
        }

        public void Dispose()
        {
            File.Delete(statePath);
        }

        static ushort Swap(int x)
        {
            return (ushort)((x >> 8) & 0xFF | (x & 0xFF) << 8);
        }

        internal static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        // An S-record text holding bytes from address, 32 a record.
        internal static MemoryStream SRecords(uint address, byte[] bytes)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < bytes.Length; i += 32)
            {
                text.AppendLine(CodecTests.SRec('3', address + (uint)i, bytes.Skip(i).Take(32).ToArray()));
            }
            text.AppendLine("S70500000000FA");
            return new MemoryStream(Encoding.ASCII.GetBytes(text.ToString()));
        }

        // An application image: the loader's LDR_PROG_APP header, then the code after it.
        internal static byte[] AppImage(out LdrCmd header, ushort crcPreload = KeyConstants.HARDWARE_KEY)
        {
            header = new LdrCmd();
            header.ldrCmd = Swap((int)CmdPrgmr.LdrCmds_et.LDR_PROG_APP);
            header.dataOffset = Swap(LdrCmd.Size());
            header.dataCount = Swap(Code.Length);
            return header.Encode(crcPreload).Concat(Code).ToArray();
        }

        static string ReadFlash(uint address, uint count)
        {
            string data, errorMsg;
            Assert.Equal(0, Program.ReadDataFlashMemory(VID, PID, address, count, out data, out errorMsg));
            return data;
        }

        [Fact]
        public void ProgramV4Remote_InstallsTheCodeWhoseCrcsGetDeviceAppCRCsReports()
        {
            LdrCmd header;
            MemoryStream image = SRecords(0, AppImage(out header));
            string errorMsg, hdrCRC, codeCRC;

            Assert.Equal(0, Program.ProgramV4Remote(VID, PID, ref image, out errorMsg));
            Assert.Equal("", errorMsg);

            Assert.Equal(0, Program.GetDeviceAppCRCs(VID, PID, out hdrCRC, out codeCRC, out errorMsg));
            Assert.Equal(header.crc.ToString("X4"), hdrCRC);
            Assert.Equal(crc16.CalcBlockCRC(KeyConstants.HARDWARE_KEY, Code, (uint)Code.Length).ToString("X4"), codeCRC);
        }

        [Fact]
        public void ProgramV4Loader_InstallsTheImageThatReadDeviceMemoryReadsBack()
        {
            LdrCmd header;
            MemoryStream image = SRecords(0, AppImage(out header));
            string errorMsg, memory;

            Assert.Equal(0, Program.ProgramV4Loader(VID, PID, ref image, out errorMsg));
            Assert.Equal("", errorMsg);

            Assert.Equal(0, Program.ReadDeviceMemory(VID, PID, 12, (ushort)Code.Length, out memory, out errorMsg));
            Assert.Equal(Hex(Code), memory);
        }

        [Fact]
        public void ProgramRemote_WritesCodeThenDataImage()
        {
            LdrCmd header;
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)(0xC0 ^ i)).ToArray();
            MemoryStream code = SRecords(0, AppImage(out header));
            MemoryStream dataImage = SRecords(0x20010, data);
            string errorMsg;

            Assert.Equal(0, Program.ProgramRemote(VID, PID, ref code, ref dataImage, out errorMsg));
            Assert.Equal("", errorMsg);

            Assert.Equal(Hex(data), ReadFlash(0x20010, (uint)data.Length));
            Assert.StartsWith("6B505247" + "0000", ReadFlash(0, 6));
        }

        [Fact]
        public void GetDeviceSerialNumber_DecryptsTheChallengedSerial()
        {
            string serialno, errorMsg;

            Assert.Equal(0, Program.GetDeviceSerialNumber(VID, PID, 1, out serialno, out errorMsg));
            Assert.Equal("5644580001234567", serialno);
        }

        [Fact]
        public void EraseDataFlashMemory_LeavesTheRangeErased()
        {
            LdrCmd header;
            MemoryStream image = SRecords(0, AppImage(out header));
            string errorMsg;
            Program.ProgramV4Remote(VID, PID, ref image, out errorMsg);
            Assert.EndsWith(Hex(Code), ReadFlash(0, 72));

            Assert.Equal(0, Program.EraseDataFlashMemory(VID, PID, 0, 72, out errorMsg));
            Assert.Equal(new string('F', 144), ReadFlash(0, 72));
        }

        [Fact]
        public void GetDeviceLoaderVersion_ReportsTheLoaderVersion()
        {
            string ldrVer, errorMsg;

            Assert.Equal(0, Program.GetDeviceLoaderVersion(VID, PID, out ldrVer, out errorMsg));
            Assert.Equal("0104", ldrVer);
        }

        [Fact]
        public void Operations_ReportConnectionParsingAndLoaderFailures()
        {
            string ldrVer, errorMsg;
            Assert.NotEqual(0, Program.GetDeviceLoaderVersion(VID, 0x1234, out ldrVer, out errorMsg));
            Assert.Equal("Unable to Connect to Remote Programmer Hardware", errorMsg);

            MemoryStream malformed = new MemoryStream(Encoding.ASCII.GetBytes("S1040000AA00\n"));
            Program.ProgramV4Remote(VID, PID, ref malformed, out errorMsg);
            Assert.Equal("Parsing flash file failed", errorMsg);

            LdrCmd header;
            MemoryStream badCrc = SRecords(0, AppImage(out header, 0x1111));
            Program.ProgramV4Remote(VID, PID, ref badCrc, out errorMsg);
            Assert.Equal("Flashing image failed", errorMsg);
        }
    }
}
