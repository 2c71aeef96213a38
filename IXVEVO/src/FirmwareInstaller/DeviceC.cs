/*
 * Wraps a native firmware-installer DLL behind IDevice, loading it at runtime and binding its
 * exported HPFI_ functions to Cdecl delegates. Load must run first. It checks the interface
 * version and binds the five required exports. Where the optional exports exist, it also selects
 * the device by VID/PID/UID and fills in the DeviceDll's serial number and MAC address. Most later
 * methods fill a byte-packed struct whose leading size field holds its marshalled size, call one
 * delegate, and treat a zero return as success, turning other codes and exceptions into a logged
 * false. Optional exports that are absent make their methods succeed without any native call.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace IXVEVO.FirmwareInstaller
{

    /// <summary>
    /// State set by Load is read by every other public method. Reset, Get/SetPackageVersion and
    /// CheckUpdateCapacity call their delegate inside a try, so before a successful Load they log a
    /// NullReferenceException and return false.
    /// </summary>
    public class DeviceC : IDevice
    {
        /// <summary>
        /// Load rejects any library whose HPFI_InterfaceVersion returns a value other than this
        /// one.
        /// </summary>
        private const int INTERFACE_VERSION = 1;

        /// <summary>
        /// Module handle returned by LoadLibrary. It stays zero until Load gets the library loaded,
        /// and every bound delegate points into this module.
        /// </summary>
        private IntPtr Library;

        /// <summary>
        /// Required exports: Load returns false unless all five bind.
        /// </summary>
        private HPFI_InterfaceVersion InterfaceVersion = null;
        private HPFI_DeviceReset DeviceReset = null;
        private HPFI_GetPackageVersion DeviceGetPackageVersion = null;
        private HPFI_SetPackageVersion DeviceSetPackageVersion = null;
        private HPFI_CheckUpdateCapacity DeviceCheckUpdateCapacity = null;

        /// <summary>
        /// Optional exports. Each stays null when the library lacks it, and the code using it
        /// either checks for null or runs only in the branch where it was bound.
        /// </summary>
        private HPFI_SetDeviceID DeviceSetDeviceID = null;
        private HPFI_GetSerialNumber DeviceGetSerialNumber = null;
        private HPFI_GetMACAddress DeviceGetMACAddress = null;
        private HPFI_SetPowerSensitivity DeviceSetPowerSensitivity = null;
        private HPFI_SetChassisType DeviceSetChassisType = null;
        private HPFI_GetChassisType DeviceGetChassisType = null;

        /// <summary>
        /// Binds the exports in order. The first five (InterfaceVersion, DeviceReset,
        /// Get/SetPackageVersion, CheckUpdateCapacity) are required, and any missing one, or an
        /// interface version other than INTERFACE_VERSION, makes Load return false. The rest are
        /// optional: a missing one is logged, its delegate stays null, and the matching method skips it.
        /// </summary>
        public bool Load(DeviceDll deviceDll)
        {
            Global.Log.TraceIn();

            Global.Log.Verbose("Loading Device DLL {0}", deviceDll);
            // On failure the error is read with GetLastWin32Error at once, before another call can
            // overwrite the thread's last error.
            Library = NativeMethods.LoadLibrary(deviceDll.DevicePath);
            if (Library == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to load {0}. Win32Error={1}", deviceDll, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }

            IntPtr procAddr;

            // The version check runs before any other export is bound, so an incompatible library
            // is rejected before its other functions are touched.
            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_InterfaceVersion");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get HPFI_InterfaceVersion proc address for {0}. Win32Error={1}", deviceDll, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            InterfaceVersion = (HPFI_InterfaceVersion)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_InterfaceVersion));
            if (InterfaceVersion == null)
            {
                Global.Log.Error("Failed to get HPFI_InterfaceVersion function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }
            // Example: a library whose version export returns 2 fails here and Load returns false,
            // though the module stays loaded in Library.
            if (InterfaceVersion() != INTERFACE_VERSION)
            {
                Global.Log.Error("HPFI_InterfaceVersion of {0} is not {1}", deviceDll, INTERFACE_VERSION);
                Global.Log.TraceOut("False");
                return false;
            }

            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_DeviceReset");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get HPFI_DeviceReset proc address for {0}. Win32Error={1}", deviceDll, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceReset = (HPFI_DeviceReset)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_DeviceReset));
            if (DeviceReset == null)
            {
                Global.Log.Error("Failed to get HPFI_DeviceReset function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }

            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_GetPackageVersion");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get HPFI_GetPackageVersion proc address for {0}. Win32Error={1}", deviceDll, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceGetPackageVersion = (HPFI_GetPackageVersion)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_GetPackageVersion));
            if (DeviceGetPackageVersion == null)
            {
                Global.Log.Error("Failed to get HPFI_GetPackageVersion function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }

            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_SetPackageVersion");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get HPFI_SetPackageVersion proc address for {0}. Win32Error={1}", deviceDll, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceSetPackageVersion = (HPFI_SetPackageVersion)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_SetPackageVersion));
            if (DeviceSetPackageVersion == null)
            {
                Global.Log.Error("Failed to get HPFI_SetPackageVersion function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }


    
            // Though it is logged as a warning, a missing HPFI_CheckUpdateCapacity still fails
            // Load like the required exports above.
            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_CheckUpdateCapacity");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get HPFI_CheckUpdateCapacity proc address for {0}. Win32Error={1}", deviceDll, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceCheckUpdateCapacity = (HPFI_CheckUpdateCapacity)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_CheckUpdateCapacity));
            if (DeviceCheckUpdateCapacity == null)
            {
                Global.Log.Warning("Failed to get HPFI_CheckUpdateCapacity function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }

            // From here on a missing export is only logged, and Load carries on.
            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_SetDeviceID");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get HPFI_SetDeviceID proc address for {0}. Win32Error={1}", deviceDll, win32Error);
            }
            else
            {
                DeviceSetDeviceID = (HPFI_SetDeviceID)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_SetDeviceID));
                if (DeviceSetDeviceID != null)
                {
                    HPFI_DEVICEID deviceID = new HPFI_DEVICEID();
                    // size lets the native side check which struct it was given. With Pack = 1 it
                    // is the plain sum of the fields, so it differs between 32-bit and 64-bit
                    // processes because size itself is a UIntPtr.
                    deviceID.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
                    // DeviceVID and DevicePID are hex text, so "03F0" parses to 1008. These parses
                    // sit outside the try, so a null or non-hex value throws out of Load.
                    deviceID.vid = int.Parse(deviceDll.DeviceVID, NumberStyles.HexNumber);
                    deviceID.pid = int.Parse(deviceDll.DevicePID, NumberStyles.HexNumber);
                    deviceID.uid = deviceDll.DeviceUID;
                    try
                    {
                        // A non-zero return only logs a warning; the identity is still recorded
                        // below.
                        int returnCode = DeviceSetDeviceID(ref deviceID);
                        if (returnCode != 0)
                        {
                            Global.Log.Warning("HPFI_SetDeviceID failed. Return code = {0}.", returnCode);
                        }
                        // The identity is kept as the original strings, not the parsed ints, so
                        // SetChassisType and GetChassisType parse them again. If the native call
                        // throws, these assignments are skipped.
                        this.uid = deviceDll.DeviceUID;
                        this.vid = deviceDll.DeviceVID;
                        this.pid = deviceDll.DevicePID;
                    }
                    catch (Exception ex)
                    {
                        Global.LogException(ex);
                    }
                }
            }

            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_GetSerialNumber");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get pHPFI_GetSerialNumber proc address for {0}. Win32Error={1}", deviceDll, win32Error);
            }
            else
            {
                DeviceGetSerialNumber = (HPFI_GetSerialNumber)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_GetSerialNumber));
                HPFI_SERIAL_NUMBER sn = new HPFI_SERIAL_NUMBER();
                sn.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_SERIAL_NUMBER));
                try
                {
                    DeviceGetSerialNumber(ref sn);
                    // Decodes the ten byte-sized characters packed into the struct; see
                    // psntostring for the byte order.
                    deviceDll.DeviceSerialNumber = psntostring(sn);
                }
                catch (Exception ex)
                {
                    Global.LogException(ex);
                }
            }

            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_GetMACAddress");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get pHPFI_GetMacAddress proc address for {0}. Win32Error={1}", deviceDll, win32Error);
            }
            else
            {
                DeviceGetMACAddress = (HPFI_GetMACAddress)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_GetMACAddress));
                HPFI_SERIAL_NUMBER sn = new HPFI_SERIAL_NUMBER();
                sn.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_SERIAL_NUMBER));
                // Unlike the serial-number call, this one is not inside a try, so an exception
                // here propagates out of Load.
                int returnCode = DeviceGetMACAddress(ref sn);
                if (returnCode != 0)
                {
                    // Any non-zero return code stores the placeholder text N/A instead of an
                    // address.
                    deviceDll.DeviceMACAddress = "N/A";
                }
                else
                {
                    // SN_H supplies the first four hex digits and SN_M the next eight, each
                    // left-padded with zeros. Example: SN_H = 0x0012 and SN_M = 0x3456789A give
                    // "00123456789a". The padding guarantees at least twelve characters for the
                    // Substring calls below.
                    string macAddress = Convert.ToString(sn.SN_H, 16).PadLeft(4, '0') + Convert.ToString(sn.SN_M, 16).PadLeft(8, '0');
                    // Splits the first twelve hex digits into six colon-separated pairs, turning
                    // the example into 00:12:34:56:78:9a and, after ToUpper, 00:12:34:56:78:9A.
                    macAddress = macAddress.Substring(0, 2) + ":" + macAddress.Substring(2, 2) + ":" + macAddress.Substring(4, 2) + ":" + macAddress.Substring(6, 2) + ":" + macAddress.Substring(8, 2) + ":" + macAddress.Substring(10, 2);
                    macAddress = macAddress.ToUpper();

                    deviceDll.DeviceMACAddress = macAddress;
                }
            }

            // The last three optional exports are only bound here. They are called later by
            // SetPowerSensitivity, SetChassisType and GetChassisType, which treat a null delegate
            // as nothing to do.
            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_SetPowerSensitivity");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pHPFI_SetPowerSensitivity proc address for {0}.", deviceDll);
            }
            else
            {
                DeviceSetPowerSensitivity = (HPFI_SetPowerSensitivity)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_SetPowerSensitivity));
                if (DeviceSetPowerSensitivity == null)
                {
                    Global.Log.Warning("Not support HPFI_SetPowerSensitivity function pointer for {0}", deviceDll);
                }
            }

            
            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_SetChassisType");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pHPFI_SetChassisType proc address for {0}.", deviceDll);
            }
            else
            {
                DeviceSetChassisType = (HPFI_SetChassisType)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_SetChassisType));
                if (DeviceSetChassisType == null)
                {
                    Global.Log.Warning("Not support HPFI_SetChassisType function pointer for {0}", deviceDll);
                }
            }

            procAddr = NativeMethods.GetProcAddress(Library, "HPFI_GetChassisType");
            if (procAddr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pHPFI_GetChassisType proc address for {0}.", deviceDll);
            }
            else
            {
                DeviceGetChassisType = (HPFI_GetChassisType)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(HPFI_GetChassisType));
                if (DeviceGetChassisType == null)
                {
                    Global.Log.Warning("Not support HPFI_GetChassisType function pointer for {0}", deviceDll);
                }
            }

            
            // Reaching here means all required exports bound, whatever happened with the optional
            // ones.
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Treats the serial as ten single-byte characters stored big-endian: the low two bytes of
        /// SN_H, then the four bytes of SN_M, then those of SN_L. Example: SN_H = 0x4142 and SN_M =
        /// 0x43444546 give "ABCDEF", followed by SN_L's four characters. A zero byte becomes a '\0'
        /// character inside the string rather than ending it.
        /// </summary>
        private string psntostring(HPFI_SERIAL_NUMBER psn)
        {
            // Masks above 0x7FFFFFFF are uint literals, so those int & uint expressions widen to
            // long and yield a byte value from 0 to 255 even when SN_M or SN_L is negative.
            return Convert.ToChar((psn.SN_H & 0XFF00) >> 8).ToString() +
                                   Convert.ToChar(psn.SN_H & 0X00FF).ToString() +
                                   Convert.ToChar((psn.SN_M & 0XFF000000) >> 24).ToString() +
                                   Convert.ToChar((psn.SN_M & 0X00FF0000) >> 16).ToString() +
                                   Convert.ToChar((psn.SN_M & 0X0000FF00) >> 8).ToString() +
                                   Convert.ToChar(psn.SN_M & 0X000000FF).ToString() +
                                   Convert.ToChar((psn.SN_L & 0XFF000000) >> 24).ToString() +
                                   Convert.ToChar((psn.SN_L & 0X00FF0000) >> 16).ToString() +
                                   Convert.ToChar((psn.SN_L & 0X0000FF00) >> 8).ToString() +
                                   Convert.ToChar(psn.SN_L & 0X000000FF).ToString();
        }


        /// <summary>
        /// Calls the required reset export. A non-zero code and an exception both yield false, and
        /// the code itself is logged only at verbose level.
        /// </summary>
        public override bool Reset()
        {
            Global.Log.TraceIn();

            try
            {
                int returnCode = DeviceReset();
                if (returnCode != 0)
                {
                    Global.Log.Error("Reset call failed");
                    Global.Log.Verbose("Return code: {0}", returnCode);
                    Global.Log.TraceOut("False");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Global.Log.Error("Ran into exception resetting device");
                Global.LogException(ex);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Copies all four components of v into the struct. For a Version built from two parts,
        /// such as 1.2, Build and Revision are -1 and reach the device as -1. v is read before the
        /// try, so a null v throws to the caller.
        /// </summary>
        public override bool SetPackageVersion(Version v)
        {
            Global.Log.TraceIn();
            HPFI_PACKAGE_VERSION pv = new HPFI_PACKAGE_VERSION();

            // With Pack = 1 the size is the pointer-sized size field plus four ints: 24 bytes in a
            // 64-bit process and 20 in a 32-bit one.
            pv.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_PACKAGE_VERSION));
            pv.major = v.Major;
            pv.minor = v.Minor;
            pv.build = v.Build;
            pv.revision = v.Revision;

            try
            {
                int returnCode = DeviceSetPackageVersion(ref pv);
                if (returnCode != 0)
                {
                    Global.Log.Error("SetPackageVersion call failed");
                    Global.Log.Verbose("Return code: {0}", returnCode);
                    Global.Log.TraceOut("False");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Global.Log.Error("Ran into exception setting Package Version");
                Global.LogException(ex);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Only v.Major is sent; Minor, Build and Revision are ignored.
        /// </summary>
        public override bool SetPowerSensitivity(Version v)
        {
            Global.Log.TraceIn();

            // A library without this export counts as success, so the caller sees the same true as
            // after a completed call.
            if (DeviceSetPowerSensitivity == null)
            {
                Global.Log.TraceOut("True");
                return true;
            }

            HPFI_POWER_SENSITIVITY pv = new HPFI_POWER_SENSITIVITY();
            pv.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_POWER_SENSITIVITY));
            pv.powersensitivity = v.Major;

            try
            {

                int returnCode = DeviceSetPowerSensitivity(ref pv);
                if (returnCode != 0)
                {
                    Global.Log.Error("SetPowerSensitivity call failed");
                    Global.Log.Verbose("Return code: {0}", returnCode);
                    Global.Log.TraceOut("False");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Global.Log.Error("Ran into exception setting Package Version");
                Global.LogException(ex);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// On success v is replaced with a new Version built from the device's four fields; on any
        /// failure v keeps the value the caller passed in.
        /// </summary>
        public override bool GetPackageVersion(ref Version v)
        {
            Global.Log.TraceIn();

            HPFI_PACKAGE_VERSION pv = new HPFI_PACKAGE_VERSION();
            pv.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_PACKAGE_VERSION));

            try
            {
                int returnCode = DeviceGetPackageVersion(ref pv);
                if (returnCode != 0)
                {
                    Global.Log.Error("GetPackageVersion call failed");
                    Global.Log.Verbose("Return code: {0}", returnCode);
                    Global.Log.TraceOut("False");
                    return false;
                }

                // Version's constructor throws for any negative component, for example a build of
                // -1 from the device, and the catch below turns that into false.
                v = new Version(pv.major, pv.minor, pv.build, pv.revision);
            }
            catch (Exception ex)
            {
                Global.Log.Error("Received invalid version or ran into exception getting Package Version");
                Global.LogException(ex);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.Verbose("Received version: {0}", v.ToString());
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Uses Version as a carrier for four ints: Major holds success, Minor errnumber, and Build
        /// and Revision the two reserve fields. The device's verdict comes back only through v. The
        /// boolean only says that the native call returned zero and that all four values were
        /// non-negative.
        /// </summary>
        public override bool CheckUpdateCapacity(ref Version v)
        {
            Global.Log.TraceIn();

            HPFI_UPDATE_CAPACITY pv = new HPFI_UPDATE_CAPACITY();
            pv.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_UPDATE_CAPACITY));

            try
            {
                int returnCode = DeviceCheckUpdateCapacity(ref pv);
                if (returnCode != 0)
                {
                    Global.Log.Error("CheckUpdateCapacity call failed");
                    Global.Log.Verbose("Return code: {0}", returnCode);
                    Global.Log.TraceOut("False");
                    return false;
                }

                // Any negative field, such as an errnumber of -1, makes the constructor throw and
                // the method return false with v unchanged.
                v = new Version(pv.success, pv.errnumber, pv.reserve1, pv.reserve2);
            }
            catch (Exception ex)
            {
                Global.Log.Error("Received invalid version or ran into exception checking Update Capacity");
                Global.LogException(ex);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.Verbose("Received version: {0}", v.ToString());
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Depends on the vid, pid and uid stored by Load when the library has the device-ID export.
        /// The parses sit before the try, so unset or non-hex values throw to the caller.
        /// </summary>
        public override bool SetChassisType(int chassistype)
        {
            Global.Log.TraceIn();

            HPFI_DEVICEID deviceID = new HPFI_DEVICEID();
            deviceID.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
            // Without the device-ID export, vid, pid and uid stay at their defaults and the struct
            // is never sent.
            if (DeviceSetDeviceID != null)
            {
                deviceID.vid = int.Parse(this.vid, NumberStyles.HexNumber);
                deviceID.pid = int.Parse(this.pid, NumberStyles.HexNumber);
                deviceID.uid = this.uid;
            }
            try
            {
                // The device is selected again with the stored identity before the chassis call,
                // unless the library has no device-ID export. This call's return code is not checked.
                DeviceSetDeviceID?.Invoke(ref deviceID);


                // A missing chassis export is reported as success, after the device-ID call has
                // already run.
                if (DeviceSetChassisType == null)
                {
                    Global.Log.TraceOut("True");
                    return true;
                }

                HPFI_CHASSIS_TYPE ct = new HPFI_CHASSIS_TYPE();

                ct.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_CHASSIS_TYPE));
                ct.chassistype = chassistype;

                int returnCode = DeviceSetChassisType(ref ct);
                if (returnCode != 0)
                {
                    Global.Log.Error("SetChassisType call failed");
                    Global.Log.Verbose("Return code: {0}", returnCode);
                    Global.Log.TraceOut("False");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Global.Log.Error("Ran into exception setting Chassis Type");
                Global.LogException(ex);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;

        }

        /// <summary>
        /// Follows the same sequence as SetChassisType: send the stored device identity again, then
        /// read the chassis type. The vid and pid parses also sit before the try, so unset or
        /// non-hex values throw to the caller. Without the get export it returns true and leaves
        /// chassistype as passed in.
        /// </summary>
        public override bool GetChassisType(ref int chassistype)
        {
            Global.Log.TraceIn();

            HPFI_DEVICEID deviceID = new HPFI_DEVICEID();
            deviceID.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
            if (DeviceSetDeviceID != null)
            {
                deviceID.vid = int.Parse(this.vid, NumberStyles.HexNumber);
                deviceID.pid = int.Parse(this.pid, NumberStyles.HexNumber);
                deviceID.uid = this.uid;
            }
            try
            {
                // As in SetChassisType, this call's return code is dropped; only the chassis
                // call's code decides the result.
                DeviceSetDeviceID?.Invoke(ref deviceID);

                if (DeviceGetChassisType == null)
                {
                    Global.Log.TraceOut("True");
                    return true;
                }

                HPFI_CHASSIS_TYPE ct = new HPFI_CHASSIS_TYPE();

                ct.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_CHASSIS_TYPE));

                int returnCode = DeviceGetChassisType(ref ct);
                if (returnCode != 0)
                {
                    Global.Log.Error("GetChassisType call failed");
                    Global.Log.Verbose("Return code: {0}", returnCode);
                    Global.Log.TraceOut("False");
                    return false;
                }

                // chassistype is written only after a zero return code, so on failure the caller's
                // value is left untouched.
                chassistype = ct.chassistype;
            }
            catch (Exception ex)
            {
                Global.Log.Error("Ran into exception getting Chassis Type");
                Global.LogException(ex);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;

        }

        /// <summary>
        /// Each delegate mirrors one export with the Cdecl convention and an int result. Every
        /// caller except the version check reads that result as 0 for success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_InterfaceVersion();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_DeviceReset();

        /// <summary>
        /// The get and set package-version exports share one struct; the getter expects the native
        /// side to fill major through revision.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetPackageVersion(ref HPFI_PACKAGE_VERSION pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_SetPackageVersion(ref HPFI_PACKAGE_VERSION pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_CheckUpdateCapacity(ref HPFI_UPDATE_CAPACITY pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_SetDeviceID(ref HPFI_DEVICEID pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetSerialNumber(ref HPFI_SERIAL_NUMBER pv);

        /// <summary>
        /// Declared with the serial-number struct; Load reads only SN_H and SN_M from it to build
        /// the MAC address.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetMACAddress(ref HPFI_SERIAL_NUMBER pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_SetPowerSensitivity(ref HPFI_POWER_SENSITIVITY pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_SetChassisType(ref HPFI_CHASSIS_TYPE pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetChassisType(ref HPFI_CHASSIS_TYPE pv);

        /// <summary>
        /// Each struct starts with a pointer-sized size field and uses Pack = 1, so no padding sits
        /// between fields and the layout must match the native definition byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_PACKAGE_VERSION
        {
            public UIntPtr size;
            public int major;
            public int minor;
            public int build;
            public int revision;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_POWER_SENSITIVITY
        {
            public UIntPtr size;
            public int powersensitivity;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_UPDATE_CAPACITY
        {
            public UIntPtr size;
            public int success;
            public int errnumber;
            public int reserve1;
            public int reserve2;
        }

        /// <summary>
        /// uid is an inline fixed buffer of 64 characters, marshalled with the struct's default
        /// ANSI character set, so a longer UID is cut to fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_DEVICEID
        {
            public UIntPtr size;
            public int vid;
            public int pid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string uid;
        }

        /// <summary>
        /// psntostring reads ten bytes from these three ints: the low two of SN_H and all four of
        /// SN_M and SN_L. The MAC path uses only SN_H and SN_M.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_SERIAL_NUMBER
        {
            public UIntPtr size;
            public int SN_H;
            public int SN_M;
            public int SN_L;
        }

        /// <summary>
        /// Shared by the get and set chassis exports; the getter returns its value in chassistype.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_CHASSIS_TYPE
        {
            public UIntPtr size;
            public int chassistype;
        }
    }
}
