/*
 * Wraps a native firmware plug-in DLL behind the IDevice operations. Load must run first and
 * return true: it loads the DLL, checks its interface version and binds each export into a
 * delegate field. Along the way it pushes the device identity to the plug-in and writes the serial
 * number and MAC address back into the DeviceDll. Each other method fills a struct whose first
 * field is its own size, calls the matching delegate, and treats a nonzero return as failure. When
 * an optional export is absent, the method that needs it returns true without calling anything.
 */
using System;
using System.Runtime.InteropServices;
using IXVEVO.FirmwareInstaller;
using System.Globalization;

namespace IXVEVO
{
    public class DeviceC : IDevice
    {
        /// <summary>
        /// Load returns false for any plug-in whose HPFI_InterfaceVersion reports a value other
        /// than this one.
        /// </summary>
        private const int INTERFACE_VERSION = 1;

        /// <summary>
        /// Every struct here starts with a pointer-sized size field, followed by ints with no
        /// padding because of Pack = 1. This one is 4 + 16 = 20 bytes in a 32-bit process and 8 +
        /// 16 = 24 bytes in a 64-bit one, which is why callers fill size from Marshal.SizeOf rather
        /// than a constant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_PACKAGE_VERSION
        {
            public UIntPtr size;
            public int major;
            public int minor;
            public int build;
            public int revision;
        };

        /// <summary>
        /// SetPowerSensitivity fills powersensitivity from the Major part of a Version.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_POWER_SENSITIVITY
        {
            public UIntPtr size;
            public int powersensitivity;
        };

        /// <summary>
        /// CheckUpdateCapacity copies these four ints, in order, into the Major, Minor, Build and
        /// Revision parts of a Version.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_UPDATE_CAPACITY
        {
            public UIntPtr size;
            public int success;
            public int errnumber;
            public int reserve1;
            public int reserve2;
        };

        /// <summary>
        /// Carries the vid and pid parsed from hex strings and the uid string. Load and the chassis
        /// methods send it to the plug-in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_DEVICEID
        {
            public UIntPtr size;
            public int vid;
            public int pid;
            /// <summary>
            /// The uid is marshalled as a fixed 64-character buffer inline in the struct, not as a
            /// pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string uid;
        };

        /// <summary>
        /// All exports use the cdecl convention and return an int, and every caller here treats 0
        /// as success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_InterfaceVersion();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_DeviceReset();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetPackageVersion(ref HPFI_PACKAGE_VERSION pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_SetPackageVersion(ref HPFI_PACKAGE_VERSION pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_CheckUpdateCapacity(ref HPFI_UPDATE_CAPACITY pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_SetDeviceID(ref HPFI_DEVICEID pv);

        /// <summary>
        /// The serial-number and MAC exports both use this three-int layout. psntostring and the
        /// MAC formatting in Load each decode it in their own way.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_SERIAL_NUMBER
        {
            public UIntPtr size;
            public int SN_H;
            public int SN_M;
            public int SN_L;
        };

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetSerialNumber(ref HPFI_SERIAL_NUMBER pv);

