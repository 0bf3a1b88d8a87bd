/*
 * Drives the programmer device over the USB transport inherited from usbUtils: each host command
 * is a command packet answered by a response packet, with bulk data on the data endpoint for reads
 * and writes. Erase, program, read and verify helpers are built on that exchange. Loader commands
 * erase the start of flash, write an encoded command there, let the remote run with
 * RunRemoteTilDone, and read the response back from address 0 with GetLoaderResponse, which keeps
 * a copy in rspbuffer. Challenge commands encrypt a random challenge with Crypt and later decrypt
 * the response in rspbuffer in place.
 */
using System;
using System.Security.Cryptography;

namespace VelvoDex
{
    class utils : usbUtils
    {
        /// <summary>
        /// Copy of the last loader response saved by GetLoaderResponse; the challenge commands
        /// decrypt part of it in place after it is read.
        /// </summary>
        byte[] rspbuffer = new byte[1024];
        /// <summary>
        /// Index into the four spinner characters used by sendSpinStatus, kept in 0..3.
        /// </summary>
        Int32 spinCount;
        /// <summary>
        /// Taken from Program.processId when the object is created; the ProcessId setter can
        /// replace it for later messages.
        /// </summary>
        Int32 _processId = Program.processId;
        internal Int32 ProcessId { get { return _processId; } set { _processId = value; } }

        internal int EnableFlash()
        {
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;

            oCmdPkt.command = (byte)CmdPrgmr.HostCmd.CMD_ENABLE_FLASH;

            // A completed exchange returns the device's raw status byte, not a StopCodes value.
            // GetRspPkt leaves oRspPkt null on any failure, and a failed send never assigns it, so
            // a transport failure ends with -1.
            if (sendCmdPkt(oCmdPkt) == (int)StopCodes.SUCCESS && GetRspPkt(out oRspPkt) == (int)StopCodes.SUCCESS)
            {
                if (oRspPkt != null)
                {
                    sendSpinStatus("EnableFlash successful " + oRspPkt.status.ToString());
                    return (oRspPkt.status);
                }
                sendSpinStatus("EnableFlash failed");
                return (-1);
            }
            if (oRspPkt != null)
            {
                return (oRspPkt.data[0]);
            }

            sendSpinStatus("EnableFlash failed");
            return (-1);
        }

        internal int DisableFlash()
        {
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;


            oCmdPkt.command = (byte)CmdPrgmr.HostCmd.CMD_DISABLE_FLASH;

            // Unlike EnableFlash, success also needs status STATUS_COMPLETE; a response with any
            // other status falls through and returns data[0], the device's error byte.
            if (sendCmdPkt(oCmdPkt) == (int)StopCodes.SUCCESS && GetRspPkt(out oRspPkt) == (int)StopCodes.SUCCESS && oRspPkt.status == (byte)CmdPrgmr.StatusCodes.STATUS_COMPLETE)
            {
                if (oRspPkt != null)
                {
                    sendSpinStatus("DisableFlash successful " + oRspPkt.status.ToString());
                    return (oRspPkt.status);
                }
                sendSpinStatus("DisableFlash failed");
                return (-1);
            }
            if (oRspPkt != null)
            {
                return (oRspPkt.data[0]);
            }

            sendSpinStatus("DisableFlash failed");
            return (-1);
        }

        internal int GetDeviceID(out RspPkt rspPkt)
        {
            CmdPkt oCmdPkt = new CmdPkt();
            rspPkt = null;

            oCmdPkt.command = (byte)(CmdPrgmr.HostCmd.CMD_GET_DEVICE_ID);
            int rc;

            // Returns the code of the first failing step; rspPkt is non-null only when both the
            // send and the read succeed.
            if ((rc = sendCmdPkt(oCmdPkt)) == (int)StopCodes.SUCCESS)
            {
                if ((rc = GetRspPkt(out rspPkt)) == (int)StopCodes.SUCCESS)
                {
                }
            }

            return rc;
        }

