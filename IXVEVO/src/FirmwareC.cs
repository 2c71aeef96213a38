/*
 * Wraps a native plug-in DLL: Load binds its five HPFI_ exports by name to cdecl delegates. The
 * read, install and stage overrides call those delegates through FirmwareCSharp.Call, which adds a
 * timeout and turns a throw into a failed info. Reads pass a size-stamped HPFI_FIRMWARE_INFO and
 * copy its fields into the base class's FirmwareInfo properties. Load must succeed before any
 * other member is called, because the delegates are null until then.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using IXVEVO.FirmwareInstaller;

namespace IXVEVO
{
    /// <summary>
    /// A native plug-in. Every export is cdecl and returns an HPFI_RESULT, 0 being success.
    /// </summary>
    public class FirmwareC : IFirmware
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_InterfaceVersion();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetFirmwareInfo(ref HPFI_FIRMWARE_INFO info);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_InstallFirmware(int force);

        /// <summary>
        /// Pack = 1 with a pointer-sized size field first, like the device helper structs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct HPFI_FIRMWARE_INFO
        {
            /// <summary>
            /// Pack = 1 leaves no padding. In a 64-bit process size takes 8 bytes, the four ints 16
            /// and name 64 Ansi chars, 88 bytes in all; a 32-bit process gives 84.
            /// </summary>
            public UIntPtr size;
            public int major;
            public int minor;
            public int build;
            public int revision;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string name;
        }

        private HPFI_GetFirmwareInfo GetPackagedInfo;
        private HPFI_GetFirmwareInfo GetInstalledInfo;
        private HPFI_InstallFirmware InstallFirmware;
        private HPFI_InstallFirmware StageFirmware;

        public FirmwareC(FirmwareDll dll)
            : base(dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate, dll.PNPDeviceID)
        {
        }

        /// <summary>
        /// False for a file that does not load or lacks one of the five exports.
        /// </summary>
        public bool Load(string path)
        {
            Global.Log.TraceIn();

            IntPtr library = File.Exists(path) ? NativeMethods.LoadLibrary(path) : IntPtr.Zero;
            if (library == IntPtr.Zero)
            {
                Global.Log.Error("Failed to load {0}. Win32Error={1}", path, Marshal.GetLastWin32Error());
                Global.Log.TraceOut("False");
                return false;
            }

            HPFI_InterfaceVersion interfaceVersion = Bind<HPFI_InterfaceVersion>(library, "HPFI_InterfaceVersion");
            GetPackagedInfo = Bind<HPFI_GetFirmwareInfo>(library, "HPFI_GetPackagedFirmwareInfo");
            GetInstalledInfo = Bind<HPFI_GetFirmwareInfo>(library, "HPFI_GetInstalledFirmwareInfo");
            InstallFirmware = Bind<HPFI_InstallFirmware>(library, "HPFI_Install");
            StageFirmware = Bind<HPFI_InstallFirmware>(library, "HPFI_Stage");
            // All five exports are required, HPFI_Stage included. The interface version is only
            // logged, never compared.
            if (interfaceVersion == null || GetPackagedInfo == null || GetInstalledInfo == null || InstallFirmware == null || StageFirmware == null)
            {
                Global.Log.Error("{0} lacks an HPFI_ export", path);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.Verbose("Interface version {0}", interfaceVersion());
            Global.Log.TraceOut("True");
            return true;
        }

        private static T Bind<T>(IntPtr library, string name) where T : Delegate
        {
            IntPtr procAddr = NativeMethods.GetProcAddress(library, name);
            // GetProcAddress returns zero for a missing name, and Bind turns that into null for
            // the check in Load.
            return procAddr == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(procAddr);
        }

        public override void ReadPackagedFirmwareInfo() { PackagedFirmwareInfo = Read(GetPackagedInfo); }

        /// <summary>
        /// The native exports take no option, so the option is dropped and the plain read runs.
        /// </summary>
        public override void ReadPackagedFirmwareInfo(FirmwareOption option) { ReadPackagedFirmwareInfo(); }

        public override void ReadInstalledFirmwareInfo() { InstalledFirmwareInfo = Read(GetInstalledInfo); }

        public override void ReadInstalledFirmwareInfo(FirmwareOption option) { ReadInstalledFirmwareInfo(); }

        public override void Install(bool bForce) { InstallResultFirmwareInfo = Run(InstallFirmware, bForce); }

        public override void Stage(bool bForce) { InstallResultFirmwareInfo = Run(StageFirmware, bForce); }

        /// <summary>
        /// option.stage picks the Stage export over Install; option.PNPDeviceID is not passed on.
        /// </summary>
        public override void Install(FirmwareOption option) { InstallResultFirmwareInfo = Run(option.stage ? StageFirmware : InstallFirmware, option.force); }

        private FirmwareInfo Read(HPFI_GetFirmwareInfo read)
        {
            HPFI_FIRMWARE_INFO info = new HPFI_FIRMWARE_INFO();
            // size is set to the managed struct size before the call: 88 bytes in a 64-bit
            // process.
            info.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO));
            FirmwareInfo fi = FirmwareCSharp.Call(() =>
            {
                // info is captured by the lambda and passed by ref, so the plug-in writes into it
                // on the worker thread.
                HPFI_RESULT result = (HPFI_RESULT)read(ref info);
                // Version is set only on SUCCESS, so a failed read leaves a null version, which
                // the row shows as not applicable. Name falls back to the struct's name when
                // DisplayName is empty.
                return new FirmwareInfo
                {
                    Name = string.IsNullOrEmpty(DisplayName) ? info.name : DisplayName,
                    Result = result,
                    Version = result == HPFI_RESULT.SUCCESS ? new FirmwareVersion(info.major, info.minor, info.build, info.revision) : null
                };
            }, TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO, HPFI_RESULT.TIMEOUT);
            LogFirmwareInfo(fi);
            return fi;
        }

        private FirmwareInfo Run(HPFI_InstallFirmware install, bool force)
        {
            // force reaches the export as 1 or 0. A timeout gives INSTALL_TIMEOUT, not the TIMEOUT
            // the reads use.
            FirmwareInfo fi = FirmwareCSharp.Call(() => new FirmwareInfo { Name = DisplayName, Result = (HPFI_RESULT)install(force ? 1 : 0) },
                TIMEOUT_MINUTES_INSTALL, HPFI_RESULT.INSTALL_TIMEOUT);
            LogFirmwareInfo(fi);
            return fi;
        }
    }
}
