using System;

namespace IXVEVO
{
    /// <summary>
    /// HPFI class names for firmware referencing
    /// </summary>
    [Version("1")]
    public interface IFirmwareInstall
    {
        /// <summary>
        /// Firmware package properties.
        /// </summary>
        /// <returns>
        /// Version       : Firmware version. 
        /// ErrorCode     : SUCCESS, 
        ///                 DEVICE_DRIVER_OUT_OF_DATE - Device is not at the "minimum" driver version level.
        ///                 PREREQUISITE_NEEDED       - Device is at "minimum" level, but not "recommended" level. Recommended level driver(s) needs to be installed.
        ///                 DEVICE_NOT_CONNECTED      - Device is either missing in this system or it is disabled in BIOS settings. Please make sure the device is enabled in BIOS settings.
        ///                 DEVICE_DRIVER_MISSING     - Driver for this device is not installed on this system. 
        ///                 FAILED                    - Failed due to other reasons.
        /// </returns>
        FirmwareInfo PackagedFirmwareInfo();

        /// <summary>
        /// Firmware package properties.
        /// </summary>
        /// <returns>
        /// Version       : Firmware version. 
        /// ErrorCode     : SUCCESS, 
        ///                 DEVICE_DRIVER_OUT_OF_DATE - Device is not at the "minimum" driver version level.
        ///                 PREREQUISITE_NEEDED       - Device is at "minimum" level, but not "recommended" level. Recommended level driver(s) needs to be installed.
        ///                 DEVICE_NOT_CONNECTED      - Device is either missing in this system or it is disabled in BIOS settings. Please make sure the device is enabled in BIOS settings.
        ///                 DEVICE_DRIVER_MISSING     - Driver for this device is not installed on this system. 
        ///                 FAILED                    - Failed due to other reasons.
        /// </returns>
        FirmwareInfo InstalledFirmwareInfo();

        /// <summary>
        /// Install firmware.
        /// </summary>
        /// <returns>
        /// Success          : No reboot is required after the firmware was installed successfully.
        /// InProgress       : The install is processed successfully. Reboot is required to complete installation of the firmware.
        /// NeedReboot       : Failed to install firmware. Please reboot and try to install the firmware again.
        /// NotNeedInstall   : Installed firmware version is already the same as the version in the package. Skipped installation.
        /// LowerVersionError: Installed firmware version is a higher version than that in the package. Failed to install the firmware. To overwrite regardless installed version, specify [/Overwrite] parameter.
        /// NotSupported     : The device is not available or the system BIOS does not support the device
        /// Failed           : Some errors occurred. 
        /// </returns>
        FirmwareInfo Install();
    }

    /// <summary>
    /// Calling Install() with no arguments binds to the inherited parameterless Install, not to
    /// Install(false), because C# prefers the overload that needs no default filled in.
    /// Implementations therefore have to supply both. Stage() with no arguments always means bForce
    /// false.
    /// </summary>
    public interface IFirmwareInstall20 : IFirmwareInstall
    {

        /// <summary>
        /// Install firmware.
        /// </summary>
        /// <returns>
        /// Success          : No reboot is required after the firmware was installed successfully.
        /// InProgress       : The install is processed successfully. Reboot is required to complete installation of the firmware.
        /// NeedReboot       : Failed to install firmware. Please reboot and try to install the firmware again.
        /// NotNeedInstall   : Installed firmware version is already the same as the version in the package. Skipped installation.
        /// LowerVersionError: Installed firmware version is a higher version than that in the package. Failed to install the firmware. To overwrite regardless installed version, specify [/Overwrite] parameter.
        /// NotSupported     : The device is not available or the system BIOS does not support the device
        /// Failed           : Some errors occurred. 
        /// </returns>
        FirmwareInfo Install(bool bForce = false);

        /// <summary>
        /// Stage firmware.
        /// </summary>
        /// <returns>
        /// Success          : The firmware has been staged successfully.
        /// Failed           : Some errors occurred. 
        /// NeedReboot       : None invoked, please check parameter setting. The other failure cases will reboot the system automatically. 
        /// InProgress       : Only if the user activated LIL bios settings, need check. 
        /// RebootWithNotice : partially finish stage firmware, and need reboot to complete the reminder parts.
        /// </returns>
        FirmwareInfo Stage(bool bForce = false);
    }
    /// <summary>
    /// This interface adds option-based overloads beside the inherited members, so an
    /// implementation must still provide every earlier overload as well.
    /// </summary>
    public interface IFirmwareInstall22 : IFirmwareInstall20
    {
        /// <summary>
        /// FirmwareOption is a struct passed by value, so changes the implementation makes to it
        /// never reach the caller.
        /// </summary>
        FirmwareInfo PackagedFirmwareInfo(FirmwareOption option);

        FirmwareInfo InstalledFirmwareInfo(FirmwareOption option);

        /// <summary>
        /// A FirmwareOption argument always selects this overload over Install() and Install(bool),
        /// whatever its field values.
        /// </summary>
        FirmwareInfo Install(FirmwareOption option);
    }
}
