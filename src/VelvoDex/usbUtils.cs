/*
 * Wraps one LibUsb_net device handle. usbConnect enumerates devices by vendor and product id and
 * opens the first match; after that, command and response packets travel over endpoint 1 and bulk
 * data over endpoint 2. Every send and read method needs a prior successful usbConnect, and Close
 * releases the handle and clears the connected flag. Failures are reported through SendMsg as
 * ERROR messages and returned as StopCodes values or raw transfer counts.
 */
using System;
using SELSARIA;

namespace VelvoDex
{
    class usbUtils
    {
        internal const UInt32 MY_VID = 0x20F2;
        internal const UInt32 MY_PID = 0xC0DE;
        /// <summary>
        /// Bit 0x80 marks an IN endpoint in USB addressing, so 0x01 and 0x02 are host-to-device and
        /// 0x81 and 0x82 are device-to-host.
        /// </summary>
        private const UInt32 USB_PKT_EP_NUM = 1;
        private const UInt32 USB_CMD_PKT_EP = (0x00 + USB_PKT_EP_NUM);
        private const UInt32 USB_RSP_PKT_EP = (0x80 + USB_PKT_EP_NUM);
        private const UInt32 USB_DATA_EP_NUM = 2;
        private const UInt32 USB_CMD_DATA_EP = (0x00 + USB_DATA_EP_NUM);
        private const UInt32 USB_RSP_DATA_EP = (0x80 + USB_DATA_EP_NUM);

        private LibUsb_net.Usb_SafeHandle usbHandle;
        private bool _connected = false;
        internal bool IsConnected { get { return _connected;} }

        internal int usbConnect(UInt32 my_VID, UInt32 my_PID)
        {
            LibUsb_net.Init();
            
            LibUsb_net.USB_DEVICE_COLLECTION ddc = LibUsb_net.EnumerateDevices(my_VID, my_PID);

            if (ddc == null || ddc.Device.Length == 0)
            {
                SendMsg.PCSendMsg(Program.processId, "ERROR", null, "USB Programmer not found");
                return ((int)StopCodes.FAILED_TO_FIND_USB_DEVICE);
            }
            else
            {
                // Only the first matching device is opened when several are attached.
                usbHandle = LibUsb_net.Open(ddc.Device[0], my_VID, my_PID);
                if (!usbHandle.IsValid())
                {
                    SendMsg.PCSendMsg(Program.processId, "ERROR", null, "Unable to Claim USB Interface");
                    return ((int)StopCodes.FAILED_TO_CLAIM_INTERFACE);
                }
            }

            _connected = true;
            return (int)(StopCodes.SUCCESS);
        }

        internal int sendCmdPkt(CmdPkt oCmdPkt)
        {
            byte[] bytes = oCmdPkt.Convert();
            // Only CmdPkt.HeaderSize bytes of the converted packet are written.
            int count = LibUsb_net.BulkWrite(usbHandle, ref bytes, CmdPkt.HeaderSize, (int)USB_CMD_PKT_EP);

            if (count <= 0)
            {
                SendMsg.PCSendMsg(Program.processId, "ERROR", null, "sendCmdPkt: Bulk write failed. Error code {0}", count);
                return ((int)StopCodes.USB_WRITE_FAILED);
            }

            return ((int)StopCodes.SUCCESS);
        }

        internal int sendCmdData(byte[] buffer, int length)
        {
            int cc = LibUsb_net.BulkWrite(usbHandle, ref buffer, length, (int)USB_CMD_DATA_EP);

            // A zero count is not reported here; callers compare the returned count with the
            // length they sent.
            if (cc < 0)
            {
                SendMsg.PCSendMsg(Program.processId, "ERROR", null, "sendCmdData: Bulk write failed. Error code {0}", cc);
            }
            return (cc);
        }

        internal int GetRspPkt(out RspPkt oRspPkt)
        {
            byte[] bytes = new byte[RspPkt.HeaderSize];

            int count = LibUsb_net.BulkRead(usbHandle, ref bytes, RspPkt.HeaderSize, (int)USB_RSP_PKT_EP);
            oRspPkt = null;
            // Any positive count is accepted and decoded. The packet stays null on failure, and a
            // zero count returns -1 with no message.
            if (count > 0)
            {
                oRspPkt = new RspPkt();
                oRspPkt.Decode(bytes);
                return (int)(StopCodes.SUCCESS);
            }

            if (count < 0)
            {
                SendMsg.PCSendMsg(Program.processId, "ERROR", null, "GetRspPkt: Bulk read failed. Error code {0}", count);
            }
            return (-1);
        }

        internal int getRspData(int count, out byte[] RspData)
        {

            // Allocates a fresh array of count bytes on each call and returns the raw transfer
            // count, so the caller sees how much of it was filled.
            RspData = new byte[count];
            int cc = LibUsb_net.BulkRead(usbHandle, ref RspData, count, (int)USB_RSP_DATA_EP);

            if (cc > 0)
            {
                return ( cc);
            }

            SendMsg.PCSendMsg(Program.processId, "ERROR", null, "getRspData: Bulk read failed. Error code {0}", cc);
            return ( cc);
        }

        internal void FlushBuffer()
        {
            byte[] tmpBuffer = new byte[CmdPkt.BufferSize*4];
            int count;
            do
            {
                // Reads from the response data endpoint until a read returns nothing or fails,
                // discarding whatever is still queued.
                count = LibUsb_net.BulkRead(usbHandle, ref tmpBuffer, CmdPkt.BufferSize*4, (int)USB_RSP_DATA_EP);
            } while (count > 0);
        }

        internal void Close()
        {
            LibUsb_net.Close(usbHandle, 0);
            _connected = false;
        }
    }
}
