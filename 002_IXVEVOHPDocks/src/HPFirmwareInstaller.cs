using IXVEVO.FirmwareInstall;

namespace IXVEVO.HPDocks
{
    /// <summary>
    /// Adds no behaviour; installation logic is inherited from FirmwareInstallBase.
    /// </summary>
    public class HPFirmwareInstaller:FirmwareInstallBase
    {
        /// <summary>
        /// Fixed name passed to the base identifies this installer.
        /// </summary>
        public HPFirmwareInstaller():base("HPFirmwareInstaller")
        {
        }
    }
}
