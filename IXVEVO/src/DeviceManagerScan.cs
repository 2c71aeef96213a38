/*
 * Asks the Windows configuration manager to rescan every device. It first locates the root device
 * node using a null device ID and the normal flag, then re-enumerates that node synchronously. The
 * call returns 0 on success, or the first error code from either step.
 */
using System;
using System.Runtime.CompilerServices;

namespace IXVEVO
{
    /// <summary>
    /// Class to refresh device manager
    /// </summary>
    public class DeviceManagerScan
    {
        public const uint CrSuccess = 0;

        public const UInt64 CmReenumerateSynchronous = 1;
        public const UInt64 CmLocateDevnodeNormal = 0;

        /// <summary>
        /// Rescan all devices
        /// </summary>
        /// <returns>CR_SUCCESS if successful</returns>
        public static uint RescanAllDevices()
        {
            UInt32 dn = 0;
            uint result = NativeMethods.CM_Locate_DevNode_Ex(ref dn, System.IntPtr.Zero, CmLocateDevnodeNormal, System.IntPtr.Zero);
            // Re-enumeration is attempted only after the locate call succeeds, so a failure
            // returns the locate error unchanged.
            if (result == CrSuccess)
            {
                result = NativeMethods.CM_Reenumerate_DevNode_Ex(dn, CmReenumerateSynchronous, System.IntPtr.Zero);
            }

            return result;
        }
    }
}
