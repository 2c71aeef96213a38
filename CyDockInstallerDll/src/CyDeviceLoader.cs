using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO;

namespace CyDockInstallerDll
{
    /// <summary>
    /// The plug-in the host loads: reads and installs the dock's firmware through the vendor's
    /// update DLL, once that DLL's signature is trusted.
    /// </summary>
    public class CyDeviceLoader : IFirmwareInstall20
    {
        private static readonly object logLock = new object();

        private readonly CyDockData m_dockData = new CyDockData();
        private CyDllInterface m_dllInterface;

        public FirmwareInfo PackagedFirmwareInfo()
        {
            return Run(dll =>
            {
                Byte exeCode = dll.ReadAllPackagedFirmwareInfo(out CyDockVersion dockVer);
                m_dockData.SetPackagedVersions(exeCode, dockVer);
                return m_dockData.Devices.FirstOrDefault()?.GetPackagedFwInfo() ?? m_dockData.GetDockInfo(true);
            });
        }

        public FirmwareInfo InstalledFirmwareInfo()
        {
            return Run(dll =>
            {
                Byte exeCode = dll.ReadAllInstalledFirmwareInfo(out CyDockVersion dockVer);
                m_dockData.SetInstalledVersions(exeCode, dockVer);
                return m_dockData.Devices.FirstOrDefault()?.GetInstalledFwInfo() ?? m_dockData.GetDockInfo(false);
            });
        }

        public FirmwareInfo Install() { return Install(false); }

        public FirmwareInfo Install(bool bForce = false) { return Install(bForce, false); }

        public FirmwareInfo Stage(bool bForce = false) { return Install(bForce, true); }

        private FirmwareInfo Install(bool force, bool stage)
        {
            return Run(dll =>
            {
                Byte exeCode = dll.InstallAll(out CyDockVersion dockVer, force, stage);
                m_dockData.SetInstalledVersions(exeCode, dockVer);
                return m_dockData.Devices.FirstOrDefault()?.GetInstalledFwInfo() ?? m_dockData.GetDockInfo(false);
            });
        }

        /// <summary>
        /// The vendor DLL is bound on first use; a failure the plug-in logs becomes a failed info.
        /// </summary>
        private FirmwareInfo Run(Func<CyDllInterface, FirmwareInfo> call)
        {
            FirmwareInfo info;
            try
            {
                if (m_dllInterface == null)
                {
                    m_dllInterface = new CyDllInterface(new CyFileManager());
                }
                info = call(m_dllInterface);
            }
            catch (CyExceptionToLogged ex)
            {
                WriteLog(ex.Message);
                info = new FirmwareInfo { Result = HPFI_RESULT.FAILED, ErrorMsg = ex.Message };
            }
            info.Name = Properties.Resources.GenericName;
            return info;
        }

        /// <summary>
        /// Appends a timestamped line to the day's log in the log folder beside the plug-in.
        /// </summary>
        public static void WriteLog(string message)
        {
            string dir = Path.Combine(CyFileManager.PluginFolder, Properties.Resources.LogDirectory);
            lock (logLock)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, Properties.Resources.LogFileName + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
                catch (Exception)
                {
                    // do not cause a failure because of logging
                }
            }
        }
    }

    /// <summary>
    /// The dock's components, one per version entry the vendor DLL reports, and the codes of the
    /// last packaged and installed reads.
    /// </summary>
    class CyDockData
    {
        private Byte m_packagedCode;
        private Byte m_installedCode;

        public List<CyDeviceData> Devices { get; } = new List<CyDeviceData>();

        public void SetPackagedVersions(Byte exeCode, CyDockVersion dockVer)
        {
            m_packagedCode = exeCode;
            foreach (var (index, devVer) in Entries(dockVer))
            {
                Device(index).SetPackagedFwVersion(devVer);
            }
        }

        public void SetInstalledVersions(Byte exeCode, CyDockVersion dockVer)
        {
            m_installedCode = exeCode;
            foreach (var (index, devVer) in Entries(dockVer))
            {
                Device(index).SetInstalledFwVersion(devVer);
            }
        }

        /// <summary>
        /// The vendor DLL's code decides first; a version that was never read is a failure.
        /// </summary>
        public HPFI_RESULT GetErrorCode(bool exists, bool packaged, out string msg)
        {
            HPFI_RESULT result = Utils.TransportErrorCode(packaged ? m_packagedCode : m_installedCode, out msg);
            if (result == HPFI_RESULT.HPFI_RESULT_SUCCESS && !exists)
            {
                result = HPFI_RESULT.FAILED;
            }
            return result;
        }

        /// <summary>
        /// The info of a dock that reported no component.
        /// </summary>
        public FirmwareInfo GetDockInfo(bool packaged)
        {
            HPFI_RESULT result = GetErrorCode(false, packaged, out string msg);
            return new FirmwareInfo { Result = result, ErrorMsg = msg };
        }

        private static IEnumerable<(int, CyDockDevVersion)> Entries(CyDockVersion dockVer)
        {
            int count = Math.Min(dockVer.devCount, dockVer.devVersion?.Length ?? 0);
            return Enumerable.Range(0, count).Select(i => (i, dockVer.devVersion[i]));
        }

        private CyDeviceData Device(int index)
        {
            while (Devices.Count <= index)
            {
                CyDeviceData device = new CyDeviceData(this, Devices.Count, Properties.Resources.CompositeLiteral + " " + Devices.Count);
                CyDeviceLoader.WriteLog(Properties.Resources.AddingDevice + " " + device.Name);
                Devices.Add(device);
            }
            return Devices[index];
        }
    }
}