        /// <summary>
        /// Shares HPFI_SERIAL_NUMBER with the serial-number export. Load reads only SN_H and SN_M
        /// from it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetMACAddress(ref HPFI_SERIAL_NUMBER pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_SetPowerSensitivity(ref HPFI_POWER_SENSITIVITY pv);

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_CHASSIS_TYPE
        {
            public UIntPtr size;
            public int chassistype;
        };

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_SetChassisType(ref HPFI_CHASSIS_TYPE pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetChassisType(ref HPFI_CHASSIS_TYPE pv);

        /// <summary>
        /// Module handle returned by LoadLibrary, used for every GetProcAddress lookup in Load.
        /// </summary>
        IntPtr Library;
        /// <summary>
        /// These delegates are set by Load. After a successful Load the first five are non-null,
        /// and the rest may stay null when the plug-in lacks the export.
        /// </summary>
        HPFI_InterfaceVersion InterfaceVersion;
        HPFI_DeviceReset DeviceReset;
        HPFI_GetPackageVersion DeviceGetPackageVersion;
        HPFI_SetPackageVersion DeviceSetPackageVersion;
        HPFI_CheckUpdateCapacity DeviceCheckUpdateCapacity;
        HPFI_SetDeviceID DeviceSetDeviceID;
        HPFI_GetSerialNumber DeviceGetSerialNumber;
        HPFI_GetMACAddress DeviceGetMACAddress;
        HPFI_SetPowerSensitivity DeviceSetPowerSensitivity;
        HPFI_SetChassisType DeviceSetChassisType;
        HPFI_GetChassisType DeviceGetChassisType;

        /// <summary>
        /// Binds the plug-in's exports in order and returns false at the first missing mandatory
        /// one (interface version, reset, get/set package version, check update capacity), or at an
        /// interface version other than INTERFACE_VERSION, leaving every later delegate null. Optional exports only log a warning, and the methods that use
        /// them treat a null delegate as "not supported".
        /// </summary>
        public bool Load(DeviceDll deviceDll)
        {
            Global.Log.TraceIn();

            Global.Log.Verbose("Loading DLL {0}", deviceDll);

            // Load the dll library
            Library = NativeMethods.LoadLibrary(deviceDll.DevicePath);
            // A zero handle means the DLL could not be loaded, so no export lookup is attempted.
            if (Library == IntPtr.Zero)
            {
                // The Win32 error is read before anything else runs, so the logged code belongs to
                // the failed call.
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to load {0}. Win32Error={1}", deviceDll, native_error);
                Global.Log.TraceOut("False");
                return false;
            }

            // InterfaceVersion is mandatory
            IntPtr pHPFI_InterfaceVersion = NativeMethods.GetProcAddress(Library, "HPFI_InterfaceVersion");
            if (pHPFI_InterfaceVersion == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get HPFI_InterfaceVersion proc address for {0}. Win32Error={1}", deviceDll, native_error);
                Global.Log.TraceOut("False");
                return false;
            }
            InterfaceVersion = (HPFI_InterfaceVersion)Marshal.GetDelegateForFunctionPointer(pHPFI_InterfaceVersion, typeof(HPFI_InterfaceVersion));
            if (InterfaceVersion == null)
            {
                Global.Log.Error("Failed to get HPFI_InterfaceVersion function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }
            // This is the first call into plug-in code. A mismatch stops Load before any
            // device-specific export is bound.
            if (InterfaceVersion() != INTERFACE_VERSION)
            {
                Global.Log.Error("HPFI_InterfaceVersion of {0} is not {1}", deviceDll, INTERFACE_VERSION);
                Global.Log.TraceOut("False");
                return false;
            }


            // DeviceReset is mandatory
            IntPtr pHPFI_DeviceReset = NativeMethods.GetProcAddress(Library, "HPFI_DeviceReset");
            if (pHPFI_DeviceReset == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get HPFI_DeviceReset proc address for {0}. Win32Error={1}", deviceDll, native_error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceReset = (HPFI_DeviceReset)Marshal.GetDelegateForFunctionPointer(pHPFI_DeviceReset, typeof(HPFI_DeviceReset));
            if (DeviceReset == null)
            {
                Global.Log.Error("Failed to get HPFI_DeviceReset function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }

            // HPFI_GetPackageVersion (mandatory)
            IntPtr pHPFI_GetPackageVersion = NativeMethods.GetProcAddress(Library, "HPFI_GetPackageVersion");
            if (pHPFI_GetPackageVersion == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get HPFI_GetPackageVersion proc address for {0}. Win32Error={1}", deviceDll, native_error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceGetPackageVersion = (HPFI_GetPackageVersion)Marshal.GetDelegateForFunctionPointer(pHPFI_GetPackageVersion, typeof(HPFI_GetPackageVersion));
            if (DeviceGetPackageVersion == null)
            {
                Global.Log.Error("Failed to get HPFI_GetPackageVersion function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }

            // HPFI_SetPackageVersion (mandatory)
            IntPtr pHPFI_SetPackageVersion = NativeMethods.GetProcAddress(Library, "HPFI_SetPackageVersion");
            if (pHPFI_SetPackageVersion == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get HPFI_SetPackageVersion proc address for {0}. Win32Error={1}", deviceDll, native_error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceSetPackageVersion = (HPFI_SetPackageVersion)Marshal.GetDelegateForFunctionPointer(pHPFI_SetPackageVersion, typeof(HPFI_SetPackageVersion));
            if (DeviceSetPackageVersion == null)
            {
                Global.Log.Error("Failed to get HPFI_SetPackageVersion function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }

            // HPFI_CheckUpdateCapacity (mandatory)
            IntPtr pHPFI_CheckUpdateCapacity = NativeMethods.GetProcAddress(Library, "HPFI_CheckUpdateCapacity");
            // Although logged as a warning, a missing CheckUpdateCapacity export still makes Load
            // return false.
            if (pHPFI_CheckUpdateCapacity == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get HPFI_CheckUpdateCapacity proc address for {0}. Win32Error={1}", deviceDll, native_error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceCheckUpdateCapacity = (HPFI_CheckUpdateCapacity)Marshal.GetDelegateForFunctionPointer(pHPFI_CheckUpdateCapacity, typeof(HPFI_CheckUpdateCapacity));
            if (DeviceCheckUpdateCapacity == null)
            {
                Global.Log.Warning("Failed to get HPFI_CheckUpdateCapacity function pointer for {0}", deviceDll);
                Global.Log.TraceOut("False");
                return false;
            }

            // HPFI_SetDeviceID (not mandatory)
            IntPtr pHPFI_SetDeviceID = NativeMethods.GetProcAddress(Library, "HPFI_SetDeviceID");
            if (pHPFI_SetDeviceID == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get HPFI_SetDeviceID proc address for {0}. Win32Error={1}", deviceDll, native_error);
            }
            else
            {
                DeviceSetDeviceID = (HPFI_SetDeviceID)Marshal.GetDelegateForFunctionPointer(pHPFI_SetDeviceID, typeof(HPFI_SetDeviceID));
                if (DeviceSetDeviceID != null)
                {
                    // set device id using vid, pid, uid from device_mapping
                    HPFI_DEVICEID did = default(HPFI_DEVICEID);
                    did.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
                    // Vid and pid are hex text, so "03F0" parses to 1008. A string that is not hex
                    // makes Int32.Parse throw, and that exception leaves Load.
                    did.vid = Int32.Parse(deviceDll.DeviceVID, NumberStyles.HexNumber);
                    did.pid = Int32.Parse(deviceDll.DevicePID, NumberStyles.HexNumber);
                    did.uid = deviceDll.DeviceUID;
                    // The plug-in's return code is ignored, and Load continues either way.
                    DeviceSetDeviceID(ref did);

                    // set the vid, pid, uid to device instance
                    this.uid = deviceDll.DeviceUID;
                    this.vid = deviceDll.DeviceVID;
                    this.pid = deviceDll.DevicePID;
                }
            }

            // HPFI_GetSerialNumber (not mandatory)
            IntPtr pHPFI_GetSerialNumber = NativeMethods.GetProcAddress(Library, "HPFI_GetSerialNumber");
            if (pHPFI_GetSerialNumber == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get pHPFI_GetSerialNumber proc address for {0}. Win32Error={1}", deviceDll, native_error);
            }
            else
            {
                // The delegate is invoked without a null check. The int it returns is ignored, so
                // the serial number is taken from whatever the struct holds afterwards.
                DeviceGetSerialNumber = (HPFI_GetSerialNumber)Marshal.GetDelegateForFunctionPointer(pHPFI_GetSerialNumber, typeof(HPFI_GetSerialNumber));

                // default() zeroes the fields, so a plug-in that writes nothing yields a serial
                // number of ten '\0' characters.
                HPFI_SERIAL_NUMBER psn = default(HPFI_SERIAL_NUMBER);
                psn.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_SERIAL_NUMBER));
                DeviceGetSerialNumber(ref psn);

                deviceDll.DeviceSerialNumber = psntostring(psn);
            }

            // When this export is missing, nothing is logged and DeviceMACAddress is left
            // untouched.
            IntPtr pHPFI_GetMACAddress = NativeMethods.GetProcAddress(Library, "HPFI_GetMACAddress");
            if (pHPFI_GetMACAddress == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
            }
            else
            {
                DeviceGetMACAddress = (HPFI_GetMACAddress)Marshal.GetDelegateForFunctionPointer(pHPFI_GetMACAddress, typeof(HPFI_GetMACAddress));

                HPFI_SERIAL_NUMBER psn = default(HPFI_SERIAL_NUMBER);
                psn.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_SERIAL_NUMBER));
                // Any nonzero return stores the literal "N/A" instead of an address.
                if (DeviceGetMACAddress(ref psn) != 0)
                {
                    deviceDll.DeviceMACAddress = "N/A";
                }
                else
                {
                    // SN_H gives four hex digits and SN_M gives eight, for twelve in all. For
                    // example, SN_H = 0x1A2B and SN_M = 0x3C4D5E6F give "1a2b3c4d5e6f". The layout
                    // assumes SN_H fits in 16 bits, because only the first twelve digits are used
                    // below.
                    string value = Convert.ToString(psn.SN_H, 16).PadLeft(4, '0') + Convert.ToString(psn.SN_M, 16).PadLeft(8, '0');

                    // Splits the twelve digits into six pairs, so "1a2b3c4d5e6f" becomes
                    // "1a:2b:3c:4d:5e:6f".
                    value = value.Substring(0, 2) + ":"
                                        + value.Substring(2, 2) + ":"
                                        + value.Substring(4, 2) + ":"
                                        + value.Substring(6, 2) + ":"
                                        + value.Substring(8, 2) + ":"
                                        + value.Substring(10, 2);

                    // Convert.ToString emits lowercase hex, so the address is uppercased to
                    // "1A:2B:3C:4D:5E:6F".
                    value = value.ToUpper();

                    deviceDll.DeviceMACAddress = value;
                }
            }

            // HPFI_SetPowerSensitivity (not mandatory)
            IntPtr pHPFI_SetPowerSensitivity = NativeMethods.GetProcAddress(Library, "HPFI_SetPowerSensitivity");
            if (pHPFI_SetPowerSensitivity == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pHPFI_SetPowerSensitivity proc address for {0}.", deviceDll);
            }
            else
            {
                // A null result only logs a warning. SetPowerSensitivity then sees null and skips
                // the call.
                DeviceSetPowerSensitivity = (HPFI_SetPowerSensitivity)Marshal.GetDelegateForFunctionPointer(pHPFI_SetPowerSensitivity, typeof(HPFI_SetPowerSensitivity));
                if (DeviceSetPowerSensitivity == null)
                {
                    Global.Log.Warning("Not support HPFI_SetPowerSensitivity function pointer for {0}", deviceDll);
                }
            }

            // HPFI_SetChassisType (not mandatory)
            IntPtr pHPFI_SetChassisType = NativeMethods.GetProcAddress(Library, "HPFI_SetChassisType");
            if (pHPFI_SetChassisType == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pHPFI_SetChassisType proc address for {0}.", deviceDll);
            }
            else
            {
                // A null here is only logged. SetChassisType then returns true without calling the
                // plug-in.
                DeviceSetChassisType = (HPFI_SetChassisType)Marshal.GetDelegateForFunctionPointer(pHPFI_SetChassisType, typeof(HPFI_SetChassisType));
                if (DeviceSetChassisType == null)
                {
                    Global.Log.Warning("Not support HPFI_SetChassisType function pointer for {0}", deviceDll);
                }
            }

            // HPFI_GetChassisType (not mandatory). When it is absent, GetChassisType returns true
            // and leaves its argument unchanged.
            IntPtr pHPFI_GetChassisType = NativeMethods.GetProcAddress(Library, "HPFI_GetChassisType");
            if (pHPFI_GetChassisType == IntPtr.Zero)
            {
                int native_error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pHPFI_GetChassisType proc address for {0}.", deviceDll);
            }
            else
            {
                DeviceGetChassisType = (HPFI_GetChassisType)Marshal.GetDelegateForFunctionPointer(pHPFI_GetChassisType, typeof(HPFI_GetChassisType));
                if (DeviceGetChassisType == null)
                {
                    Global.Log.Warning("Not support HPFI_GetChassisType function pointer for {0}", deviceDll);
                }
            }

            // Loaded device interface library
            Global.Log.TraceOut("True");
            // Reaching here means all five mandatory delegates are bound, whatever happened with
            // the optional ones.
            return true;
        }

        /// <summary>
        /// Builds a ten-character string, one character per byte, most significant byte first. The
        /// characters come from the low two bytes of SN_H, then all four bytes of SN_M, then all
        /// four of SN_L. The upper two bytes of SN_H are dropped.
        /// </summary>
        private string psntostring(HPFI_SERIAL_NUMBER psn)
        {
            string psnStr = "";
            // For example, SN_H = 0x4142 gives 'A' then 'B'.
            psnStr += Convert.ToChar((psn.SN_H & 0xFF00) >> 8);
            psnStr += Convert.ToChar(psn.SN_H & 0xFF);
            // The mask 0xFF000000 is a uint, so the int is widened to long before the AND. A
            // negative SN_M therefore still yields a byte value from 0 to 255 after the shift.
            psnStr += Convert.ToChar((psn.SN_M & 0xFF000000) >> 24);
            psnStr += Convert.ToChar((psn.SN_M & 0xFF0000) >> 16);
            psnStr += Convert.ToChar((psn.SN_M & 0xFF00) >> 8);
            psnStr += Convert.ToChar(psn.SN_M & 0xFF);
            psnStr += Convert.ToChar((psn.SN_L & 0xFF000000) >> 24);
            psnStr += Convert.ToChar((psn.SN_L & 0xFF0000) >> 16);
            psnStr += Convert.ToChar((psn.SN_L & 0xFF00) >> 8);
            psnStr += Convert.ToChar(psn.SN_L & 0xFF);

            return psnStr;
        }

        /// <summary>
        /// Passes through the plug-in's reset export and maps a nonzero return code to false.
        /// </summary>
        public override bool Reset()
        {
            Global.Log.TraceIn();

            // DeviceReset is called without a null check, so this relies on a prior successful
            // Load.
            int result = DeviceReset();
            if (result != 0)
            {
                Global.Log.Error("Reset call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Sends all four parts of v to the plug-in's set-package-version export.
        /// </summary>
        public override bool SetPackageVersion(Version v)
        {
            Global.Log.TraceIn();

            HPFI_PACKAGE_VERSION pkgVersion = default(HPFI_PACKAGE_VERSION);
            pkgVersion.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_PACKAGE_VERSION));
            // A Version built from only two or three parts reports -1 for the missing Build or
            // Revision. That -1 is passed to the plug-in unchanged.
            pkgVersion.major = v.Major;
            pkgVersion.minor = v.Minor;
            pkgVersion.build = v.Build;
            pkgVersion.revision = v.Revision;
            int result = DeviceSetPackageVersion(ref pkgVersion);
            if (result != 0)
            {
                Global.Log.Error("SetPackageVersion call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Only v.Major is used, as the sensitivity value. The Minor, Build and Revision parts are
        /// ignored.
        /// </summary>
        public override bool SetPowerSensitivity(Version v)
        {
            Global.Log.TraceIn();

            // A plug-in without this export is treated as success, not as an error.
            if (DeviceSetPowerSensitivity == null)
            {
                Global.Log.TraceOut("True");
                return true;
            }

            HPFI_POWER_SENSITIVITY power = default(HPFI_POWER_SENSITIVITY);
            power.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_POWER_SENSITIVITY));
            power.powersensitivity = v.Major;

            int result = DeviceSetPowerSensitivity(ref power);
            if (result != 0)
            {
                Global.Log.Error("SetPowerSensitivity call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Reads the package version from the plug-in. On success it replaces v; on failure it
        /// leaves v unchanged and returns false.
        /// </summary>
        public override bool GetPackageVersion(ref Version v)
        {
            Global.Log.TraceIn();

            HPFI_PACKAGE_VERSION pkgVersion = default(HPFI_PACKAGE_VERSION);
            pkgVersion.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_PACKAGE_VERSION));
            // A nonzero return code stops here, before v is touched.
            int result = DeviceGetPackageVersion(ref pkgVersion);
            if (result != 0)
            {
                Global.Log.Error("GetPackageVersion call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }

            try
            {
                // The Version constructor throws for any negative component. A plug-in reporting,
                // say, build = -1 is therefore reported as an invalid version rather than stored
                // in v.
                v = new Version(pkgVersion.major, pkgVersion.minor, pkgVersion.build, pkgVersion.revision);
            }
            catch (Exception)
            {
                Global.Log.Error("Received version invalid");
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.Verbose("Received version: {0}", v.ToString());
            Global.Log.TraceOut("True");
            return true;
        }

        public override bool CheckUpdateCapacity(ref Version v)
        {
            Global.Log.TraceIn();

            HPFI_UPDATE_CAPACITY capacity = default(HPFI_UPDATE_CAPACITY);
            capacity.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_UPDATE_CAPACITY));
            // The return code is checked only after v is built. So v is overwritten even when the
            // call fails, and the caller can still read errnumber from v.Minor.
            int result = DeviceCheckUpdateCapacity(ref capacity);
            try
            {
                // A negative value in any field makes the constructor throw. The method then
                // returns false with v unchanged, before the return code is examined.
                v = new Version(capacity.success, capacity.errnumber, capacity.reserve1, capacity.reserve2);
            }
            catch (Exception)
            {
                Global.Log.Error("Received version invalid");
                Global.Log.TraceOut("False");
                return false;
            }
            if (result != 0)
            {
                Global.Log.Error("CheckUpdateCapacity call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.Verbose("Received version: {0}", v.ToString());
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Writes the chassis type through the plug-in. When the plug-in lacks the set export it
        /// does nothing and returns true.
        /// </summary>
        public override bool SetChassisType(int chassistype)
        {
            Global.Log.TraceIn();

            // Before the chassis call, the identity stored by Load is sent again through
            // HPFI_SetDeviceID, and its result is ignored. This branch only runs when Load bound
            // SetDeviceID, and that is also when vid, pid and uid were assigned, so the same hex
            // strings are parsed again.
            if (DeviceSetDeviceID != null)
            {
                HPFI_DEVICEID did = default(HPFI_DEVICEID);
                did.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
                did.vid = Int32.Parse(vid, NumberStyles.HexNumber);
                did.pid = Int32.Parse(pid, NumberStyles.HexNumber);
                did.uid = uid;
                DeviceSetDeviceID(ref did);
            }

            // The device ID is re-sent even when the chassis export is missing, and the method
            // still reports success.
            if (DeviceSetChassisType == null)
            {
                Global.Log.TraceOut("True");
                return true;
            }

            HPFI_CHASSIS_TYPE chassistype_device = default(HPFI_CHASSIS_TYPE);
            chassistype_device.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_CHASSIS_TYPE));
            chassistype_device.chassistype = chassistype;

            // The chassis value is passed through without range checks. Only a nonzero return code
            // makes the method return false.
            int result = DeviceSetChassisType(ref chassistype_device);
            if (result != 0)
            {
                Global.Log.Error("SetChassisType call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Reads the chassis type into the ref argument. The argument is written only when the
        /// export exists and returns 0.
        /// </summary>
        public override bool GetChassisType(ref int chassistype)
        {
            Global.Log.TraceIn();

            // As in SetChassisType, the stored identity is sent to the plug-in before the chassis
            // query.
            if (DeviceSetDeviceID != null)
            {
                HPFI_DEVICEID did = default(HPFI_DEVICEID);
                did.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
                did.vid = Int32.Parse(vid, NumberStyles.HexNumber);
                did.pid = Int32.Parse(pid, NumberStyles.HexNumber);
                did.uid = uid;
                DeviceSetDeviceID(ref did);
            }

            // A missing export returns true with chassistype unchanged, so callers cannot tell
            // this case apart from a successful read of the same value.
            if (DeviceGetChassisType == null)
            {
                Global.Log.TraceOut("True");
                return true;
            }

            HPFI_CHASSIS_TYPE chassistype_device = default(HPFI_CHASSIS_TYPE);
            chassistype_device.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_CHASSIS_TYPE));

            int result = DeviceGetChassisType(ref chassistype_device);
            if (result != 0)
            {
                Global.Log.Error("GetChassisType call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }

            // The value the plug-in wrote into the struct is copied out only after a zero return
            // code.
            chassistype = chassistype_device.chassistype;

            Global.Log.TraceOut("True");
            return true;
        }

    }
}