        internal int EraseFlashBlock(byte blockSize, UInt32 address)
        {
            int stopCode;
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;

            // CmdPkt
            oCmdPkt.command = (byte)(CmdPrgmr.HostCmd.CMD_ERASE_DATA);
            // Payload layout: data[0] holds the erase size code and data[1..3] the 24-bit address,
            // low byte first, so 0x012345 becomes 45 23 01.
            oCmdPkt.data[0] = blockSize;

            // Debug-only check; in release builds a larger address is cut to its low 24 bits by
            // the byte casts below.
            System.Diagnostics.Debug.Assert(address <= 0xff0000);
            oCmdPkt.data[1] = (byte)(address);
            oCmdPkt.data[2] = (byte)(address >> 8);
            oCmdPkt.data[3] = (byte)(address >> 16);

            if ((stopCode = sendCmdPkt(oCmdPkt)) == (int)StopCodes.SUCCESS)
            {
                //get response
                do
                {
                    // Polls until the device stops reporting STATUS_IN_PROGRESS, posting a spinner
                    // update before each read so that long erases show progress.
                    sendSpinStatus("Erasing Data Flash");
                    stopCode = GetRspPkt(out oRspPkt);
                } while (stopCode == (int)StopCodes.SUCCESS && oRspPkt.status == (byte)CmdPrgmr.StatusCodes.STATUS_IN_PROGRESS);
                if (oRspPkt != null && stopCode != (int)StopCodes.SUCCESS)
                {
                    stopCode = oRspPkt.data[0];
                }
                // A failed read is mapped to STATUS_ERROR. After a good read, a final STATUS_ERROR
                // returns the device's error byte from data[0], and any other final status leaves
                // SUCCESS.
                if (stopCode != (int)StopCodes.SUCCESS)
                {
                    stopCode = (int)CmdPrgmr.StatusCodes.STATUS_ERROR;
                }
                else if (oRspPkt.status == (byte)CmdPrgmr.StatusCodes.STATUS_ERROR)
                {
                    stopCode = oRspPkt.data[0];
                }
            }

            return (stopCode);
        }

        /// <summary>
        /// Erases count bytes starting at address 0, picking at each step the largest erase size
        /// that fits. eraseCount serves first as the step size and then as the number of bytes
        /// still to erase.
        /// </summary>
        internal int EraseFlashFromZero( UInt32 count)
        {
            int stopCode = (int)StopCodes.SUCCESS;
            Int64 eraseCount = count;
            UInt32 startAddress = 0;

            // Flash is enabled and unlocked before the first erase command is sent.
            EnableFlash();
            UnlockFlash();

            while (eraseCount > 0)
            {
                CmdPrgmr.FlashErase blockSize;

                // More than 0x3C0000 remaining bytes erases the whole chip, more than 0x9000 a 64K
                // block, and anything less a 4K sector. Example with count 0x11000: a 64K erase at
                // 0 leaves 0x1000, which would pick 4K but is promoted to 64K below because the
                // address is now 0x10000; the next remainder is negative and the loop ends.
                if (eraseCount > (0x3C0000))
                {
                    blockSize = CmdPrgmr.FlashErase.FLASH_ERASE_CHIP;
                    eraseCount = 0x400000;
                }
                else if (eraseCount > (0x9000))
                {
                    blockSize = CmdPrgmr.FlashErase.FLASH_ERASE_64K;
                    eraseCount = 0x10000;
                }
                else
                {
                    blockSize = CmdPrgmr.FlashErase.FLASH_ERASE_4K;
                    eraseCount = 0x1000;
                }
                // At or above 64K only 64K erases are issued, so 4K sectors are used only within
                // the first 64K.
                if (startAddress >= 65536 && blockSize == CmdPrgmr.FlashErase.FLASH_ERASE_4K)
                {
                    blockSize = CmdPrgmr.FlashErase.FLASH_ERASE_64K;
                    eraseCount = 0x10000;
                }

                stopCode = EraseFlashBlock((byte)blockSize, startAddress);
                if (stopCode != (int)StopCodes.SUCCESS)
                    break;

                startAddress += (UInt32)eraseCount;
                // Recomputed from the original count, so after a chip erase (step 0x400000) the
                // remainder goes negative and the loop stops.
                eraseCount = (Int64)count - startAddress;
            }
            return stopCode;
        }

