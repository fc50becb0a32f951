/*
 * Info, Warn and Exception each tag the message with a level and pass it to Write, which prefixes
 * a UTC round-trip timestamp before tracing.
 */
using System;
using System.Diagnostics;

namespace CALVEDEX.Video
{
    /// <summary>
    /// Logger of the video pipeline; lines go to System.Diagnostics.Trace and never throw.
    /// </summary>
    public static class VideoLog
    {
        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Warn(string msg)
        {
            Write("WARN", msg);
        }

        public static void Exception(string msg, Exception ex)
        {
            // A null ex logs msg alone; otherwise the exception's full string form is appended
            // after " :: ".
            Write("ERR", ex == null ? msg : (msg + " :: " + ex));
        }

        private static void Write(string level, string msg)
        {
            try { Trace.WriteLine("[VIDEO " + level + "] " + DateTime.UtcNow.ToString("O") + " " + msg); }
            catch { }
        }
    }
}
