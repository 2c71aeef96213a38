using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace IXVEVO
{
    /// <summary>
    /// Trace log shared by the core, the plug-ins and the installer window.
    /// </summary>
    public static class Global
    {
        public static TraceLog Log { get; } = new TraceLog(Path.Combine(Path.GetTempPath(), "IXVEVO_Trace.log"));

        public static void LogException(Exception e)
        {
            Log.Error("Exception: {0}", e);
        }
    }

    /// <summary>
    /// Appends one timestamped line per call to a single trace file; a failed write is dropped.
    /// </summary>
    public class TraceLog
    {
        private readonly object sync = new object();

        public TraceLog(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        public void TraceIn(string message = null, [CallerMemberName] string member = "")
        {
            Write("TRACE", "-> " + member + (message == null ? "" : " " + message));
        }

        public void TraceOut(string message = null, [CallerMemberName] string member = "")
        {
            Write("TRACE", "<- " + member + (message == null ? "" : " " + message));
        }

        public void Verbose(string format, params object[] args) { Write("VERBOSE", format, args); }

        public void Information(string format, params object[] args) { Write("INFO", format, args); }

        public void Warning(string format, params object[] args) { Write("WARNING", format, args); }

        public void Error(string format, params object[] args) { Write("ERROR", format, args); }

        private void Write(string level, string format, params object[] args)
        {
            // Text without arguments is written as is, so braces in it need no escaping.
            string text = args.Length == 0 ? format : string.Format(format, args);
            lock (sync)
            {
                try
                {
                    File.AppendAllText(FilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, text, Environment.NewLine));
                }
                catch (Exception)
                {
                    // do not cause a failure because of logging
                }
            }
        }
    }
}
