/*
 * Tests VelvoDex.Program's device operations and its command-line dispatcher the way a host calls
 * them. Images are built as S-record streams: AppImage puts an encoded loader header before the 60
 * Code bytes, and SRecords splits the result into S3 records. Writes are then checked through
 * ReadFlash, ReadDeviceMemory or the CRCs the device reports. Each test instance points
 * LIBUSB_NET0_STATE at its own file, and Dispose deletes that file together with the image file
 * written by ImageFile. Run captures Console output around ProcessCommand, so the tagged messages
 * it prints can be checked.
 */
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
        /// <summary>
        /// Every operation here addresses the programmer by this pair; the failure test swaps in
        /// another product id to get a connection failure.
        /// </summary>
        internal const uint VID = 0x20F2, PID = 0xC0DE;
        // An S-record line cut short inside its data.
        const string Truncated = "S1130000285F\n";
        /// <summary>
        /// The 60 bytes are 1, 4, 7 … 178. With the 12-byte header the image is 72 bytes, which is
        /// why reads of 72 bytes from 0 appear below.
        /// </summary>
        internal static readonly byte[] Code = Enumerable.Range(0, 60).Select(i => (byte)(i * 3 + 1)).ToArray();
        /// <summary>
        /// Each test instance gets a new GUID, and xUnit builds one instance per test, so tests
        /// never share a state file.
        /// </summary>
        readonly string statePath = Path.Combine(Path.GetTempPath(), "libusb_net0-" + Guid.NewGuid() + ".state");

        public ProgramTests()
        {
            Environment.SetEnvironmentVariable("LIBUSB_NET0_STATE", statePath);
        }

        public void Dispose()
        {
            File.Delete(statePath);
            // This is ImageFile's output; File.Delete does nothing when the file was never
            // written.
            File.Delete(statePath + ".s19");
        }

        static ushort Swap(int x)
        {
            // Exchanges the two low bytes and drops any higher bits: Swap(12) gives 0x0C00 and
            // Swap(0x1234) gives 0x3412.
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
            // A 72-byte image gives three records of 32, 32 and 8 bytes, at address, address + 32
            // and address + 64.
            for (int i = 0; i < bytes.Length; i += 32)
            {
                text.AppendLine(CodecTests.SRec('3', address + (uint)i, bytes.Skip(i).Take(32).ToArray()));
            }
            text.AppendLine("S70500000000FA");
            // The returned stream starts at position 0, ready for the loader to read.
            return new MemoryStream(Encoding.ASCII.GetBytes(text.ToString()));
        }

        // An application image: the loader's LDR_PROG_APP header, then the code after it.
        internal static byte[] AppImage(out LdrCmd header, ushort crcPreload = KeyConstants.HARDWARE_KEY)
        {
            header = new LdrCmd();
            // Header fields go in byte-swapped so they read back as the command, the offset
            // LdrCmd.Size() and the count 60.
            header.ldrCmd = Swap((int)CmdPrgmr.LdrCmds_et.LDR_PROG_APP);
            header.dataOffset = Swap(LdrCmd.Size());
            header.dataCount = Swap(Code.Length);
            // Encode computes the header CRC from crcPreload; a value other than HARDWARE_KEY
            // yields a header the device rejects, as the failure test shows.
            return header.Encode(crcPreload).Concat(Code).ToArray();
        }

        static string ReadFlash(uint address, uint count)
        {
            string data, errorMsg;
            // Any nonzero return fails the test, so callers receive count bytes as hex text, two
            // digits per byte.
            Assert.Equal(0, Program.ReadDataFlashMemory(VID, PID, address, count, out data, out errorMsg));
            return data;
        }

        // The host leaves every progress callback null.
        [Fact]
        public void ProgramV4Remote_InstallsTheCodeWhoseCrcsGetDeviceAppCRCsReports()
        {
            Program.mUpdateProgressBar = null;
            Program.mProgressBarDone = null;
            Program.mSetProgressBarMax = null;
            Program.mProgressBarReset = null;
            Program.mUpdateProgressText = null;
            LdrCmd header;
            MemoryStream image = SRecords(0, AppImage(out header));
            string errorMsg, hdrCRC, codeCRC;

            Assert.Equal(0, Program.ProgramV4Remote(VID, PID, ref image, out errorMsg));
            Assert.Equal("", errorMsg);

            Assert.Equal(0, Program.GetDeviceAppCRCs(VID, PID, out hdrCRC, out codeCRC, out errorMsg));
            // hdrCRC comes back as four uppercase hex digits, the same value Encode stored in
            // header.crc.
            Assert.Equal(header.crc.ToString("X4"), hdrCRC);
            // The code CRC covers only the 60 bytes after the header, preloaded with HARDWARE_KEY.
            Assert.Equal(crc16.CalcBlockCRC(KeyConstants.HARDWARE_KEY, Code, (uint)Code.Length).ToString("X4"), codeCRC);

            MemoryStream truncated = new MemoryStream(Encoding.ASCII.GetBytes(Truncated));
            // A record cut short inside its data must give a nonzero return and a message.
            Assert.NotEqual(0, Program.ProgramV4Remote(VID, PID, ref truncated, out errorMsg));
            Assert.NotEqual("", errorMsg);
        }

        [Fact]
        public void ProgramV4Loader_InstallsTheImageThatReadDeviceMemoryReadsBack()
        {
            LdrCmd header;
            MemoryStream image = SRecords(0, AppImage(out header));
            string errorMsg, memory;

            Assert.Equal(0, Program.ProgramV4Loader(VID, PID, ref image, out errorMsg));
            Assert.Equal("", errorMsg);

            // Offset 12 skips the header, so the 60 bytes read back are exactly Code.
            Assert.Equal(0, Program.ReadDeviceMemory(VID, PID, 12, (ushort)Code.Length, out memory, out errorMsg));
            Assert.Equal(Hex(Code), memory);

            MemoryStream truncated = new MemoryStream(Encoding.ASCII.GetBytes(Truncated));
            Assert.NotEqual(0, Program.ProgramV4Loader(VID, PID, ref truncated, out errorMsg));
            Assert.NotEqual("", errorMsg);
        }

        [Fact]
        public void ProgramRemote_WritesCodeThenDataImage()
        {
            LdrCmd header;
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)(0xC0 ^ i)).ToArray();
            MemoryStream code = SRecords(0, AppImage(out header));
            // The data goes at 0x20010, clear of the 72-byte code image at 0.
            MemoryStream dataImage = SRecords(0x20010, data);
            string errorMsg;

            Assert.Equal(0, Program.ProgramRemote(VID, PID, ref code, ref dataImage, out errorMsg));
            Assert.Equal("", errorMsg);

            Assert.Equal(Hex(data), ReadFlash(0x20010, (uint)data.Length));
            Assert.StartsWith("6B505247" + "0000", ReadFlash(0, 6));

            MemoryStream truncated = new MemoryStream(Encoding.ASCII.GetBytes(Truncated));
            // A fresh data image is used, so the failure can only come from the truncated code
            // stream.
            dataImage = SRecords(0x20010, data);
            Assert.NotEqual(0, Program.ProgramRemote(VID, PID, ref truncated, ref dataImage, out errorMsg));
            Assert.NotEqual("", errorMsg);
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
            // The 72 bytes are the 12-byte header plus the 60 code bytes, so the code's hex sits
            // at the end.
            Assert.EndsWith(Hex(Code), ReadFlash(0, 72));

            Assert.Equal(0, Program.EraseDataFlashMemory(VID, PID, 0, 72, out errorMsg));
            // Erased flash reads as 0xFF, so 72 bytes give 144 'F' digits.
            Assert.Equal(new string('F', 144), ReadFlash(0, 72));

            // A count that is not a whole number of 4K blocks.
            utils oUtils = new utils();
            Assert.Equal(0, oUtils.usbConnect(VID, PID));
            // 0x1800 is 6144 bytes, one and a half 4096-byte blocks.
            int ret = oUtils.EraseFlashFromZero(0x1800);
            // The connection is closed before the assertion, so a failed erase still releases it.
            oUtils.Close();
            Assert.Equal(0, ret);
        }

        [Fact]
        public void GetDeviceLoaderVersion_ReportsTheLoaderVersion()
        {
            string ldrVer, errorMsg;

            Assert.Equal(0, Program.GetDeviceLoaderVersion(VID, PID, out ldrVer, out errorMsg));
            Assert.Equal("0104", ldrVer);
        }

        // The driver's entry has two bytes of alignment padding before its 4-byte interface.
        [Fact]
        public void EnumerateDevices_ReadsTheInterfaceOfTheProgrammer()
        {
            SELSARIA.LibUsb_net.USB_DEVICE_COLLECTION devices = SELSARIA.LibUsb_net.EnumerateDevices(VID, PID);

            Assert.Equal(1, devices.Device[0].DeviceInterface);
        }

        string Run(out int ret, params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // ProcessCommand writes its messages to the console, so the output is redirected to a
            // StringWriter to be inspected.
            Console.SetOut(output);
            try
            {
                ret = Program.ProcessCommand(args, null);
            }
            finally
            {
                // Restoring in finally means an exception from ProcessCommand cannot leave later
                // tests writing into this writer.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        string ImageFile(uint address, byte[] bytes)
        {
            // Every call in a test reuses this one path beside the state file, overwriting the
            // earlier image.
            string path = statePath + ".s19";
            File.WriteAllBytes(path, SRecords(address, bytes).ToArray());
            return path;
        }

        [Fact]
        public void ProcessCommand10_SendsTheSerialNumberUnderTheDisplayId()
        {
            int ret;
            // The arguments are the display id, then the command number; the display id 5 appears
            // before the bar in each message checked.
            string output = Run(out ret, "5", "10");

            Assert.Equal(0, ret);
            Assert.Contains("<SerialNo>5|5644580001234567</SerialNo>", output);
            Assert.Contains("<STATUS>5|Programming Data Flash</STATUS>", output);
        }

        [Fact]
        public void ProcessCommand11Then00_ShowsTheCodeCrcOfTheProgrammedImage()
        {
            LdrCmd header;
            int ret;
            // Command 11 programs the file named by the third argument; command 00 then reports
            // the loader version and the code CRC.
            Run(out ret, "0", "11", ImageFile(0, AppImage(out header)));
            Assert.Equal(0, ret);

            string output = Run(out ret, "0", "00");
            Assert.Equal(0, ret);
            Assert.Contains("<LoaderVersion>0|0104</LoaderVersion>", output);
            Assert.Contains("<CodeCRC>0|" + crc16.CalcBlockCRC(KeyConstants.HARDWARE_KEY, Code, (uint)Code.Length).ToString("X4") + "</CodeCRC>", output);
        }

        [Fact]
        public void ProcessCommand12_WritesTheDataSet()
        {
            byte[] data = Encoding.ASCII.GetBytes("a data set");
            int ret;
            Run(out ret, "0", "12", ImageFile(0x10000, data));

            Assert.Equal(0, ret);
            Assert.Equal(Hex(data), ReadFlash(0x10000, (uint)data.Length));

            // A later set that starts in the block before and runs over the first one.
            byte[] across = Encoding.ASCII.GetBytes("sixteen bytes ok");
            // At 0xFFF8 the 16 bytes span 0xFFF8 to 0x10007, covering the first 8 of the 10 bytes
            // written at 0x10000, so the readback must show the newer set.
            Run(out ret, "0", "12", ImageFile(0xFFF8, across));
            Assert.Equal(0, ret);
            Assert.Equal(Hex(across), ReadFlash(0xFFF8, (uint)across.Length));
        }

        [Fact]
        public void ProcessCommand_PrintsUsageForMissingOrUnknownCommands()
        {
            int ret;
            Assert.Contains("Usage:", Run(out ret));
            Assert.NotEqual(0, ret);

            // An unknown command number such as 99 gets the same usage text and nonzero return as
            // missing arguments.
            Assert.Contains("Usage:", Run(out ret, "0", "99"));
            Assert.NotEqual(0, ret);
        }

        [Fact]
        public void Operations_ReportConnectionParsingAndLoaderFailures()
        {
            string ldrVer, errorMsg;
            // Product id 0x1234 matches no programmer, so the call fails at connection, before any
            // loader exchange.
            Assert.NotEqual(0, Program.GetDeviceLoaderVersion(VID, 0x1234, out ldrVer, out errorMsg));
            Assert.Equal("Unable to Connect to Remote Programmer Hardware", errorMsg);

            MemoryStream malformed = new MemoryStream(Encoding.ASCII.GetBytes("S1040000AA00\n"));
            // The return value is not checked here; only the message shows which stage stopped the
            // operation.
            Program.ProgramV4Remote(VID, PID, ref malformed, out errorMsg);
            Assert.Equal("Parsing flash file failed", errorMsg);

            LdrCmd header;
            // Only the header CRC preload differs from a good image, so the parse succeeds and the
            // failure comes from the flashing stage.
            MemoryStream badCrc = SRecords(0, AppImage(out header, 0x1111));
            Program.ProgramV4Remote(VID, PID, ref badCrc, out errorMsg);
            Assert.Equal("Flashing image failed", errorMsg);
        }
    }
}