        /// <summary>
        /// Erases byteCount bytes from address and returns the first failing erase code. Starting
        /// at 0 with more than 0x3C0000 bytes erases the whole chip. Otherwise a range from 0 that
        /// covers 64K gets one 64K block first, then 4K sectors are used below 0x10000 and 64K
        /// blocks above.
        /// </summary>
        internal int EraseFlash(UInt32 address, UInt32 byteCount)
        {
            int stopCode = (int)StopCodes.SUCCESS;
            Int64 erase_bytes = byteCount;

            EnableFlash();
            UnlockFlash();

            //
            //  Do we want to erase entire chip
            if (address == 0 && erase_bytes > 0x3c0000)
            {
                CmdPrgmr.FlashErase blockSize = CmdPrgmr.FlashErase.FLASH_ERASE_CHIP;
                return EraseFlashBlock((byte)blockSize, address);
            }

            //
            //  Are we erasing from zero
            if (address == 0 && (address + erase_bytes) >= 0x10000)
            {
                CmdPrgmr.FlashErase blockSize = CmdPrgmr.FlashErase.FLASH_ERASE_64K;
                stopCode = EraseFlashBlock((byte)blockSize, address);
                if (stopCode != (int)StopCodes.SUCCESS)
                {
                    return (stopCode);
                }
                address += 0x10000;
                erase_bytes -= 0x10000;
            }

            // Each step advances to the next 4K boundary and subtracts only the bytes up to it.
            // Example: address 0x1800 with 0x2000 bytes erases at 0x1800 (counting 0x800), then at
            // 0x2000 and 0x3000, after which the remainder is -0x800.
            while (address < 0x10000 && erase_bytes > 0)
            {
                CmdPrgmr.FlashErase blockSize = CmdPrgmr.FlashErase.FLASH_ERASE_4K;
                stopCode = EraseFlashBlock((byte)blockSize, address);
                if (stopCode != (int)StopCodes.SUCCESS)
                {
                    return (stopCode);
                }
                erase_bytes -= 0x1000 - (address & 0xFFF);
                address += 0x1000 - (address & 0xFFF);
            }

            // Same boundary rule with 64K blocks; erase_bytes is an Int64, so the last step can
            // drive it below zero to end the loop.
            while (erase_bytes > 0)
            {
                CmdPrgmr.FlashErase blockSize = CmdPrgmr.FlashErase.FLASH_ERASE_64K;
                stopCode = EraseFlashBlock((byte)blockSize, address);
                if (stopCode != (int)StopCodes.SUCCESS)
                {
                    return (stopCode);
                }
                erase_bytes -= 0x10000 - (address & 0xFFFF);
                address += 0x10000 - (address & 0xFFFF);
            }
            return stopCode;
        }

        /// <summary>
        /// Asks the device for count bytes from a 24-bit address, reads the data endpoint in
        /// 64-byte requests until count is used up, and finally reads the status packet.
        /// </summary>
        internal int ReadFlashBlock(UInt32 address, UInt32 count, out byte[] rspData)
        {
            int stopCode;
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;
            rspData = null;

            oCmdPkt.command = (byte)CmdPrgmr.HostCmd.CMD_READ_DATA;

            oCmdPkt.data[0] = (byte)address;
            oCmdPkt.data[1] = (byte)(address >> 8);
            oCmdPkt.data[2] = (byte)(address >> 16);

            // The count is sent as three bytes, low byte first, so values above 0xFFFFFF lose
            // their high bits.
            oCmdPkt.data[3] = (byte)count;
            oCmdPkt.data[4] = (byte)(count >> 8);
            oCmdPkt.data[5] = (byte)(count >> 16);

            if ((stopCode = sendCmdPkt(oCmdPkt)) == (int)StopCodes.SUCCESS)
            {
                int cc = 0;
                while (count > 0)
                {
                    // getRspData returns the number of bytes read; it goes into stopCode first,
                    // and a negative value ends the reads. rspData is replaced on each pass, so
                    // only the last chunk is returned.
                    if ((stopCode = getRspData(RspPkt.BufferSize, out rspData)) < 0)
                    {
                        break;
                    }
                    cc = stopCode;
                    count -= (UInt32)cc;
                }

                // The status packet decides the result, so a success here replaces the byte count
                // the loop left in stopCode.
                if ((stopCode = GetRspPkt(out oRspPkt)) != (int)StopCodes.SUCCESS)
                {
                    if (oRspPkt != null)
                    {
                        stopCode = oRspPkt.data[0];
                    }
                }
            }
            return stopCode;
        }

        /// <summary>
        /// Reads fd.byteCount bytes from fd.beginAddr and compares them byte by byte with
        /// fd.flashBuffer, indexed from 0 by lastAddress. A mismatch returns -1 even if the
        /// transfer succeeded, and a failed data read returns its negative code at once.
        /// </summary>
        internal int ReadVerifyFlashBlock(ref FlashFile.FlashData fd, out byte[] rspData)
        {
            int stopCode;
            int compareStatus = (int)StopCodes.SUCCESS;
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;
            rspData = null;
            UInt32 startAddr = fd.beginAddr;
            UInt32 byteCount = fd.byteCount;
            oCmdPkt.command = (byte)CmdPrgmr.HostCmd.CMD_READ_DATA;

            oCmdPkt.data[0] = (byte)startAddr;
            oCmdPkt.data[1] = (byte)(startAddr >> 8);
            oCmdPkt.data[2] = (byte)(startAddr >> 16);

            oCmdPkt.data[3] = (byte)byteCount;
            oCmdPkt.data[4] = (byte)(byteCount >> 8);
            oCmdPkt.data[5] = (byte)(byteCount >> 16);

            int lastAddress = 0;

            if ((stopCode = sendCmdPkt(oCmdPkt)) == (int)StopCodes.SUCCESS)
            {
                int cc = 0;
                while (byteCount > 0)
                {
                    if ((stopCode = getRspData(RspPkt.BufferSize, out rspData)) < 0)
                    {
                        return (stopCode);
                    }
                    cc = stopCode;
                    for (int i = 0; i < cc; i++)
                    {
                        // On the first mismatch the remaining queued data is drained with
                        // FlushBuffer and the inner loop stops; the outer loop still subtracts
                        // this chunk's count.
                        if (rspData[i] != fd.flashBuffer[lastAddress])
                        {
                            sendSpinStatus("Failed to check entire flash memory");
                            FlushBuffer();
                            compareStatus = -1;
                            break;
                        }
                        lastAddress++;
                    }
                    byteCount -= (UInt32)cc;
                }
                if ((stopCode = GetRspPkt(out oRspPkt)) != (int)StopCodes.SUCCESS)
                {
                    if (oRspPkt != null)
                    {
                        stopCode = oRspPkt.data[0];
                    }
                }
            }
            // A compare failure takes precedence over the result from the status packet.
            if( compareStatus != (int)StopCodes.SUCCESS )
            {
                return( compareStatus);
            }
            return stopCode;
        }

