using System;
using System.IO;

namespace IXVEVO
{
    /// <summary>
    /// Utility class drive logging for testing checking version
    /// </summary>
    public class CheckVersionLogWriter : StreamWriter
    {
        /// <summary>
        /// Log
        /// </summary>
        public static CheckVersionLogWriter Log { get; private set; }

        /// <summary>
        /// Initialize log
        /// </summary>
        /// <param name="logFilePath">log path</param>
        /// <param name="allowWrite">enable write to log</param>
        /// <returns></returns>
        public static CheckVersionLogWriter InitializeLog(string logFilePath, bool allowWrite)
        {
            // Any failure opening the file falls back to a writer that discards output, so Log is
            // never null after this call.
            Global.Log.TraceIn(logFilePath);

            try
            {
                // Without a path or write permission, lines go to a null stream. AllowWrite also
                // stays false there, so WriteLine drops them before reaching it.
                if (!allowWrite || string.IsNullOrEmpty(logFilePath))
                {
                    Log = new CheckVersionLogWriter();
                }
                else
                {
                    // The base constructor is called with append false, so an existing file is
                    // overwritten on each initialization.
                    Log = new CheckVersionLogWriter(logFilePath, allowWrite);
                }
            }
            catch (Exception e)
            {
                Global.LogException(e);
                Log = new CheckVersionLogWriter();
            }

            Global.Log.TraceOut();

            return Log;
        }

        /// <summary>
        /// Enable to write to log
        /// </summary>
        private bool AllowWrite { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        private CheckVersionLogWriter(string filePath, bool allowWrite)
            : base(filePath, false)
        {
            AllowWrite = allowWrite;
            // Each line is flushed at once, so the log is complete even if the process ends
            // abruptly.
            AutoFlush = true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private CheckVersionLogWriter() : base(StreamWriter.Null.BaseStream)
        {
        }

        /// <summary>
        /// Write a line.
        /// </summary>
        /// <param name="value">Value to write to file.</param>
        public override void WriteLine(string value)
        {
            if (AllowWrite)
            {
                base.WriteLine(value);
            }
        }
    }
}
