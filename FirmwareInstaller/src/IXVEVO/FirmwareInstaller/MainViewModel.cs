using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FirmwareInstaller;

namespace IXVEVO.FirmwareInstaller
{
    /// <summary>
    /// The main window's data: the package config, one row per loaded plug-in, the devices of the
    /// package and the install over them.
    /// </summary>
    public class MainViewModel : FirmwareController
    {
        private bool radioUpdateOffline;

        public MainViewModel(ConfigReader configuration)
        {
            Configuration = configuration;
            WinRegistry = new HPFirmwareWinRegistry();
            WinRegistry.SwitchToSubKey(configuration.PackageName);
            Load(configuration);
        }

        public ConfigReader Configuration { get; }

        public HPFirmwareWinRegistry WinRegistry { get; }

        /// <summary>
        /// A connected device of the package has an older package version, or none.
        /// </summary>
        public bool PackageVersionOutOfDate { get; private set; }

        /// <summary>
        /// A shutdown-update firmware was staged: it is applied when the user shuts down.
        /// </summary>
        public bool RemainUserToShutDownUpdate { get; private set; }

        /// <summary>
        /// Stage every firmware, to be taken by the devices offline.
        /// </summary>
        public bool Radio_UpdateOffline
        {
            get { return radioUpdateOffline; }
            set
            {
                if (value != radioUpdateOffline)
                {
                    radioUpdateOffline = value;
                    NotifyPropertyChanged("Radio_UpdateOffline");
                }
            }
        }

        /// <summary>
        /// Reads every row; with writeLog, each row's versions go to the check-version log.
        /// </summary>
        public void CheckFirmware(bool writeLog)
        {
            CheckFirmware();
            if (writeLog)
            {
                foreach (FirmwareDisplay row in DisplayList)
                {
                    CheckVersionLogWriter.Log.WriteLine(string.Format("{0}: installed {1}, new {2}, {3}", row.Name, row.InstalledVersion, row.NewVersion, row.Status));
                }
            }
        }

        /// <summary>
        /// Compares the package version of each connected device with the package's.
        /// </summary>
        public void CheckPackageFirmware(bool writeLog)
        {
            App.Log.TraceIn();
            PackageVersionOutOfDate = false;
            foreach (DeviceDll dll in Configuration.DeviceDlls)
            {
                DeviceC device = new DeviceC();
                if (!DeviceConnection.IsUSBDeviceConnected(dll.DeviceVID, dll.DevicePID) || !device.Load(dll))
                {
                    continue;
                }
                Version version = null;
                bool outOfDate = !device.GetPackageVersion(ref version) || version < Configuration.PackageVersion;
                if (writeLog)
                {
                    InstallLogWriter.Log.WriteLine(string.Format("Device {0}: package version {1}, package {2}", dll.DeviceUID, version, Configuration.PackageVersion));
                }
                PackageVersionOutOfDate |= outOfDate;
            }
            App.Log.TraceOut(PackageVersionOutOfDate.ToString());
        }

        /// <summary>
        /// Installs the out-of-date rows, or with force every row that can be installed; a
        /// shutdown-update row, or every row when updating offline, is staged. When all succeed,
        /// the devices get the package version and a reset as the config allows. True when all
        /// succeeded.
        /// </summary>
        public bool Install(bool force)
        {
            App.Log.TraceIn();
            CanInstall = false;
            RemainUserToShutDownUpdate = false;
            bool success = true;

            List<FirmwareDisplay> rows = DisplayList.Where(row => row.CanInstall() && (force || row.OutOfDate())).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                FirmwareDisplay row = rows[i];
                bool stage = Radio_UpdateOffline || row.ShutdownUpdate;
                Status = string.Format("Installing {0} of {1}...", i + 1, rows.Count);
                InstallLogWriter.Log.WriteLine((stage ? "Staging " : "Installing ") + row.Name);
                row.Install(force && Configuration.ForceAllowed, stage);

                FirmwareInfo result = row.InstallResultFirmwareInfo;
                if (result.Result != HPFI_RESULT.SUCCESS && result.Result != HPFI_RESULT.SUCCESS_REBOOT)
                {
                    InstallLogWriter.Log.Error(string.Format("{0}: {1} {2}", row.Name, result.Result, result.ErrorMsg));
                    success = false;
                }
                else if (stage && row.ShutdownUpdate)
                {
                    RemainUserToShutDownUpdate = true;
                }
            }

            if (success && rows.Count > 0)
            {
                foreach (DeviceDll dll in Configuration.DeviceDlls)
                {
                    DeviceC device = new DeviceC();
                    if (!device.Load(dll))
                    {
                        continue;
                    }
                    if (Configuration.SetPackageAllowed && !device.SetPackageVersion(Configuration.PackageVersion))
                    {
                        InstallLogWriter.Log.Error("Could not set the package version of " + dll.DeviceUID);
                    }
                    if (Configuration.ResetAllowed && !device.Reset())
                    {
                        InstallLogWriter.Log.Error("Could not reset " + dll.DeviceUID);
                    }
                }
                InstallLogWriter.Log.WriteLine("Device rescan: " + DeviceManagerScan.RescanAllDevices());
            }

            Status = success ? Strings.Status_InstallCompleteNotRestarted : Strings.Status_InstallFailed;
            InstallLogWriter.Log.WriteLine(Status);
            App.Log.TraceOut(success.ToString());
            return success;
        }

        /// <summary>
        /// Shuts Windows down at once, so that the staged firmware is applied.
        /// </summary>
        public void DoForceShutdown()
        {
            InstallLogWriter.Log.WriteLine("Shutting down for the shutdown update");
            Process.Start(new ProcessStartInfo("shutdown.exe", "/s /f /t 0") { UseShellExecute = false, CreateNoWindow = true });
        }
    }
}
