/*
 * Declares the vendor update DLL's cdecl exports and the pieces around them: the plug-in's folder,
 * the XML settings the DLL is started with, and an Authenticode check of a file. DllImport loads
 * DllName at the first call to any of its externs, so a check of the GetUpdateDllPath file only
 * counts if it runs before that first call. IsTrusted accepts a file only when WinVerifyTrust
 * passes and the signer's subject also holds the Certificatename resource.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace CyDockInstallerDll
{
    /// <summary>
    /// One component's version; a field of -1 is not set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct CyDockDevVersion
    {
        /// <summary>
        /// Four Int32s at Pack = 1 make a 16-byte block with no padding, so the field order must
        /// match the DLL's own struct.
        /// </summary>
        public Int32 version1;
        public Int32 version2;
        public Int32 version3;
        public Int32 version4;
    }

    /// <summary>
    /// The vendor's update DLL. Every call returns 0 on success, else an error code.
    /// </summary>
    static class CyDllApis
    {
        public const string DllName = "HPCyDockUpdate.dll";

        /// <summary>
        /// Strings reach the callback as Ansi text. The DLL keeps only a function pointer, so the
        /// delegate passed to DockToolInitiallize must stay referenced for as long as the DLL may
        /// log.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void LogCallback(String message);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte DockToolInitiallize(Int32 reEnumTimeout, Int32 logOption, LogCallback callback, Int32 rescanPeriod);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte DockToolDeinitiallize(Int32 reserved, bool releaseAll);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern Byte DockToolLoadFile(String imagePath);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte DockToolGetPackageversion(out CyDockVersion dockVer);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte DockToolOpenDevice(UInt16 vid, UInt16 pid);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte DockToolGetInstalledversion(out CyDockVersion dockVer);

        /// <summary>
        /// With no MarshalAs, each bool goes out as a 4-byte Win32 BOOL: 1 for true, 0 for false.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte DockToolInstall(bool force, bool stage);
    }

    /// <summary>
    /// The files of the plug-in's folder.
    /// </summary>
    class CyFileManager
    {
        /// <summary>
        /// Computed once, on first use of the class: the directory of the loaded assembly file,
        /// which every path below is based on.
        /// </summary>
        public static readonly string PluginFolder = Path.GetDirectoryName(typeof(CyFileManager).Assembly.Location);

        public String GetConfigPath() { return Path.Combine(PluginFolder, Properties.Resources.ConfigXmlName); }

        public String GetUpdateDllPath() { return Path.Combine(PluginFolder, CyDllApis.DllName); }

        /// <summary>
        /// Path.Combine returns imageFile unchanged when it is rooted, so an absolute path ignores
        /// PluginFolder while a.img becomes PluginFolder\a.img.
        /// </summary>
        public String GetImageFullPath(String imageFile) { return Path.Combine(PluginFolder, imageFile); }
    }

    /// <summary>
    /// UpdateConfig.xml: the settings the vendor DLL is started and called with.
    /// </summary>
    [XmlRoot("UpdateConfig")]
    public class DockUpdateConfigXml
    {
        /// <summary>
        /// XmlSerializer maps each public field to a child element of the same name; a missing
        /// element leaves its default of 0, false or null.
        /// </summary>
        public Int32 re_enum_timeout;
        public Int32 rescan_period;
        public bool log;
        public String filepath;
        public String vid;
        public String pid;

        public Int32 GetLogOption() { return log ? 1 : 0; }

        /// <summary>
        /// Parses vid as hex: "1A2B" gives 6699. A value above FFFF throws OverflowException, and
        /// non-hex text throws FormatException.
        /// </summary>
        public UInt16 GetVid() { return Convert.ToUInt16(vid, 16); }

        public UInt16 GetPid() { return Convert.ToUInt16(pid, 16); }
    }

    static class DockUpdateConfigXmlFactory
    {
        public static DockUpdateConfigXml LoadXml(String path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                // A missing file throws from StreamReader, and malformed XML throws
                // InvalidOperationException from Deserialize; neither is caught here.
                return (DockUpdateConfigXml)new XmlSerializer(typeof(DockUpdateConfigXml)).Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// Windows' Authenticode check of a file, then its signer's name.
    /// </summary>
    static class CySignatureVerification
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public UInt32 cbStruct;
            public String pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public UInt32 cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public UiChoice dwUIChoice;
            public RevocationCheckFlags fdwRevocationChecks;
            public UnionChoice dwUnionChoice;
            public IntPtr pFile;
            public StateAction dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public TrustProviderFlags dwProvFlags;
            public UIContext dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

        public static bool IsTrusted(String path)
        {
            CyDeviceLoader.WriteLog(Properties.Resources.VerifyingMessage);
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO { cbStruct = (UInt32)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                // fDeleteOld is false because the block is fresh from AllocHGlobal; this copies
                // the path into a native string that pFile now points to.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (UInt32)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = UiChoice.NoUI,
                    fdwRevocationChecks = RevocationCheckFlags.WholeChain,
                    dwUnionChoice = UnionChoice.File,
                    pFile = pFile,
                    dwStateAction = StateAction.Verify,
                    dwProvFlags = TrustProviderFlags.RevocationCheckChain,
                    dwUIContext = UIContext.Execute
                };
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // 0 means the signature and chain verified, with revocation checked over the whole
                // chain; any other value is a failure code, logged below as eight hex digits.
                Int32 result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                // Verify leaves state data in hWVTStateData, and the Close call releases it. It
                // runs before the result is checked, so it also runs on failure.
                data.dwStateAction = StateAction.Close;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                if (result != 0)
                {
                    CyDeviceLoader.WriteLog(Properties.Resources.DigitalVerificationFailed + " (0x" + result.ToString("X8") + ")");
                    return false;
                }
            }
            finally
            {
                // Frees the native copy of pcwszFilePath made by StructureToPtr, then the block
                // itself, on both the trusted path and the failed one.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
            }

            // The file must be signed by the vendor's updater certificate.
            if (!X509Certificate.CreateFromSignedFile(path).Subject.Contains(Properties.Resources.Certificatename))
            {
                // Reached when the chain verified but the signer's subject does not contain the
                // Certificatename resource as a case-sensitive substring.
                CyDeviceLoader.WriteLog(Properties.Resources.NoCertificate);
                return false;
            }
            return true;
        }
    }
}
