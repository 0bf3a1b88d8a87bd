/*
 * Formats status, error and data messages as tagged lines carrying the process id, and passes them
 * to the SELSARIA logger and the console.
 */
using System;

namespace VelvoDex
{
    static class SendMsg
    {
        static internal void PCSendMsg(Int32 processId, string xmltag, string xmlvalue, string fmt, params Object[] args)
        {
            string msg;

            msg = string.Format(fmt, args);
            PCSendMsg(processId, xmltag, xmlvalue, msg);
        }
        static internal void PCSendMsg(Int32 processId, string xmltag, string xmlvalue, string fmt, object args)
        {
            // Wraps a single argument in an array and calls the params overload in normal form, so
            // a lone value fills {0}.
            PCSendMsg(processId, xmltag, xmlvalue, fmt, new object[] { args });
        }
        static internal void PCSendMsg(Int32 processId, string xmltag, string xmlvalue, string msg)
        {
            // Example: tag STATUS, value DISPLAY, process 12 and message Busy give <STATUS
            // Value=DISPLAY>12|Busy</STATUS> followed by CR LF; a null or empty value leaves out
            // the attribute.
            msg = string.Format("<{0}{1}>{2}|{3}</{4}>\r\n",
                                                xmltag,             // {0}
                                                string.IsNullOrEmpty(xmlvalue) ? "" : " Value=" + xmlvalue, //{1}
                                                processId,          //{2}
                                                msg,                //{3}
                                                xmltag              //{4}
                                        );
            PipeWriteString(processId, msg);
        }
        static internal void SendHexMsg(Int32 processId, string tag, byte[] data, Int32 count)
        {
            string outputMsg = "";

            if (count > 0)
            {
                outputMsg += string.Format("<{0}=", tag);
                for (Int32 i = 0; i < count; i++)
                {
                    // Two lowercase hex digits per byte, so bytes 0x0A and 0xFF give <tag=0aff \>.
                    outputMsg += string.Format("{0:x2}", data[i]);
                }
                outputMsg += " \\>";
            }
            else
            {
                outputMsg += string.Format("<{0}= NULL \\>", tag);
            }
            Console.WriteLine(outputMsg);
            // The line always goes to the console; with a positive process id it also goes through
            // PipeWriteString, which logs it and writes it again.
            if (processId > 0)
            {

                PipeWriteString(processId, outputMsg);
            }
        }
        static internal void SendSerialNo(Int32 processId, byte[] data, Int32 count)
        {
            string outputMsg;

            outputMsg = string.Format("<SerialNo>{0}|", processId);

            // Starts at index 1, so data[0] is left out of the serial number, which is written as
            // uppercase hex.
            for (Int32 i = 1; i < count; i++)
            {
                outputMsg += string.Format("{0:X2}", data[i]);
            }
            outputMsg += "</SerialNo>";
            PipeWriteString(processId, outputMsg);
        }

        private static void PipeWriteString(int processId, string msg)
        {
            // processId is not used here; every message goes to the logger and the console.
            SELSARIA.logger.Log(msg);
            Console.WriteLine(msg);
        }
        private static void PipeWriteHex(int processId, string msg)
        {
        }
    }
}
