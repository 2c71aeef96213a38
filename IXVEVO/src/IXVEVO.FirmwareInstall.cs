namespace IXVEVO
{
    /// <summary>
    /// A default instance has stage and force false and PNPDeviceID null.
    /// </summary>
    public struct FirmwareOption
    {
        public bool stage;
        public bool force;
        public string PNPDeviceID;
    }
    /// <summary>
    /// Values are numbered implicitly from 0, so FAILED is 7. Inserting a member renumbers those
    /// after it.
    /// </summary>
    public enum HPFI_RESULT
    {
        SUCCESS = 0,
        SUCCESS_REBOOT,
        DEVICE_NOT_CONNECTED,
        DEVICE_DRIVER_MISSING,
        DEVICE_DRIVER_OUT_OF_DATE,
        PREREQUISITE_NEEDED,
        PACKAGED_FIRMWARE_MISSING,
        FAILED,
        TIMEOUT,
        VERSION_UNAVAILABLE, /* Due to cached firmware */
        SECURITY_VERSION_MISMATCH,      /* Due to security versioning mismatch */
        INSTALL_TIMEOUT,
        FW_UPDATE_IN_PROGRESS,                /* Due to previous firmware update in progress status */
        UPDATE_BLOCKED,                       /* Update currently not allowed */
        DOWNGRADE_FAILED,                     /* Downgrade not permitted, and allow equal to false*/
        HPFI_SUCCESS = SUCCESS,
        HPFI_RESULT_SUCCESS = SUCCESS,
        HPFI_RESULT_INTERNAL_ERROR = FAILED,
        HPFI_RESULT_NOT_UPDATABLE = 15,
        HPFI_RESULT_ACCESS_DENIED = 16,
        HPFI_RESULT_IO_ERROR = 17,
    }
}
