/*
 * Drives a USB remote programmer, either from command-line style arguments through ProcessCommand
 * or from callers using the public operations directly. Each operation creates a new utils session
 * in the shared static oUtils and runs its command exchange. It usually decodes an LdrRsp from the
 * last response. Its finally block locks and disables flash and closes the link when still
 * connected. Programming runs from a ProgramX method to GetFile or GetFiles, which parse the image
 * into FlashData. It then goes through ProgramCode, ProgramLoader or ProgramData, then
 * ProgramFlash, which erases and calls ProgFlash, and finally ProgFlashPage for each page.
 * Progress leaves through the optional delegate fields, and results and errors leave through
 * SendMsg.PCSendMsg tagged with processId.
 */
using System;
using System.IO;

using SELSARIA;

namespace VelvoDex
{
    public class Program
    {
        /// <summary>
        /// The largest block ProgFlash writes per page and the boundary it aligns the first page
        /// to. It is also the page size in the progress maximum of ProgramCode, ProgramLoader and
        /// ProgramData.
        /// </summary>
        const int MAX_FLASH_WRITE = 256;
        
        /// <summary>
        /// Set from args[0] in ProcessCommand and passed with every PCSendMsg call. Direct callers
        /// of the public methods get whatever value it already holds.
        /// </summary>
        public static int processId = 0;
        /// <summary>
        /// Callbacks for the host's progress display. Any of them may stay null, because the
        /// wrapper methods at the end of the class skip a null delegate.
        /// </summary>
        public static UpdateProgressBar mUpdateProgressBar;
        public static ProgressBarDone mProgressBarDone;
        public static SetProgressBarMaximumValue mSetProgressBarMax;
        public static ResetProgressBar mProgressBarReset;
        public static UpdateProgressText mUpdateProgressText;
       
        /// <summary>
        /// The one live USB session. Each operation replaces it and its finally block clears it, so
        /// two operations running at once would overwrite each other's session.
        /// </summary>
        static utils oUtils = null;
        
