/*
 * Holds the numeric codes of the host-programmer protocol: command bytes, remote states, erase
 * sizes, response status and error codes, LED states, loader commands and statuses, and the SOF
 * byte. Program casts these to byte when it builds CmdPkt commands and checks responses. StopCodes
 * reuse two RemoteState values. The delegates define the progress callbacks that Program stores
 * and invokes.
 */
namespace VelvoDex
{
    static class CmdPrgmr
    {
        internal enum HostCmd
        {
            /// <summary>
            /// Command bytes run one after another from 0x64 to 0x6E. ProgFlashPage puts
            /// CMD_WRITE_DATA into CmdPkt.command.
            /// </summary>
            CMD_GET_VERSION = 0x64,
            CMD_GET_DEVICE_ID = 0x65,
            CMD_REMOTE_STATE = 0x66,
            CMD_NULL = 0x67,
            CMD_READ_DATA = 0x68,
            CMD_ERASE_DATA = 0x69,
            CMD_WRITE_DATA = 0x6A,
            CMD_UNLOCK_FLASH = 0x6B,
            CMD_LOCK_FLASH = 0x6C,
            CMD_ENABLE_FLASH = 0x6D,
            CMD_DISABLE_FLASH = 0x6E,
        }
        internal enum RemoteState
        {
            REMOTE_STATE_REPORT = 0xFF,
            REMOTE_STATE_RESET_ENABLE = 0x00,
            /// <summary>
            /// RESET_DISABLE and IDLE share 0x01, so the value alone does not tell them apart.
            /// ProgramData sends RESET_ENABLE, then RESET_DISABLE after a 3 s wait.
            /// </summary>
            REMOTE_STATE_RESET_DISABLE = 0x01,
            REMOTE_STATE_IDLE = 0x01,
            REMOTE_STATE_ACTIVE = 0x02,
        }
        internal enum FlashErase
        {
            /// <summary>
            /// These have no explicit values, so they are 0 to 3 in declaration order.
            /// </summary>
            FLASH_ERASE_4K,
            FLASH_ERASE_32K,
            FLASH_ERASE_64K,
            FLASH_ERASE_CHIP,
        }
        internal enum StatusCodes
        {
            STATUS_ERROR = 0xFF,
            STATUS_COMPLETE = 0x00,
            STATUS_IN_PROGRESS = 0x01,
        }
        internal enum ErrorCodes
        {
            ERR_NONE = 0x00,
            ERR_VERIFY = -1,
            ERR_UNDEFINED = 0xFF,
            ERR_INVALID_CMD = 0xFE,
            ERR_INVALID_PARAM = 0xFD,
            ERR_INSUFFICIENT_DATA = 0xFC,
            ERR_FLASH_TIMEOUT = 0xFB,
            ERR_COMM_TIMEOUT = 0xFA,
            ERR_NO_REMOTE = 0xF9,
        }
        internal enum LedState
        {
            LED_OFF = 0x00,
            LED_RED = 0x01,
            LED_GREEN = 0x02,
            LED_YELLOW = 0x03,
        }
        internal enum LdrCmds_et
        {
            /// <summary>
            /// Loader command codes are 16-bit, matching the ushort LdrCmd.ldrCmd field.
            /// </summary>
            LDR_PROG_APP = 0x1010,
            LDR_PROG_SN = 0x1011,
            LDR_READ_SN = 0x1012,
            LDR_GET_VER = 0x1013,
            LDR_GET_CRC = 0x1014,
            LDR_READ_MEM = 0x1015,
        }
        internal enum LdrStatus
        {
            LDR_NO_ERROR = 0x00,
            LDR_BAD_CMD = -1,
            LDR_BAD_PARAM = -2, 
            LDR_BAD_CRC = -3,
            LDR_BAD_PROG = -4,
        }

        internal const byte SOF = 0x01;
    }
    enum StopCodes
    {
        SUCCESS = 0,
        /// <summary>
        /// Derived from RemoteState, so CMD_COMPLETE is 1 and USER_CALL_BACK is 2. The USB failure
        /// codes below are negative, so they cannot collide with these.
        /// </summary>
        CMD_COMPLETE = (int)CmdPrgmr.RemoteState.REMOTE_STATE_IDLE,
        USER_CALL_BACK = (int)CmdPrgmr.RemoteState.REMOTE_STATE_ACTIVE,
        FAILED_TO_FIND_USB_DEVICE = -1,
        FAILED_TO_CLAIM_INTERFACE = -2,
        USB_WRITE_FAILED = -3,
    }
    public delegate void ProgressBarDone();
    public delegate void ResetProgressBar();
    public delegate void SetProgressBarMaximumValue(int value);
    public delegate void UpdateProgressBar();
    public delegate void UpdateProgressText(string value);
}