        /// <summary>
        /// Sends a remote control state in data[0]. On a good exchange it returns the device's
        /// data[0] byte, which RunRemoteTilDone compares with StopCodes values.
        /// </summary>
        internal int SetGetRemote(byte state)
        {
            int stopCode;
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;

            oCmdPkt.command = (byte)CmdPrgmr.HostCmd.CMD_REMOTE_STATE;

            oCmdPkt.data[0] = state;    // remote control state

            if ((stopCode = sendCmdPkt(oCmdPkt)) == (int)StopCodes.SUCCESS)
            {
                if ((stopCode = GetRspPkt(out oRspPkt)) == (int)StopCodes.SUCCESS)
                {
                    stopCode = oRspPkt.data[0];
                }
            }
            return stopCode;
        }

        internal Int32 RunRemoteTilDone()
        {
            int stopCode, BusyCycles = 5;
            int delay = 200;

            // REMOTE_STATE_RESET_DISABLE is sent first and REMOTE_STATE_RESET_ENABLE after polling
            // ends, whatever the outcome, with a 50 ms pause before the first poll.
            SetGetRemote((byte)CmdPrgmr.RemoteState.REMOTE_STATE_RESET_DISABLE);
            System.Threading.Thread.Sleep(50);

            do
            {
                System.Threading.Thread.Sleep(50);
                // Polls every 50 ms. A USER_CALL_BACK reply refills BusyCycles to 5, and a
                // negative reply stops at once. Every poll then decrements BusyCycles, so polling
                // stops on the sixth poll if no call back has come, or on the fifth poll after the
                // latest one.
                stopCode = SetGetRemote((byte)CmdPrgmr.RemoteState.REMOTE_STATE_REPORT);

                if (stopCode == (int)StopCodes.USER_CALL_BACK)
                {
                    BusyCycles = 5;
                }
                else if (stopCode < 0)
                {
                    break;
                }
                if (BusyCycles-- <= 0)
                {
                    break;
                }
            } while (delay-- > 0);

            SetGetRemote((byte)CmdPrgmr.RemoteState.REMOTE_STATE_RESET_ENABLE);
            // CMD_COMPLETE from the last poll is mapped to SUCCESS; any other last reply is
            // returned unchanged.
            if (stopCode == (int)StopCodes.CMD_COMPLETE)
            {
                return ( (int)StopCodes.SUCCESS );
            }
            return ( stopCode );
        }

        internal delegate Int32 PreCmd();
        internal delegate Int32 ProcessData(Object[] variables, UInt32 count);
        internal delegate Int32 PostCmd();

