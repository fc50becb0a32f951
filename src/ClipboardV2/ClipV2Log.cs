using System;
using System.Diagnostics;

namespace CALVEDEX.ClipboardV2
{
    /// <summary>
    /// Minimal opt-in logger for the v2 clipboard pipeline.
    /// Never enabled by default. Output goes through System.Diagnostics.Trace unless overridden.
    /// </summary>
    public static class ClipV2Log
    {
        /// <summary>
        /// Volatile so a change made on one thread is seen by logging threads without a lock.
        /// </summary>
        public static volatile bool Enabled = false;

        /// <summary>Optional sink. When null, messages are written to System.Diagnostics.Trace.</summary>
        public static Action<string> Sink = null;

        public static void Info(string msg)
        {
            if (!Enabled) return;
            Write("INFO", msg);
        }

        public static void Warn(string msg)
        {
            if (!Enabled) return;
            Write("WARN", msg);
        }

        public static void Error(string msg, Exception ex = null)
        {
            if (!Enabled) return;
            Write("ERR", ex == null ? msg : (msg + " :: " + ex.GetType().Name + " " + ex.Message));
        }

        private static void Write(string level, string msg)
        {
            // Any failure, including a throwing Sink, is swallowed so logging never throws into
            // the caller.
            try
            {
                string line = "[CLIPV2 " + level + "] " + DateTime.UtcNow.ToString("O") + " " + msg;
                // Read once so a concurrent reset to null cannot fail between check and call.
                Action<string> s = Sink;
                if (s != null) s(line);
                else Trace.WriteLine(line);
            }
            catch { }
        }
    }
}
