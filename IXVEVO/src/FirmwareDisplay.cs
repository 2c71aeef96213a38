/*
 * Presents one IFirmware as a bindable row. The text properties read the wrapped object's three
 * infos on each get, and every PropertyChanged of the wrapped object is raised again as a change
 * of all properties, so a bound view re-reads the whole row. Actions pass straight through to the
 * wrapped object.
 */
using System.ComponentModel;
using IXVEVO.FirmwareInstaller;

namespace IXVEVO
{
    /// <summary>
    /// One row of the firmware table: a plug-in's name, versions and status text.
    /// </summary>
    public class FirmwareDisplay : INotifyPropertyChanged
    {
        private readonly IFirmware firmware;

        public FirmwareDisplay(IFirmware firmware)
        {
            this.firmware = firmware;
            // Any change of the plug-in's infos refreshes the whole row.
            firmware.PropertyChanged += (sender, e) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get
            {
                if (!string.IsNullOrEmpty(firmware.DisplayName)) return firmware.DisplayName;
                // With no DisplayName, the packaged info's name is preferred; before either read
                // has finished, this returns null.
                return firmware.PackagedFirmwareInfo?.Name ?? firmware.InstalledFirmwareInfo?.Name;
            }
        }

        public string InstalledVersion { get { return firmware.InstalledFirmwareInfo?.Version?.ToString() ?? Strings.NotApplicable; } }

        public string NewVersion { get { return firmware.PackagedFirmwareInfo?.Version?.ToString() ?? Strings.NotApplicable; } }

        public string Status
        {
            get
            {
                // Checked in order: an install result wins, then a missing read shows Reading,
                // then a row that cannot install shows not connected or not supported, and last
                // the version comparison decides.
                FirmwareInfo result = firmware.InstallResultFirmwareInfo;
                if (result != null)
                {
                    // SUCCESS_REBOOT also counts as installed.
                    return result.Result == HPFI_RESULT.SUCCESS || result.Result == HPFI_RESULT.SUCCESS_REBOOT ? Strings.Installed : Strings.Error_Install_Failed;
                }
                if (firmware.PackagedFirmwareInfo == null || firmware.InstalledFirmwareInfo == null)
                {
                    return Strings.Status_Reading;
                }
                if (!CanInstall())
                {
                    // For example, a row that cannot install and whose installed read ended in
                    // DEVICE_NOT_CONNECTED shows not connected; any other result there shows not
                    // supported.
                    return firmware.InstalledFirmwareInfo.Result == HPFI_RESULT.DEVICE_NOT_CONNECTED ? Strings.Status_NotConnected : Strings.Status_NotSupported;
                }
                return OutOfDate() ? Strings.OutOfDate : Strings.UpToDate;
            }
        }

        public string PNPDeviceID { get { return firmware.PNPDeviceID; } }

        public bool ShutdownUpdate { get { return firmware.ShutdownUpdate; } }

        public FirmwareInfo InstalledFirmwareInfo { get { return firmware.InstalledFirmwareInfo; } }

        public FirmwareInfo InstallResultFirmwareInfo { get { return firmware.InstallResultFirmwareInfo; } }

        public void ReadPackagedFirmwareInfo() { firmware.ReadPackagedFirmwareInfo(); }

        public void ReadInstalledFirmwareInfo() { firmware.ReadInstalledFirmwareInfo(); }

        public bool CanInstall() { return firmware.CanInstall(); }

        public bool OutOfDate() { return firmware.OutOfDate(); }

        /// <summary>
        /// A staged install is completed by the device later, e.g. when it is disconnected.
        /// </summary>
        public void Install(bool force = false, bool stage = false)
        {
            // stage picks the wrapped Stage over Install; force goes to either one unchanged.
            if (stage)
            {
                firmware.Stage(force);
            }
            else
            {
                firmware.Install(force);
            }
        }
    }
}