        /// <summary>
        /// Runs the optional pre-step, then the remote until done, then the optional post-step,
        /// stopping at the first non-SUCCESS code. With no post-step the result is the SUCCESS from
        /// RunRemoteTilDone.
        /// </summary>
        private Int32 doRemoteLoaderCommand(PreCmd preCmd, PostCmd postCmd)
        {
            int stopCode;
            if (preCmd != null)
            {
                if ((stopCode = preCmd()) != (int)StopCodes.SUCCESS)
                {
                    return (stopCode);
                }
            }

            if ((stopCode = RunRemoteTilDone()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if (postCmd != null)
            {
                stopCode = postCmd();
            }

            return (stopCode);
        }

        /// <summary>
        /// Writes an encoded LDR_READ_SN loader command at address 0 after erasing the 4K sector
        /// there, ready for a later RunRemoteTilDone; its signature fits PreCmd.
        /// </summary>
        internal Int32 GetSnPreCmd()
        {
            int stopCode;
            LdrCmd oLdrCmd = new LdrCmd();

            oLdrCmd.Reset();
            // Loader command fields are stored byte-swapped by htons before encoding with
            // KeyConstants.HARDWARE_KEY.
            oLdrCmd.ldrCmd = htons((ushort)CmdPrgmr.LdrCmds_et.LDR_READ_SN);
            byte[] data = oLdrCmd.Encode(KeyConstants.HARDWARE_KEY);

            if ((stopCode = EraseFlashBlock((byte)CmdPrgmr.FlashErase.FLASH_ERASE_4K, 0)) == (int)StopCodes.SUCCESS)
            {
                sendSpinStatus("Programming Data Flash");
                stopCode = ProgFlashPage(0, (ushort)data.Length, data);
            }
            return (stopCode);
        }

        /// <summary>
        /// Writes length bytes of buffer at a 24-bit address: a CMD_WRITE_DATA packet carrying the
        /// address and a 16-bit length, then the bytes on the data endpoint, then a status packet.
        /// Two attempts are allowed, but only a response that is not STATUS_COMPLETE with ERR_NONE
        /// leads to the second; transport failures stop at once. Every failure returns -1.
        /// </summary>
        private int ProgFlashPage(UInt32 address, UInt16 length, byte[] buffer)
        {
            int stopCode;
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;
            oCmdPkt.command = (byte)CmdPrgmr.HostCmd.CMD_WRITE_DATA;
            oCmdPkt.data[0] = (byte)address;
            oCmdPkt.data[1] = (byte)(address >> 8);
            oCmdPkt.data[2] = (byte)(address >> 16);

            oCmdPkt.data[3] = (byte)length;
            oCmdPkt.data[4] = (byte)(length >> 8);

            int cc, retry = 2;

            while (retry-- > 0)
            {
                if ((stopCode = sendCmdPkt(oCmdPkt)) != (int)StopCodes.SUCCESS)
                {
                    break;
                }
                cc = sendCmdData(buffer, length);
                if (cc != length)
                {
                    break;
                }
                if ((stopCode = GetRspPkt(out oRspPkt)) != (int)StopCodes.SUCCESS)
                {
                    break;
                }
                if (oRspPkt.status == (byte)CmdPrgmr.StatusCodes.STATUS_COMPLETE && oRspPkt.data[0] == (byte)CmdPrgmr.ErrorCodes.ERR_NONE)
                {
                    return ((int)StopCodes.SUCCESS);
                }
            }

            return (-1);
        }

        /// <summary>
        /// Reads the first 64 bytes of flash, where the loader response is expected, and accepts
        /// them only when the decoded magic matches LDR_RSP_MAGIC.
        /// </summary>
        internal int GetLoaderResponse()
        {
            int stopCode;

            byte[] rspData = null;

            SendMsg.PCSendMsg(_processId, "STATUS", "DISPLAY", "Reading Data Flash");

            // read entire buffer
            if ((stopCode = ReadFlashBlock(0, (UInt32)RspPkt.BufferSize, out rspData)) != (int)StopCodes.SUCCESS)
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "getLoaderResponse() received error reading data flash");
                return (stopCode);
            }
            if (rspData == null)
            {
                return (-1);
            }

            LdrRsp oLdrRsp = new LdrRsp();
            oLdrRsp.Decode(rspData);
            if (oLdrRsp.magic != LdrRsp.LDR_RSP_MAGIC)
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "getLoaderResponse() did not find Loader Magic Number");
                return (-1);
            }

            // Saved before the status check, so GetLastResponse also sees a response that reports
            // a loader error.
            SaveLastResponse(rspData);
            if (oLdrRsp.status != (uint)CmdPrgmr.LdrStatus.LDR_NO_ERROR)
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "getLoaderResponse() Loader returned error");
                return (-1);
            }
            return ((int)StopCodes.SUCCESS);
        }

