using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IXVEVO.HPDocks
{
    /// <summary>
    /// Logger class to log all the processes perfroming during Firmware Installation.
    /// </summary>
    public class Logger
    {
        private string _logBasePath = "";

        public static readonly string FirmwareDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static readonly string LoggerExtension = "_OCI.log";

        /// <summary>
        /// Globally Enable or Disable the Logging.
        /// If needed it canbe disabled when implementing the plugin for GDM.
        /// </summary>
        public static bool Disabled { get; set; } = false;
        
        /// <summary>
        /// Enable or Disable Console Writes.
        /// Might be necessary for debugging in DFUAPP or in standalone console applications.
        /// </summary>
        public static bool WriteInConsole { get; set; } = false;

        /// <summary>
        /// Instantiates and creates a log file with passed className and the path is set to the current execting assembly path.
        /// </summary>
        /// <param name="className">Name of the generated log file.</param>
        public Logger(string className)
        {
            // The log path lives beside the executing assembly, e.g. "Dock" becomes "<assembly
            // dir>\Dock_OCI.log". It is set before the Disabled check so LogFileName stays valid.
            _logBasePath = Path.Combine(FirmwareDir, className);

            if (Disabled)
            {
                return;
            }

            try
            {

                // Opened in append mode, so every new Logger adds a blank line and a separator
                // header to the existing file.
                using (var writer = new StreamWriter(_logBasePath + LoggerExtension, true))
                {
                    writer.WriteLine();
                    writer.WriteLine(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss:ffff") + " : --------------------------------------- " + className);
                    writer.Close();
                }
                if (WriteInConsole)
                {
                    Console.WriteLine();
                    Console.WriteLine(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss:ffff") + " : --------------------------------------- " + className);
                }

            }
            catch
            {
                // do not cause a failure because of logging
            }
        }

        /// <summary>
        /// Appends passed message to the log file. 
        /// </summary>
        /// <param name="message">Message to be added in the log file.</param>
        public void AppendLog(string message)
        {
            if (Disabled)
            {
                return;
            }
            try
            {
                var timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss:ffff");
                var messageline = timestamp  + " : " + message;
                String[] createtext = new String[] { messageline };

                // The file is opened and closed on every call. Any I/O error is swallowed, so a
                // lost line is silent.
                File.AppendAllLines(_logBasePath + LoggerExtension, createtext);

                if (WriteInConsole)
                {
                    // The console line shows the full path prefix, not just the name.
                    Console.WriteLine(timestamp + " : " + _logBasePath + ": " + message);
                }
            }
            catch (Exception)
            {
                // do not cause a failure because of logging
            }
        }

        /// <summary>
        /// Gets the current log files name and path.
        /// </summary>
        public string LogFileName
        {
            get { return _logBasePath + LoggerExtension; }
        }

        /// <summary>
        /// Gets the last written line on the log file.
        /// </summary>
        public string LastLine
        {
            get
            {
                // Reads the whole file. It throws when the file is missing, for example while
                // logging is disabled, and throws InvalidOperationException when the file is
                // empty.
                return File.ReadAllLines(LogFileName).Last();
            }
        }
    }
}
