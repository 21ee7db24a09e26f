using System;
using System.Diagnostics;

namespace Cytanor.Com
{
    /// <summary>
    /// Writes one line a call to the console and hands the same line to OnLog.
    /// </summary>
    public static class Log
    {
        public static event EventHandler<LogEventArgs> OnLog;

        public static void Print(string format, params object[] args)
        {
            Write(Format(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            Write("[Error] " + Format(format, args));
        }

        /// <summary>
        /// Compiled only into callers that define DEBUG_PACKET.
        /// </summary>
        [Conditional("DEBUG_PACKET")]
        public static void DebugPrint(string text)
        {
            Write("[Debug] " + text);
        }

        public static void Exception(Exception e)
        {
            Write("[Exception] " + e.ToString());
        }

        // A string handed in ready, with no args, is written as it is, braces and all.
        private static string Format(string format, object[] args)
        {
            return (args == null || args.Length == 0) ? format : string.Format(format, args);
        }

        private static void Write(string text)
        {
            Console.WriteLine(text);
            var handler = OnLog;
            if (handler != null)
            {
                handler(null, new LogEventArgs(text));
            }
        }
    }
}
