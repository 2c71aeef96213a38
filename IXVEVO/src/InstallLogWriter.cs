using System;
using System.IO;

namespace IXVEVO
{
    /// <summary>
    /// Utility class drive logging for install messages, which the user can see.
    /// </summary>
    public class InstallLogWriter : StreamWriter
    {
        // Date format for the log
        private const string DATE_FORMAT = "[MM/dd/yyyy HH:mm:ss]";

        #region properties
        /// <summary>
        /// Install log
        /// </summary>
        public static InstallLogWriter Log { get; private set; }
        #endregion

        /// <summary>
        /// Open the install log.  The install log can be written whether verbose logging is on or off.
        /// If install message logging is off, the log will be created and closed (the filename is "").
        /// Log contents are written to the global log as well.
        /// </summary>
        /// <param name="logFilePath">log filepath</param>
        /// <param name="append">passed to StreamWriter constructor; whether to append to existing log file</param>
        /// <returns>install log</returns>
        public static InstallLogWriter InitializeLog(string logFilePath, bool append = false)
        {
            try
            {
                if (string.IsNullOrEmpty(logFilePath))
                {
                    // With no path, lines are discarded here but still reach the global verbose
                    // log via WriteLine.
                    Log = new InstallLogWriter();
                }
                else
                {
                    // An existing log over 1,000,000 bytes is overwritten instead of appended, so
                    // the file cannot grow without limit across runs.
                    if (append && File.Exists(logFilePath) && new FileInfo(logFilePath).Length > 1000000)
                    {
                        append = false;
                    }

                    Log = new InstallLogWriter(logFilePath, append);
                }
            }
            catch (Exception e)
            {
                Global.LogException(e);
                // Any failure opening the file falls back to a discarding writer, so Log is never
                // null after this call.
                Log = new InstallLogWriter();
            }

            Global.Log.TraceOut();

            return Log;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private InstallLogWriter(string filePath, bool append = true) : base(filePath, append)
        {
            // Each line is flushed at once, so the user-visible log stays current if the process
            // ends abruptly.
            AutoFlush = true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private InstallLogWriter() : base(StreamWriter.Null.BaseStream)
        {
        }

        /// <summary>
        /// Writes a line to the Install Log without the user tag.
        /// </summary>
        /// <param name="value"></param>
        public override void WriteLine(string value)
        {
            // Every line is copied to the global log first, even when this writer discards its own
            // output.
            Global.Log.Verbose(value);
            string prefix = DateTime.Now.ToString(DATE_FORMAT);
            base.WriteLine(prefix + value);
        }

        /// <summary>
        /// Writes an error to the Install Log in addition to normal error log
        /// </summary>
        /// <param name="message">message to send</param>
        public void Error(string message)
        {
            Global.Log.Error(message);
            // This goes through the overridden WriteLine, so the message is timestamped and
            // reaches the global log twice: once as an error, once as verbose.
            WriteLine("ERROR: " + message);
        }
    }
}
