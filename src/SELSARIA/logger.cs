/*
 * Keeps one process-wide log file open for appending and writes timestamped text or raw bytes to
 * it. OpenLogFile must run first. It creates the file if needed and builds the StreamWriter over
 * the same FileStream that LogBinary writes to directly. Every write locks the writer and flushes
 * at once, so text and binary output keep call order across threads. Until OpenLogFile succeeds,
 * and again after Close, the writer is null and every Log and LogBinary call writes nothing.
 */
using System;

namespace SELSARIA
{
    public static class logger
    {
        /// <summary>
        /// Shared by the writer and LogBinary. It is opened with FileShare.Read, so other processes
        /// can read the log while it is held.
        /// </summary>
        static private System.IO.FileStream     m_logFileHandle = null;
        static public string                    m_FileName = "";

        //File for logger
        public static bool OpenLogFile(string filename)
        {
            try
            {
                // Stored before the open, so it holds the name even when opening throws.
                m_FileName = filename;
               
                // A missing file is created and its handle closed straight away, so the Append
                // open below always finds an existing file.
                if (!System.IO.File.Exists(filename))
                {
                    m_logFileHandle = System.IO.File.Open(filename, System.IO.FileMode.OpenOrCreate);
                    m_logFileHandle.Close();
                }
                // Write-only Append access puts every write after the existing content.
                m_logFileHandle = System.IO.File.Open(filename, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                m_LogStreamWriter = new System.IO.StreamWriter(m_logFileHandle);
            }
            catch (System.IO.IOException)
            {
                throw;
            }

            return true;
        }

        static System.IO.StreamWriter m_LogStreamWriter;
        //General Logging Method
        public static int Log(string message, object args)
        {
            // A call with one non-array argument binds here rather than to the params overload.
            // Only IOException is caught, so a bad format string throws to the caller.
            try
            {
                message = String.Format(message, args);
                return Log(message);
            }
            catch (System.IO.IOException)
            {
                return 0;
            }
        }
        /// <summary>
        /// Formats with String.Format and passes the text to Log(string). Any other exception, such
        /// as a format mismatch, is printed to the console and reported as 0.
        /// </summary>
        public static int Log(string message, params object[] args)
        {
            try
            {
                message = String.Format(message, args);
                return Log(message);
            }
            catch (System.IO.IOException)
            {
                return 0;
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Log Error: " + e.ToString());
                return 0;
            }
        }
        public static int Log(string message)
        {
            try
            {
               
                // Null before OpenLogFile and after Close. In that case nothing is written, but
                // the message length is still returned.
                if (m_LogStreamWriter != null)
                {
                        // The writer is the lock object for both Log and LogBinary, so their
                        // output never interleaves.
                        lock (m_LogStreamWriter)
                        {
                            m_LogStreamWriter.Write(System.DateTime.Now.ToString() + ": " + message);
                            m_LogStreamWriter.Flush();
                        }
                }
            }
            catch (System.IO.IOException)
            {
                return 0;
            }

            // Counts only the message characters, not the timestamp prefix: "abc" returns 3. No
            // line ending is added, so callers such as ProgFlash pass their own \r\n.
            return message.Length;
        }
        /// <summary>
        /// Writes to the raw file handle, bypassing the writer but under its lock. Anything
        /// buffered in the writer is already flushed, because Log flushes after every write.
        /// </summary>
        public static int LogBinary(byte[] message)
        {
            try
            {
                // Guarded on the writer because it is the lock object and is set and cleared
                // together with the handle.
                if (m_LogStreamWriter != null)
                {
                    lock (m_LogStreamWriter)
                    {
                        m_logFileHandle.Write(message, 0, message.Length);
                        m_logFileHandle.Flush();
                    }
                }
            }
            catch (System.IO.IOException)
            {
                return 0;
            }
            // Returns the byte count even when no log file is open.
            return message.Length;

        }
        public static void Close()
        {
            // The writer is closed before the handle so that its buffer reaches the stream first.
            // Nulling both lets OpenLogFile open a file again.
            if (m_LogStreamWriter != null)
            {
                m_LogStreamWriter.Close();
                m_logFileHandle.Close();
                m_LogStreamWriter = null;
                m_logFileHandle = null;
            }
        }

    }
}
