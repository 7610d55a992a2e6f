/*
 * Appends timestamped lines to a fixed log file in LogDirectory, but only while LogGui is on and a
 * directory is set; otherwise entries are dropped without a trace.
 */
using System;
using System.IO;

namespace FunctionCore
{
    public static class LogClass
    {
        private static readonly object LogLock = new object();

        public static bool LogGui { get; set; }

        public static string LogDirectory { get; set; }

        public static void WriteToLog(string logEntry)
        {
            try
            {
                if (!LogGui || string.IsNullOrWhiteSpace(LogDirectory))
                    return;

                // The lock stops concurrent callers in this process from interleaving their
                // appends.
                lock (LogLock)
                {
                    File.AppendAllText(Path.Combine(LogDirectory, "SafeEraseAgent.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + logEntry + Environment.NewLine);
                }
            }
            catch
            {
                // logging never fails a job
            }
        }
    }
}
