/*
 * Registers and removes a scheduled Windows task that runs this executable again with /Relaunch;
 * its name is TASK_PREFIX plus the package name. Both actions go through schtasks.exe, and its
 * exit code decides the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using FirmwareInstaller;

namespace IXVEVO.FirmwareInstaller
{
    /// <summary>
    /// The Windows task that starts the installer again after a shutdown update.
    /// </summary>
    public static class OnDemand
    {
        private const string TASK_PREFIX = "HPFWUpdater_Shutdown_";

        /// <summary>
        /// Registers a task that relaunches this program at the next logon, and with wakeToRun
        /// also in two minutes, waking the machine from hibernation. True when schtasks succeeded.
        /// </summary>
        public static bool SetupSchedulerTask(string packageName, bool wakeToRun, bool userNotify)
        {
            // The name in the temp folder is fixed, so each call overwrites the previous task
            // file.
            string xmlPath = Path.Combine(Path.GetTempPath(), TASK_PREFIX + "task.xml");
            // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss with no offset.
            string timeTrigger = wakeToRun
                ? "<TimeTrigger><StartBoundary>" + DateTime.Now.AddMinutes(2).ToString("s") + "</StartBoundary></TimeTrigger>"
                : "";
            // Encoding.Unicode makes the bytes match the UTF-16 the XML declares, and
            // SecurityElement.Escape keeps a process path containing & or < from breaking the XML.
            File.WriteAllText(xmlPath,
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
                "<Triggers><LogonTrigger/>" + timeTrigger + "</Triggers>" +
                "<Principals><Principal><GroupId>S-1-5-32-545</GroupId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>" +
                "<Settings><WakeToRun>" + (wakeToRun ? "true" : "false") + "</WakeToRun><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries></Settings>" +
                "<Actions><Exec><Command>" + SecurityElement.Escape(Environment.ProcessPath) + "</Command>" +
                "<Arguments>/Relaunch" + (userNotify ? " /UserNotify" : "") + "</Arguments></Exec></Actions></Task>",
                Encoding.Unicode);
            // /F replaces any existing task with the same name, so calling this again for a
            // package overwrites its triggers.
            return Schtasks("/Create /F /TN \"" + TASK_PREFIX + packageName + "\" /XML \"" + xmlPath + "\"");
        }

        public static bool RemoveSchedulerTask(string packageName)
        {
            return Schtasks("/Delete /F /TN \"" + TASK_PREFIX + packageName + "\"");
        }

        private static bool Schtasks(string arguments)
        {
            try
            {
                // WaitForExit has no timeout. If schtasks cannot be started, the catch handles it
                // and the method returns false.
                using (Process process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                    App.Log.Verbose("schtasks {0}: exit code {1}", arguments, process.ExitCode);
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                App.LogException(ex);
                return false;
            }
        }
    }
}