#region TestCmds
        /// <summary>
        /// Runs LDR_READ_SN on the remote. A nonzero challenge points the command's data field at
        /// the bytes just after the command. A positive challenge writes 16 challenge bytes there,
        /// and after the run the response payload in rspbuffer is decrypted in place.
        /// </summary>
        internal Int32 ProcessGetSnCmd(Int32 challenge)
        {
            int stopCode;
            LdrCmd oLdrCmd = new LdrCmd();
            byte[] bytes;
            byte[] challengeCode = new byte[16];
            oLdrCmd.ldrCmd = htons((ushort)CmdPrgmr.LdrCmds_et.LDR_READ_SN);
            if (challenge != 0)
            {
                // dataOffset and dataCount are stored big-endian: the payload starts at
                // LdrCmd.Size() and is 16 bytes long.
                oLdrCmd.dataOffset = htons((ushort)LdrCmd.Size());
                oLdrCmd.dataCount = htons((ushort)challengeCode.Length);
            }

            byte[] data = oLdrCmd.Encode(KeyConstants.HARDWARE_KEY);

            // Clearing 0x1000 bytes from zero comes down to a single 4K sector erase, given the
            // size choice in EraseFlashFromZero.
            if ((stopCode = EraseFlashFromZero(0x1000)) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }
            sendSpinStatus("Programming Data Flash");
            SendMsg.PCSendMsg(_processId, "STATUS", null, "Programming Data Flash");
            if ((stopCode = ProgFlashPage(0, (ushort)data.Length, data)) == (int)StopCodes.SUCCESS && challenge > 0)
            {
                // Four random bytes fill the start of the 16-byte challenge and the other 12 stay
                // zero. All 16 bytes are then encrypted in place with block index 0, so
                // challengeCode holds the encrypted form from here on.
                bytes = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(bytes);
                }
                Array.Copy(bytes, challengeCode, bytes.Length);
                Crypt.EncryptBlock(ref challengeCode, (uint)challengeCode.Length, KeyConstants.HARDWARE_KEY, 0);
                stopCode = ProgFlashPage((UInt32)LdrCmd.Size(), (UInt16)challengeCode.Length, challengeCode);
            }

            if (stopCode != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if ((stopCode = RunRemoteTilDone()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if ((stopCode = GetLoaderResponse()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if (challenge > 0)
            {
                // The decryption key is the CRC of the encrypted challenge seeded with
                // HARDWARE_KEY. The rspdata.Length bytes after the LdrRsp header are decrypted in
                // rspbuffer after both hex lines have been sent.
                ushort crc = 0;
                SendMsg.SendHexMsg(_processId, "ChallengeCode", challengeCode, challengeCode.Length);
                SendMsg.SendHexMsg(_processId, "EncryptedSN", rspbuffer, rspbuffer.Length);
                crc = crc16.CalcBlockCRC(KeyConstants.HARDWARE_KEY, challengeCode, (uint)challengeCode.Length);
                LdrRsp oLdrRsp = new LdrRsp();
                // GetLastResponse returns rspbuffer itself, so this decode reads the
                // still-encrypted buffer only to learn the payload length.
                byte[] b = GetLastResponse();
                oLdrRsp.Decode(b);
                Crypt.DecryptBlock(ref rspbuffer, LdrRsp.Size(), (ushort)(oLdrRsp.rspdata.Length), crc, 0);
            }
            return ((int)StopCodes.SUCCESS);
        }

        /// <summary>
        /// Runs LDR_READ_MEM. The command's data field points to a 19-byte payload written after
        /// the command: a 2-byte address, a 1-byte count and a 16-byte encrypted challenge. The
        /// response payload is decrypted in rspbuffer the same way as in ProcessGetSnCmd.
        /// </summary>
        internal Int32 ProcessReadDeviceMemoryCmd(ushort address, byte count)
        {
            int stopCode;
            LdrCmd oLdrCmd = new LdrCmd();
            byte[] bytes;
            byte[] challengeCode = new byte[16];

            byte[] data = new byte[3 + challengeCode.Length];

            oLdrCmd.ldrCmd = htons((ushort)CmdPrgmr.LdrCmds_et.LDR_READ_MEM);
            oLdrCmd.dataOffset = htons((ushort)LdrCmd.Size());
            oLdrCmd.dataCount = htons((ushort)(data.Length));

            byte[] ldrCmdData = oLdrCmd.Encode(KeyConstants.HARDWARE_KEY);

            if ((stopCode = EraseFlashFromZero(0x1000)) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }
            sendSpinStatus("Programming Data Flash");
            SendMsg.PCSendMsg(_processId, "STATUS", null, "Programming Data Flash");
            if ((stopCode = ProgFlashPage(0, (ushort)ldrCmdData.Length, ldrCmdData)) == (int)StopCodes.SUCCESS)
            {
                bytes = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(bytes);
                }
                Array.Copy(bytes, challengeCode, bytes.Length);
                Crypt.EncryptBlock(ref challengeCode, (uint)challengeCode.Length, KeyConstants.HARDWARE_KEY, 0);
                // On a little-endian host the swapped address is stored high byte first, so 0x1234
                // becomes 12 34. Only the low byte of count is copied to data[2].
                Array.Copy(BitConverter.GetBytes(htons(address)), 0, data, 0, 2);
                Array.Copy(BitConverter.GetBytes((Int16)count), 0, data, 2, 1);
                Array.Copy(challengeCode, 0, data, 3, challengeCode.Length);

                stopCode = ProgFlashPage((UInt32)LdrCmd.Size(), (UInt16)data.Length, data);
            }

            if (stopCode != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if ((stopCode = RunRemoteTilDone()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if ((stopCode = GetLoaderResponse()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            // Key and in-place decryption match ProcessGetSnCmd, with rspbuffer printed before it
            // is decrypted.
            ushort crc = 0;
            SendMsg.SendHexMsg(_processId, "ChallengeCode", challengeCode, challengeCode.Length);
            SendMsg.SendHexMsg(_processId, "Encrypted", rspbuffer, rspbuffer.Length);
            crc = crc16.CalcBlockCRC(KeyConstants.HARDWARE_KEY, challengeCode, (uint)challengeCode.Length);
            LdrRsp oLdrRsp = new LdrRsp();
            byte[] b = GetLastResponse();
            oLdrRsp.Decode(b);
            Crypt.DecryptBlock(ref rspbuffer, LdrRsp.Size(), (ushort)(oLdrRsp.rspdata.Length), crc, 0);

            return ((int)StopCodes.SUCCESS);
        }

        /// <summary>
        /// Runs LDR_GET_VER with no payload; the response stays in rspbuffer for GetLastResponse.
        /// </summary>
        internal Int32 ProcessGetVerCmd()
        {
            int stopCode;
            LdrCmd oLdrCmd = new LdrCmd();

            oLdrCmd.ldrCmd = htons((ushort)CmdPrgmr.LdrCmds_et.LDR_GET_VER);

            byte[] ldrCmdData = oLdrCmd.Encode(KeyConstants.HARDWARE_KEY);

            if ((stopCode = EraseFlashFromZero(0x1000)) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }
            sendSpinStatus("Programming Data Flash");
            SendMsg.PCSendMsg(_processId, "STATUS", null, "Programming Data Flash");
            stopCode = ProgFlashPage(0, (ushort)ldrCmdData.Length, ldrCmdData);

            if (stopCode != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if ((stopCode = RunRemoteTilDone()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if ((stopCode = GetLoaderResponse()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }
            return ((int)StopCodes.SUCCESS);

        }

        /// <summary>
        /// Same flow as ProcessGetVerCmd, using LDR_GET_CRC.
        /// </summary>
        internal Int32 ProcessGetCrcCmd()
        {
            int stopCode;
            LdrCmd oLdrCmd = new LdrCmd();

            oLdrCmd.ldrCmd = htons((ushort)CmdPrgmr.LdrCmds_et.LDR_GET_CRC);

            byte[] ldrCmdData = oLdrCmd.Encode(KeyConstants.HARDWARE_KEY);

            if ((stopCode = EraseFlashFromZero(0x1000)) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }
            sendSpinStatus("Programming Data Flash");
            SendMsg.PCSendMsg(_processId, "STATUS", null, "Programming Data Flash");
            stopCode = ProgFlashPage(0, (ushort)ldrCmdData.Length, ldrCmdData);

            if (stopCode != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if ((stopCode = RunRemoteTilDone()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }

            if ((stopCode = GetLoaderResponse()) != (int)StopCodes.SUCCESS)
            {
                return (stopCode);
            }
            return ((int)StopCodes.SUCCESS);

        }

        internal Int32 ProcessGetFlashIdTestCmd()
        {
            int stopCode;
            RspPkt oRspFlashIdPkt = null;

            if ((stopCode = GetDeviceID(out oRspFlashIdPkt)) == (int)StopCodes.SUCCESS)
            {
                // Re-encodes the response and prints its first four bytes: sof, status, data[0]
                // and data[1].
                SendMsg.SendHexMsg(_processId, "FlashID", oRspFlashIdPkt.Encode(), 4);
            }
            else
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "processGetFlashIdTestCmd() received error reading flash id");
            }
            return (stopCode);
        }


#endregion
#region ImageFunctions
        internal int ProcessReadFlashTestCmd()
        {
            int stopCode;
            byte[] rspData = null;
            // Reads 32 bytes from address 0 and prints the first 32 bytes of the returned chunk.
            if ((stopCode = ReadFlashBlock(0, (UInt32)(RspPkt.BufferSize / 2), out rspData)) == (int)StopCodes.SUCCESS)
            {
                SendMsg.SendHexMsg(_processId, "FlashData", rspData, RspPkt.BufferSize / 2);
            }
            else
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "processReadFlashTestCmd() received error reading flash data");
            }
            return (stopCode);
        }


        /// <summary>
        /// Writes the pattern 00, 01, ... FF at address 0 after unlocking, without erasing first.
        /// </summary>
        internal int ProcessWriteFlashTestCmd()
        {
            int i, stopCode;
            byte[] buffer = new byte[256];

            for (i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)i;
            }
            UnlockFlash();

            if ((stopCode = ProgFlashPage(0, (ushort)buffer.Length, buffer)) != (int)StopCodes.SUCCESS)
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "processWriteFlashTestCmd() received error programming flash data");
            }
            return (stopCode);
        }

        internal int ProcessUnlockFlashTestCmd()
        {
            int stopCode;
            if ((stopCode = UnlockFlash()) != (int)StopCodes.SUCCESS)
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "processUnlockFlashTestCmd() received error unlocking flash data");
            }

            return (stopCode);
        }

        internal int ProcessLockFlashTestCmd()
        {
            int stopCode;
            if ((stopCode = LockFlash()) != (int)StopCodes.SUCCESS)
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "processLockFlashTestCmd() received error locking flash data");
            }
            return (stopCode);
        }

        internal Int32 UnlockFlash()
        {
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;

            oCmdPkt.command = (byte)(CmdPrgmr.HostCmd.CMD_UNLOCK_FLASH);

            // Returns SUCCESS only when the response arrives with STATUS_COMPLETE. A response with
            // another status returns the device's error byte from data[0], and no response gives
            // -1.
            if (sendCmdPkt(oCmdPkt) == (int)StopCodes.SUCCESS && GetRspPkt(out oRspPkt) == (int)StopCodes.SUCCESS && oRspPkt.status == (byte)CmdPrgmr.StatusCodes.STATUS_COMPLETE)
            {
                sendSpinStatus("Flash Unlocked successfully");
                return ((int)StopCodes.SUCCESS);
            }
            if (oRspPkt == null)
            {
                sendSpinStatus("Flash Unlocked failed");
                return (-1);
            }

            sendSpinStatus("Flash Unlocked failed with error code " + oRspPkt.data[0].ToString());
            return (oRspPkt.data[0]);
        }

        internal Int32 LockFlash()
        {
            CmdPkt oCmdPkt = new CmdPkt();
            RspPkt oRspPkt = null;

            oCmdPkt.command = (byte)(CmdPrgmr.HostCmd.CMD_LOCK_FLASH);

            // Same outcomes as UnlockFlash, for CMD_LOCK_FLASH.
            if (sendCmdPkt(oCmdPkt) == (int)StopCodes.SUCCESS && GetRspPkt(out oRspPkt) == (int)StopCodes.SUCCESS && oRspPkt.status == (byte)CmdPrgmr.StatusCodes.STATUS_COMPLETE)
            {
                sendSpinStatus("Flash Locked successfully");
                return ((int)StopCodes.SUCCESS);
            }
            if (oRspPkt == null)
            {
                sendSpinStatus("Flash Locked failed");
                return (-1);
            }
            sendSpinStatus("Flash Locked failed with error code " + oRspPkt.data[0].ToString());
            return (oRspPkt.data[0]);
        }
#endregion
#region Utility Functions
        private static ushort htons(ushort x)
        {
            // Swaps the two bytes whatever the host byte order, so 0x1234 becomes 0x3412.
            return ((ushort)((x >> 8) & 0xff | ((x & 0xff) << 8)));
        }
#endregion
#region EraseFlash
        internal Int32 ProcessEraseFlashTestCmd()
        {
            int stopCode;

            // Erases only the 4K sector at address 0.
            if ((stopCode = EraseFlashBlock((byte)CmdPrgmr.FlashErase.FLASH_ERASE_4K, 0)) != (int)StopCodes.SUCCESS)
            {
                SendMsg.PCSendMsg(_processId, "ERROR", null, "processEraseFlashTestCmd() received error erasing flash data");
            }
            return (stopCode);
        }


        internal void sendSpinStatus(String msg)
        {
            // Appends a spinner character that steps through | / - \ on successive calls, so four
            // calls show each one once before repeating.
            SendMsg.PCSendMsg(_processId, "STATUS", "DISPLAY",
                String.Format("Status= {0} {1}", msg, "|/-\\"[spinCount]));
            if (++spinCount >= 4)
            {
                spinCount = 0;
            }
        }

#endregion

        internal byte[] GetLastResponse()
        {
            // Returns the stored array itself, not a copy, so changes made by the caller, such as
            // the in-place decryption, land in rspbuffer.
            return rspbuffer;
        }

        private void SaveLastResponse(byte[] rspData)
        {
            if (rspData == null)
            {
                return;
            }
            // Copies into a new array so that later changes to rspData do not reach rspbuffer; a
            // null argument keeps the previous response.
            rspbuffer = new byte[rspData.Length];
            Array.Copy(rspData, rspbuffer, rspData.Length);
        }
    }
}
