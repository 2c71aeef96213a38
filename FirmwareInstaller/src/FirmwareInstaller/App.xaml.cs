/*
 * Starts the installer: it reads the command-line switches, opens the install and version-check
 * logs in the temp folder, loads the package configuration, may show a warning popup, and then
 * checks firmware through MainViewModel before opening the main window. Every early exit goes
 * through End, which stores the code in ReturnCode so that OnExit reports it as the process exit
 * code. Closing the popup does not end the program, because the shutdown mode changes to
 * OnMainWindowClose only after the main window exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using IXVEVO;
using IXVEVO.FirmwareInstaller;
using CheckVersionLog = IXVEVO.FirmwareInstaller.CheckVersionLogWriter;
using InstallLog = IXVEVO.FirmwareInstaller.InstallLogWriter;

namespace FirmwareInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// Switches: /NonInteractive (batch), /UserNotify (countdown with postpone), /Relaunch (started
    /// by the scheduler after a shutdown update).
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// SUCCESS is 0 and FIRMWARE_UPDATE_FAIL is 1; these are the values that End and OnExit
        /// hand to the process.
        /// </summary>
        public enum ExitCode
        {
            SUCCESS,
            FIRMWARE_UPDATE_FAIL
        }

        public static TraceLog Log { get { return Global.Log; } }

        public static void LogException(Exception ex) { Global.LogException(ex); }

        /// <summary>
        /// The process exit code.
        /// </summary>
        public ExitCode ReturnCode { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log.TraceIn(string.Join(" ", e.Args));

            bool nonInteractive = HasSwitch(e.Args, "/NonInteractive");
            bool userNotify = HasSwitch(e.Args, "/UserNotify");
            bool relaunch = HasSwitch(e.Args, "/Relaunch");
            // Both logs are initialized before the configuration loads, so a load failure can
            // still be written to the install log.
            InstallLog.InitializeLog(Path.Combine(Path.GetTempPath(), "IXVEVO_Install.log"), true);
            CheckVersionLog.InitializeLog(Path.Combine(Path.GetTempPath(), "IXVEVO_CheckVersion.log"), true);

            // The warning popup closes before the main window opens; that must not end the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            ConfigReader config = new ConfigReader();
            if (!config.Load(AppContext.BaseDirectory, relaunch))
            {
                InstallLog.Log.Error("Could not load the package configuration.");
                // In batch mode no message box appears, so a configuration failure shows only in
                // the log and the exit code.
                if (!nonInteractive)
                {
                    MessageBox.Show(Strings.Error_Configuration);
                }
                End(ExitCode.FIRMWARE_UPDATE_FAIL);
                return;
            }

            if (config.PopupAllowed)
            {
                WindowWarning warning = new WindowWarning(config.PopupMessage, WarningTitle(config.PackageType), config.ProjectName);
                warning.ShowDialog();
                // A ret of 1 means the user canceled; the program then ends with SUCCESS, so
                // canceling is not reported as a failure.
                if (warning.ret == 1)
                {
                    InstallLog.Log.WriteLine("User canceled");
                    End(ExitCode.SUCCESS);
                    return;
                }
            }

            MainViewModel vm = new MainViewModel(config);
            // With /UserNotify the window opens only if a connected device has an out-of-date
            // package version; otherwise the program exits with SUCCESS.
            if (userNotify)
            {
                vm.CheckPackageFirmware(false);
                if (!vm.PackageVersionOutOfDate)
                {
                    InstallLog.Log.WriteLine("No device with an out-of-date package version is connected");
                    End(ExitCode.SUCCESS);
                    return;
                }
            }
            else
            {
                vm.CheckFirmware(true);
            }

            MainWindow = new MainWindow(vm, nonInteractive, userNotify, relaunch);
            if (relaunch)
            {
                // The shutdown update is over: its flag and its relaunch task go.
                vm.WinRegistry.UpdateFirmwareAutoShutdown = 0;
                OnDemand.RemoveSchedulerTask(config.PackageName);
            }
            // This is set only now that MainWindow exists, so closing that window ends the
            // program.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
            Log.TraceOut();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // This overrides the code given to Shutdown. If the program ends by closing the main
            // window, the code is whatever ReturnCode holds, which is SUCCESS unless something set
            // it.
            e.ApplicationExitCode = (int)ReturnCode;
            base.OnExit(e);
        }

        private void End(ExitCode code)
        {
            ReturnCode = code;
            Shutdown((int)code);
        }

        private static bool HasSwitch(string[] args, string name)
        {
            // A whole argument must match, ignoring case: "/noninteractive" counts, but
            // "/NonInteractive:1" does not.
            return args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static string WarningTitle(ConfigReader.TYPE type)
        {
            switch (type)
            {
                case ConfigReader.TYPE.DOCK: return Strings.Warning_Title_Dock;
                case ConfigReader.TYPE.DISPLAY: return Strings.Warning_Title_Display;
                case ConfigReader.TYPE.USBC_DISPLAY: return Strings.Warning_Title_USBC_Display;
                // Any other package type gets the peripheral title.
                default: return Strings.Warning_Title_Peripheral;
            }
        }
    }
}