        /// <summary>
        /// Runs one of the commands usage() lists: args[0] is the display id, args[1] the command
        /// and args[2] the file to program. Results go out through SendMsg.
        /// </summary>
        public static int ProcessCommand(String[] args, object[] obj)
        {
            int ret;
            string errorMsg = "";
            string ldrVer, hdrCRC, codeCRC, serialno;
            MemoryStream image = null;

            // Rejects fewer than two arguments, a non-numeric display id, and command 11 or 12
            // without a file name. TryParse sets processId here, before any message is sent.
            if (args == null || args.Length < 2 || !Int32.TryParse(args[0], out processId)
                || ((args[1] == "11" || args[1] == "12") && args.Length < 3))
            {
                usage(AppDomain.CurrentDomain.FriendlyName);
                return -1;
            }
            // Only the programming commands need an image. It is read whole into memory before any
            // USB connection opens, so an unreadable file fails without touching the device.
            if (args[1] == "11" || args[1] == "12")
            {
                try
                {
                    image = new MemoryStream(File.ReadAllBytes(args[2]));
                }
                catch (IOException e)
                {
                    SendMsg.PCSendMsg(processId, "ERROR", null, "Unable to read '{0}'", e.Message);
                    return -1;
                }
            }
            switch (args[1])
            {
                case "00":
                    // Command 00 opens two separate connections in turn. The CRCs are requested
                    // only after the version read succeeds, and ret keeps the result of the last
                    // call made.
                    if ((ret = GetDeviceLoaderVersion(usbUtils.MY_VID, usbUtils.MY_PID, out ldrVer, out errorMsg)) == (int)StopCodes.SUCCESS)
                    {
                        SendMsg.PCSendMsg(processId, "LoaderVersion", null, ldrVer);
                        if ((ret = GetDeviceAppCRCs(usbUtils.MY_VID, usbUtils.MY_PID, out hdrCRC, out codeCRC, out errorMsg)) == (int)StopCodes.SUCCESS)
                        {
                            SendMsg.PCSendMsg(processId, "HeaderCRC", null, hdrCRC);
                            SendMsg.PCSendMsg(processId, "CodeCRC", null, codeCRC);
                        }
                    }
                    break;
                case "10":
                    if ((ret = GetDeviceSerialNumber(usbUtils.MY_VID, usbUtils.MY_PID, 1, out serialno, out errorMsg)) == (int)StopCodes.SUCCESS)
                    {
                        SendMsg.PCSendMsg(processId, "SerialNo", null, serialno);
                    }
                    break;
                case "11":
                    ret = ProgramV4Remote(usbUtils.MY_VID, usbUtils.MY_PID, ref image, out errorMsg);
                    break;
                case "12":
                    ret = ProgramDataSet(usbUtils.MY_VID, usbUtils.MY_PID, ref image, out errorMsg);
                    break;
                default:
                    usage(AppDomain.CurrentDomain.FriendlyName);
                    return -1;
            }
            // Error text is reported once here. A SUCCESS return that comes with an error message
            // becomes -1; for example, a parse failure in ProgramV4Remote leaves ret at 0 but ends
            // as -1.
            if (errorMsg != "")
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, errorMsg);
                if (ret == (int)StopCodes.SUCCESS)
                {
                    ret = -1;
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes the data image alone with ProgramData, which then resets the remote.
        /// </summary>
        static int ProgramDataSet(uint my_VID, uint my_PID, ref MemoryStream appdata, out string errorMsg)
        {
            FlashFile.FlashData fd = null;
            int ret = 0;
            errorMsg = "";
            // Replaces the shared oUtils. The finally block closes and clears it on every exit,
            // including the early return after a failed connect.
            oUtils = new utils();
            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    errorMsg = "USB port connection failed";
                    return ret;
                }
                fd = GetFile(ref appdata);
                if (fd == null)
                {
                    errorMsg = "Parsing flash file failed";
                }
                else
                {
                    // Flash is enabled and unlocked before writing, and the finally block locks
                    // and disables it again.
                    oUtils.EnableFlash();
                    oUtils.UnlockFlash();
                    ret = ProgramData(ref fd);
                }
            }
            catch (Exception e)
            {
                // Unlike ProgramV4Remote, an exception here goes only to the progress text and
                // leaves errorMsg empty, so ProcessCommand sees just the -1.
                UpdateProgressText(e.Message);
                ret = -1; // Something went very very wrong
            }
            finally
            {
                // Cleanup runs only while the session reports a connection. A session that never
                // connected is left for the next operation to replace.
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Programs the code image and then the data image. Data is written only if the code step
        /// succeeded. Returns the connection error code or the data step result; a failed code step
        /// leaves ret at 0 and reports only through errorMsg. An exception gives -1 and its message.
        /// </summary>
        public static int ProgramRemote(uint my_VID, uint my_PID, ref MemoryStream appcode, ref MemoryStream appdata, out string errorMsg)
        {
            FlashFile.FlashData[] fd;
            int ret = 0;
            errorMsg = "";
            oUtils = new utils();
            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    errorMsg = "USB port connection failed";
                    return ret;
                }
                // GetFiles returns null if either image fails to parse, and then neither is
                // written.
                fd = GetFiles(ref appcode, ref appdata);
                if (fd == null)
                {
                    errorMsg = "Parsing flash file failed";
                }
                else
                {
                    oUtils.EnableFlash();
                    oUtils.UnlockFlash();
                    ResetProgressBar();

                    // fd[0] is the code image and fd[1] the data image, in the order GetFiles
                    // fills them. Data is written only after the code step returns non-negative.
                    if (ProgramCode(ref fd[0]) < 0)
                    {
                        errorMsg = "Application code flash failed";
                    }
                    else
                    {
                        ret = ProgramData(ref fd[1]);
                        if (ret < 0)
                        {
                            errorMsg = "Application data flash failed";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                ret = -1; // Something went very very wrong
            }
            finally 
            {
                // Writes the error text to the console on every exit, even when it is empty.
                Console.WriteLine(errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes a single image with ProgramCode. The return value is 0 after a successful
        /// connect, even when flashing fails, so callers must check errorMsg. An exception gives
        /// -1 and its message.
        /// </summary>
        public static int ProgramV4Remote(uint my_VID, uint my_PID, ref MemoryStream appImage, out string errorMsg)
        {
            FlashFile.FlashData fd = null;
            int ret = 0;
            errorMsg = "";
            oUtils = new utils();
            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    errorMsg = "USB port connection failed";
                    return ret;
                }
                fd = GetFile(ref appImage);
                if (fd == null)
                {
                    errorMsg = "Parsing flash file failed";
                }
                else
                {
                    oUtils.EnableFlash();
                    oUtils.UnlockFlash();
                    ResetProgressBar();
                    if (ProgramCode(ref fd) < 0)
                    {
                        errorMsg = "Flashing image failed";
                    }
                }
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                ret = -1; // Something went very very wrong
            }
            finally
            {
                Console.WriteLine(errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Same flow as ProgramV4Remote, but writes through ProgramLoader, which waits for the
        /// loader and then the application. A flash failure leaves the return at 0 and shows only
        /// in errorMsg; an exception gives -1.
        /// </summary>
        public static int ProgramV4Loader(uint my_VID, uint my_PID, ref MemoryStream appImage, out string errorMsg)
        {
            FlashFile.FlashData fd = null;
            int ret = 0;
            errorMsg = "";
            oUtils = new utils();
            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    errorMsg = "USB port connection failed";
                    return ret;
                }
                fd = GetFile(ref appImage);
                if (fd == null)
                {
                    errorMsg = "Parsing flash file failed";
                }
                else
                {
                    oUtils.EnableFlash();
                    oUtils.UnlockFlash();
                    ResetProgressBar();
                    if (ProgramLoader(ref fd) < 0)
                    {
                        errorMsg = "Flashing image failed";
                    }
                }
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                ret = -1; // Something went very very wrong
            }
            finally
            {
                Console.WriteLine(errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads the device identifier for the given challenge over its own connection and returns
        /// it as uppercase hex in serialno.
        /// </summary>
        public static int GetDeviceSerialNumber(uint my_VID, uint my_PID, int challenge, out string serialno, out string errorMsg)
        {
            int ret = 0;
            serialno = "";
            errorMsg = "";

            UpdateProgressText("Getting Device SerialNumber");
            oUtils = new utils();

            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    SendMsg.PCSendMsg(processId, "ERROR", null, "Unable to Connect to Remote Programmer Hardware");
                    errorMsg = "Unable to Connect to Remote Programmer Hardware";
                    return ret;
                }
                
                UpdateProgressText("USB connection opened");
                ResetProgressBar();
                // The four steps are the three UpdateProgressBar calls below plus ProgressBarDone.
                SetProgressBarMaximumValue(4);//First pass, no data, only 4 steps
                oUtils.FlushBuffer();

                //Wake up Remote Device
                UpdateProgressText("Retrieving remote identifier");
                UpdateProgressBar();
                // A nonzero command result is returned as is, and the finally block still closes
                // the session.
                if ((ret = oUtils.ProcessGetSnCmd(challenge)) != 0)
                {
                    return ret;
                }
                
                //Parse response
                UpdateProgressBar();//1
                LdrRsp rsp = new LdrRsp();
                byte[] data = oUtils.GetLastResponse();

                UpdateProgressBar();//2
                rsp.Decode(data);
                                        
                // The first response byte is a length, which must not exceed the number of bytes
                // that follow it.
                int dataCnt = rsp.rspdata[0];
                if (dataCnt > rsp.rspdata.Length - 1)
                {
                    errorMsg = "Device identification length error";
                    ret = -1;//Command response error
                }
                else
                {
                    // Every byte after the first is appended as two hex digits. For example,
                    // rspdata {3, 0xA1, 0x02, 0xFF} passes the check (3 ≤ 3) and gives "A102FF".
                    for (int i = 1; i < rsp.rspdata.Length; i++)
                    {
                        serialno = serialno + string.Format("{0:X2}", rsp.rspdata[i]);
                    }
                }
                ProgressBarDone();//Finished operation
            }
            catch (Exception e)
            {
                UpdateProgressText(e.Message);
                ret = -1; // Something went very very wrong
            }
            finally
            {
                // The suffix stays empty unless an error text was set, so a successful read ends
                // with a bare ">>".
                UpdateProgressText("Getting Device SerialNumber >>" + errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads count bytes from address in requests of up to 52 bytes and joins every returned
        /// byte into one hex string.
        /// </summary>
        public static int ReadDeviceMemory(uint my_VID, uint my_PID, ushort address, ushort count, out string memoryData, out string errorMsg)
        {
            int ret = 0;
            memoryData = "";
            errorMsg = "";

            UpdateProgressText("Reading Device Memory");
            oUtils = new utils();

            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    SendMsg.PCSendMsg(processId, "ERROR", null, "Unable to Connect to Remote Programmer Hardware");
                    errorMsg = "Unable to Connect to Remote Programmer Hardware";
                    return ret;
                }

                UpdateProgressText("USB connection opened");
                // One bar step per full 52-byte chunk, plus two. For count 120 this gives 120/52 =
                // 2 and a maximum of 4, matching one update before the loop and three inside it.
                int progBarCount = count / 52;
                ResetProgressBar();
                SetProgressBarMaximumValue(progBarCount + 2);
                oUtils.FlushBuffer();

                //Wake up Remote Device
                UpdateProgressBar();
                UpdateProgressText("Retrieving remote identifier");
                // For 120 bytes the chunks are 52, 52 and 16. A count of 0 skips the loop and
                // returns an empty string with ret 0.
                while (count > 0)
                {
                    ushort chunk;
                    if (count < 52)
                    {
                        chunk = count;
                    }
                    else
                    {
                        chunk = 52;
                    }

                    // The chunk never exceeds 52, so the byte cast keeps its value.
                    if ((ret = oUtils.ProcessReadDeviceMemoryCmd(address, (byte)chunk)) != 0)
                    {
                        return ret;
                    }

                    //Parse response
                    UpdateProgressBar();
                    LdrRsp rsp = new LdrRsp();
                    byte[] data = oUtils.GetLastResponse();
                    rsp.Decode(data);

                    // Appends every byte of the decoded response data, however many it holds,
                    // rather than chunk bytes.
                    for (int i = 0; i < rsp.rspdata.Length; i++)
                    {
                        memoryData = memoryData + String.Format("{0:X2}", rsp.rspdata[i]);
                    }

                    count -= chunk;
                    address += chunk;
                }

                ProgressBarDone();//Finished operation
            }
            catch (Exception e)
            {
                UpdateProgressText(e.Message);
                ret = -1; // Something went very very wrong
            }
            finally
            {
                UpdateProgressText("Reading Device Memory >>" + errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads count bytes of data flash from address in blocks of up to 64 bytes and returns
        /// them as one hex string.
        /// </summary>
        public static int ReadDataFlashMemory(uint my_VID, uint my_PID, uint address, uint count, out string memoryData, out string errorMsg)
        {
            int ret = 0;
            memoryData = "";
            errorMsg = "";

            UpdateProgressText("Reading Data Flash Memory");
            oUtils = new utils();

            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    SendMsg.PCSendMsg(processId, "ERROR", null, "Unable to Connect to Remote Programmer Hardware");
                    errorMsg = "Unable to Connect to Remote Programmer Hardware";
                    return ret;
                }

                UpdateProgressText("USB connection opened");
                ResetProgressBar();
                // For count 150 this gives 150/64 = 2 and a maximum of 5. The chunks are 64, 64
                // and 22, so the loop makes three updates after the first.
                int progBarCount = (int)(count / 64);
                ResetProgressBar();
                SetProgressBarMaximumValue(progBarCount + 3);
                oUtils.FlushBuffer();
                // Flash is enabled but not unlocked here, unlike the erase and write paths.
                oUtils.EnableFlash();

                //Wake up Remote Device
                UpdateProgressBar();
                UpdateProgressText("Retrieving remote identifier");
                while (count > 0)
                {
                    byte[] rData = null;
                    ushort chunk;
                    oUtils.FlushBuffer();
                    if (count < 64)
                    {
                        chunk = (ushort)count;
                    }
                    else
                    {
                        chunk = 64;
                    }

                    if ((ret = oUtils.ReadFlashBlock(address, chunk, out rData)) != 0)
                    {
                        return ret;
                    }

                    // A zero return that carries no data still counts as failure.
                    if (rData == null)
                    {
                        return -1;
                    }
                    //Parse response
                    UpdateProgressBar();

                    // Only the first chunk bytes of rData are converted, two hex digits per byte.
                    for (int i = 0; i < chunk; i++)
                    {
                        memoryData = memoryData + String.Format("{0:X2}", rData[i]);
                    }

                    count -= chunk;
                    address += chunk;
                }

                ProgressBarDone();//Finished operation
            }
            catch (Exception e)
            {
                UpdateProgressText(e.Message);
                ret = -1; // Something went very very wrong
            }
            finally
            {
                UpdateProgressText("Reading Data Flash Memory >>" + errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Erases count bytes from address over its own connection, with flash enabled and unlocked
        /// first.
        /// </summary>
        public static int EraseDataFlashMemory(uint my_VID, uint my_PID, uint address, uint count, out string errorMsg)
        {
            int ret = 0;
            errorMsg = "";

            UpdateProgressText("Erasing Data Flash Memory");
            oUtils = new utils();

            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    SendMsg.PCSendMsg(processId, "ERROR", null, "Unable to Connect to Remote Programmer Hardware");
                    errorMsg = "Unable to Connect to Remote Programmer Hardware";
                    return ret;
                }

                UpdateProgressText("USB connection opened");
                oUtils.EnableFlash();
                oUtils.UnlockFlash();
                ResetProgressBar();
                SetProgressBarMaximumValue(2);
                oUtils.FlushBuffer();

                UpdateProgressBar();
                UpdateProgressText("Retrieving remote identifier");
                // A nonzero erase result is sent through PCSendMsg, set in errorMsg and returned
                // unchanged. The finally block then relocks and closes.
                ret = oUtils.EraseFlash(address, count);
                if (ret != 0)
                {
                    SendMsg.PCSendMsg(processId, "ERROR", null, "Error Erasing Data Flash");
                    errorMsg = "Error Erasing Data Flash Memory";
                    return ret;
                }
                ProgressBarDone();//Finished operation
            }
            catch (Exception e)
            {
                UpdateProgressText(e.Message);
                ret = -1; // Something went very very wrong
            }
            finally
            {
                UpdateProgressText("Erasing Data Flash Memory >>" + errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Asks the loader for its version over its own connection and returns it as hex text.
        /// </summary>
        public static int GetDeviceLoaderVersion(uint my_VID, uint my_PID, out string ldrVer, out string errorMsg)
        {
            int ret = 0;
            ldrVer = "";
            errorMsg = "";

            UpdateProgressText("Getting Device LoaderVersion");
            oUtils = new utils();

            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    SendMsg.PCSendMsg(processId, "ERROR", null, "Unable to Connect to Remote Programmer Hardware");
                    errorMsg = "Unable to Connect to Remote Programmer Hardware";
                    return ret;
                }

                UpdateProgressText("USB connection opened");
                ResetProgressBar();
                SetProgressBarMaximumValue(4);//First pass, no data, only 4 steps
                oUtils.FlushBuffer();
                //Wake up Remote Device
                UpdateProgressText("Retrieving remote identifier");
                UpdateProgressBar();
                if ((ret = oUtils.ProcessGetVerCmd()) != 0)
                {
                    return ret;
                }
                //Parse response
                UpdateProgressBar();//1
                LdrRsp rsp = new LdrRsp();
                byte[] data = oUtils.GetLastResponse();
                UpdateProgressBar();//2
                rsp.Decode(data);
                // Four hex digits with leading zeros, so ldrVersion 0x0102 becomes "0102".
                ldrVer = string.Format("{0:X4}", rsp.ldrVersion);
                ProgressBarDone();//Finished operation
            }
            catch (Exception e)
            {
                UpdateProgressText(e.Message);
                ret = -1; // Something went very very wrong
            }
            finally
            {
                UpdateProgressText("Getting Device LoaderVersion >>" + errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Requests the header and code CRCs the loader reports, over its own connection.
        /// </summary>
        public static int GetDeviceAppCRCs(uint my_VID, uint my_PID, out string hdrCRC, out string codeCRC, out string errorMsg)
        {
            int ret = 0;
            hdrCRC = "";
            codeCRC = "";
            errorMsg = "";
            UpdateProgressText("Getting Device AppCRCs");
            oUtils = new utils();

            try
            {
                if ((ret = oUtils.usbConnect(my_VID, my_PID)) != 0)
                {
                    SendMsg.PCSendMsg(processId, "ERROR", null, "Unable to Connect to Remote Programmer Hardware");
                    errorMsg = "Unable to Connect to Remote Programmer Hardware";
                    return ret;
                }

                UpdateProgressText("USB connection opened");
                ResetProgressBar();
                SetProgressBarMaximumValue(4);//First pass, no data, only 4 steps
                oUtils.FlushBuffer();
                //Wake up Remote Device
                UpdateProgressText("Retrieving remote identifier");
                UpdateProgressBar();
                if ((ret = oUtils.ProcessGetCrcCmd()) != 0)
                {
                    return ret;
                }
                //Parse response
                UpdateProgressBar();//1
                LdrRsp rsp = new LdrRsp();
                byte[] data = oUtils.GetLastResponse();
                UpdateProgressBar();//2
                rsp.Decode(data);
                // Each CRC becomes four hex digits with leading zeros, so 0x3A7 gives "03A7".
                hdrCRC = string.Format("{0:X4}", rsp.headerCrc);
                codeCRC = string.Format("{0:X4}", rsp.codeCrc);
                ProgressBarDone();//Finished operation
            }
            catch (Exception e)
            {
                UpdateProgressText(e.Message);
                ret = -1; // Something went very very wrong
            }
            finally
            {
                UpdateProgressText("Getting Device AppCRCs >>" + errorMsg);
                if (oUtils.IsConnected == true)
                {
                    oUtils.LockFlash();
                    oUtils.DisableFlash();
                    oUtils.Close();
                    oUtils = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes the image, then runs the remote until done, and needs a zero loader response. A
        /// negative return means the write or the run failed, and PCSendMsg says which.
        /// </summary>
        static int ProgramCode(ref FlashFile.FlashData fd)
        {
            int ret = 0;

            //Erase flash
            ResetProgressBar();
            // Ceiling division by the page size. byteCount 1000 gives (1000 + 255) / 256 = 4 pages
            // and a maximum of 6.
            int progBarCount = (int)(fd.byteCount+MAX_FLASH_WRITE-1) / MAX_FLASH_WRITE;
            SetProgressBarMaximumValue(progBarCount + 2);

            
            ret = ProgramFlash(ref fd);
            if (ret < 0)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Error occurred while programming flash");
                return ret;
            }
       
            UpdateProgressText("Waiting for loader reponse"); 
            // Runs only after a complete write. The loader response read after the run decides
            // success.
            oUtils.RunRemoteTilDone();
            if (oUtils.GetLoaderResponse() != 0)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Error while running remote processor");
                return -1;
            }

            return ret;
        }
        /// <summary>
        /// Same as ProgramCode, then after 500 ms it runs the remote a second time and again needs
        /// a zero loader response.
        /// </summary>
        static int ProgramLoader(ref FlashFile.FlashData fd)
        {
            int ret = 0;

            //Erase flash
            ResetProgressBar();
            int progBarCount = (int)(fd.byteCount + MAX_FLASH_WRITE - 1) / MAX_FLASH_WRITE;
            SetProgressBarMaximumValue(progBarCount + 2);


            ret = ProgramFlash(ref fd);
            if (ret < 0)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Error occurred while programming flash");
                return ret;
            }

            UpdateProgressText("Waiting for loader reponse");
            oUtils.RunRemoteTilDone();
            if (oUtils.GetLoaderResponse() != 0)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Error while running remote processor");
                return -1;
            }

            // The pause falls between the loader's response and the second run for the
            // application.
            System.Threading.Thread.Sleep(500);
            UpdateProgressText("Waiting for application to run");
            oUtils.RunRemoteTilDone();
            if (oUtils.GetLoaderResponse() != 0)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Error while running remote processor");
                return -1;
            }

            return ret;
        }
        /// <summary>
        /// Returns the failure of ProgramFlash; after a good write the remote is reset and killed,
        /// and 0 is returned.
        /// </summary>
        static int ProgramData(ref FlashFile.FlashData fd)
        {
            //Erase flash
            ResetProgressBar();
            int progBarCount = (int)(fd.byteCount+MAX_FLASH_WRITE-1) / MAX_FLASH_WRITE;
            // Three extra steps for the reset sequence below, so byteCount 1000 gives 4 pages and
            // a maximum of 7.
            SetProgressBarMaximumValue(progBarCount + 3);

            int ret = ProgramFlash(ref fd);
            if (ret < 0)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Error occurred while programming flash");
                return ret;
            }


            //Reset the Remote Device
            UpdateProgressBar();
            UpdateProgressText("Resetting remote");
            UpdateProgressBar();
            // The reset is held for 3 s between enable and disable. Neither SetGetRemote result is
            // checked, so any successful write returns 0.
            oUtils.SetGetRemote((byte)CmdPrgmr.RemoteState.REMOTE_STATE_RESET_ENABLE);
            System.Threading.Thread.Sleep(3000);
            oUtils.SetGetRemote((byte)CmdPrgmr.RemoteState.REMOTE_STATE_RESET_DISABLE);
            UpdateProgressBar();

            return 0;

        }
        /// <summary>
        /// Erases exactly the image range (beginAddr, byteCount) before writing it. An erase
        /// failure gives -1, and a write failure returns ProgFlash's result.
        /// </summary>
        private static int ProgramFlash(ref FlashFile.FlashData fd)
        {
            int ret;
            // Erase the Flash
            UpdateProgressText("Erasing flash");
            ret = oUtils.EraseFlash(fd.beginAddr, fd.byteCount);
            if (ret != 0)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Error Erasing Data Flash");
                return -1;
            }

            UpdateProgressText("Programming flash");
            ret = ProgFlash(ref fd);
            if (ret != 0)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Error Programming Data Flash");
                return ret;
            }
            return ret;
        }
        /// <summary>
        /// Parses the code and data images from their streams. Returns both in a two-element array
        /// with code first, or null if either fails to load.
        /// </summary>
        static FlashFile.FlashData[] GetFiles(ref MemoryStream appcode, ref MemoryStream appdata)
        {
            TextReader rCode, rData;
            try
            {
                rCode = new StreamReader(appcode);
                SendMsg.PCSendMsg(processId, "STATUS", "DISPLAY", "Loading from memory stream");
                rData = new StreamReader(appdata);
                SendMsg.PCSendMsg(processId, "STATUS", "DISPLAY", "Loading from memory stream");
            }
            catch (FileNotFoundException e)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Memory stream not valid '{0}'", e.Message);
                return null;
            }
            FlashFile appFile = new FlashFile();
            FlashFile appData = new FlashFile();

            FlashFile.FlashData fdApp = appFile.LoadFlashFile(rCode);
            FlashFile.FlashData fdData = appData.LoadFlashFile(rData);

            // Both readers close before the null check. Closing a StreamReader also closes its
            // MemoryStream, so the caller's streams cannot be read again.
            rCode.Close();
            rData.Close();

            if ((fdData == null) || (fdApp == null))
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "File Load Error");
                return null;
            }
            FlashFile.FlashData[] fd = new FlashFile.FlashData[2];
            fd[0] = fdApp;
            fd[1] = fdData;
            return fd;
        }
        /// <summary>
        /// Single-image form of GetFiles. It closes the reader, and with it the stream, before
        /// checking the parse result.
        /// </summary>
        static FlashFile.FlashData GetFile(ref MemoryStream app)
        {
            TextReader rCode;
            try
            {
                rCode = new StreamReader(app);
                SendMsg.PCSendMsg(processId, "STATUS", "DISPLAY", "Loading from memory stream");
            }
            catch (FileNotFoundException e)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "Memory stream not valid '{0}'", e.Message);
                return null;
            }
            FlashFile appFile = new FlashFile();

            FlashFile.FlashData fdApp = appFile.LoadFlashFile(rCode);

            rCode.Close();

            if (fdApp == null)
            {
                SendMsg.PCSendMsg(processId, "ERROR", null, "File Load Error");
                return null;
            }
            return fdApp;
        }
        /// <summary>
        /// Walks the image page by page through ProgFlashPage and stops at the first failed page,
        /// logging its address and size.
        /// </summary>
        private static int ProgFlash(ref FlashFile.FlashData fd)
        {
            uint address;
            uint byteCount;
            ushort chunk;
            int spinCount = 0;

            address = fd.beginAddr;
            byteCount = fd.byteCount;

            //Account for access to configuration controls
            chunk = (ushort)(MAX_FLASH_WRITE - (address % MAX_FLASH_WRITE));
            // The first chunk runs only to the next 256-byte boundary and is capped by the image
            // size. beginAddr 0x1F0 with 600 bytes gives chunks of 16, 256, 256 and 72; 10 bytes
            // at 0x1F0 give one 10-byte chunk.
            chunk = (ushort)MIN(chunk, byteCount);
            // One buffer is reused for every page. Only its first chunk bytes are passed on as the
            // length.
            byte[] data = new byte[MAX_FLASH_WRITE];

            while (byteCount > 0)
            {
                // flashBuffer is indexed by absolute flash address, so the copy starts at address
                // itself, not at an offset from beginAddr.
                System.Array.Copy(fd.flashBuffer, address, data, 0, chunk);
                if (ProgFlashPage(address, chunk, data) != 0)
                {
                    logger.Log("Programming flash page starting at address {0} size {1} failed\r\n", address, chunk);
                    return -1;
                }
                byteCount -= chunk;
                address += chunk;
                chunk = (ushort)MIN(MAX_FLASH_WRITE, byteCount);
                // spinCount starts at 0, so a spin status goes out on the first page and then
                // every 17th page: 1, 18, 35 and so on.
                if (spinCount-- <= 0)
                {
                    oUtils.sendSpinStatus("Programming Data Flash");
                    spinCount = 16;
                }
                // One bar step per page, matching the page count the callers add to the maximum.
                UpdateProgressBar();
            }
            return 0;
        }
        /// <summary>
        /// Sends one write command, then the page data, and returns 0 only on a complete,
        /// error-free response.
        /// </summary>
        static int ProgFlashPage(uint address, ushort length, byte[] buffer)
        {
            CmdPkt cmd = new CmdPkt();
            RspPkt rsp = null;

            cmd.command = (byte)CmdPrgmr.HostCmd.CMD_WRITE_DATA;
            // The address goes as three bytes and the length as two, low byte first. Address
            // 0x012345 with length 256 gives 45 23 01 00 01.
            cmd.data[0] = (byte)(address & 0xFF);
            cmd.data[1] = (byte)((address >> 8) & 0xFF);
            cmd.data[2] = (byte)((address >> 16) & 0xFF);
            cmd.data[3] = (byte)(length & 0xFF);
            cmd.data[4] = (byte)((length >> 8) & 0xFF);

            // Only the data transfer is retried, with two attempts in all. The command packet is
            // sent once, and a bad response ends the method without a retry.
            int retry = 2;
            if (oUtils.sendCmdPkt(cmd) != 0)
            {
                return -1;
            }
            while (retry > 0)
            {
                if (oUtils.sendCmdData(buffer, length) != length) // Block didn't send
                {
                    // After a short send, a 1 ms pause and a buffer flush come before the same
                    // data is sent again.
                    System.Threading.Thread.Sleep(1);
                    oUtils.FlushBuffer();
                    retry--;
                }
                else
                {
                    // Succeeds only when a response packet arrives with a complete status and no
                    // error code.
                    if ((oUtils.GetRspPkt(out rsp) == 0) && (rsp.status == (byte)CmdPrgmr.StatusCodes.STATUS_COMPLETE) && (rsp.data[0] == (byte)CmdPrgmr.ErrorCodes.ERR_NONE))
                    {
                        return 0;
                    }
                    return -1;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the ReadVerifyFlashBlock result for the whole image unchanged.
        /// </summary>
        static int VerifyFlash(ref FlashFile.FlashData fd)
        {
            byte[] data;
            int ret;

            ret = oUtils.ReadVerifyFlashBlock(ref fd, out data);

            return ret;
        }
        /// <summary>
        /// Lists the four commands ProcessCommand accepts; 11 and 12 need the file name as a third
        /// argument.
        /// </summary>
        static void usage(string progName)
        {
            Console.WriteLine("Usage:\n{0} <displayID> <command> [<filename>]\n DisplayID:\n  0  - for manual operation\n Commands:\n  00 - Get Code & Firmware Versions\n  10 - Get Serial Number\n  11 - Program Application\n  12 - Program Data Set\n", progName);
        }
        /// <summary>
        /// Turns a response error byte into text and sends it with the code appended as two hex
        /// digits and no separator, so 0xFD sends "Invalid ParameterFD". ERR_NONE sends nothing,
        /// and unlisted codes such as 0xF9 get the default text.
        /// </summary>
        static void printError(byte errCode)
        {
            String err;

            switch (errCode)
            {
                // The enum values are cast to byte so the case labels match the byte switch value.
                case ((byte)CmdPrgmr.ErrorCodes.ERR_NONE):
                    return;
                case ((byte)CmdPrgmr.ErrorCodes.ERR_UNDEFINED):
                    err = "Undefined Error";
                    break;
                case ((byte)CmdPrgmr.ErrorCodes.ERR_INVALID_CMD):
                    err = "Invalid Command";
                    break;
                case ((byte)CmdPrgmr.ErrorCodes.ERR_INVALID_PARAM):
                    err = "Invalid Parameter";
                    break;
                case ((byte)CmdPrgmr.ErrorCodes.ERR_INSUFFICIENT_DATA):
                    err = "Insufficient Data";
                    break;
                case ((byte)CmdPrgmr.ErrorCodes.ERR_FLASH_TIMEOUT):
                    err = "Flash Timeout";
                    break;
                case ((byte)CmdPrgmr.ErrorCodes.ERR_COMM_TIMEOUT):
                    err = "Comm Timeout";
                    break;
                default:
                    err = "Unknow Error Code";
                    break;
            }
            SendMsg.PCSendMsg(processId, "ERROR", null, "{0}{1:X2}", err, errCode);
        }
        private static void printUnexpectedStatus(byte statusCode)
        {
            // Sends the status as two hex digits, so 0x05 gives "Unexpected Status Code(05)".
            SendMsg.PCSendMsg(processId, "ERROR", null, "Unexpected Status Code({0:X2})", statusCode);
        }
        /// <summary>
        /// Returns the smaller value, or m when they are equal. ProgFlash uses it to cap each chunk
        /// at the bytes left.
        /// </summary>
        private static uint MIN(uint m, uint n)
        {
            if (m > n)
            {
                return n;
            }
            return m;
        }


        //External Method
        public static void UpdateProgressBar()
        {
            // Each wrapper calls its delegate only when one is set, so a run with no UI attached
            // works with all of them null.
            if (mUpdateProgressBar != null)
            {
                mUpdateProgressBar();
            }
        }
        public static void ProgressBarDone()
        {
            if (mProgressBarDone != null)
            {
                mProgressBarDone();
            }
        }
        public static void SetProgressBarMaximumValue(int value)
        {
            if (mSetProgressBarMax != null)
            {
                mSetProgressBarMax(value);
            }
        }
        public static void ResetProgressBar()
        {
            if (mProgressBarReset != null)
            {
                mProgressBarReset();
            }
        }
        public static void UpdateProgressText(string msg)
        {
            if (mUpdateProgressText != null)
            {
                mUpdateProgressText(msg);
            }
        }
    }
}
