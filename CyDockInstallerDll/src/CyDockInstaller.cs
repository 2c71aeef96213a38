/*
 * Reports firmware versions and installs firmware on a dock through a native library, turning the
 * library's numeric results into installer results. CyDllInterface loads the config, checks the
 * update DLL's signature and initializes the library in its constructor. Its methods then chain
 * native calls, and each call runs only if the one before it returned 0, so the first nonzero code
 * is the one returned. CyDeviceData holds one component's packaged and installed versions,
 * converted from the native struct, and builds FirmwareInfo records whose result comes from the
 * parent dock data. Utils maps the library's byte codes onto HPFI_RESULT values.
 */
using System;
using System.Linq;
using IXVEVO;

namespace CyDockInstallerDll
{
    /// <summary>
    /// Per-component record that is filled by the two Set methods and read through the two Get
    /// methods, which ask the parent CyDockData for the result code.
    /// </summary>
    class CyDeviceData
    {
        private Int32 m_compId;
        private String m_name;
        /// <summary>
        /// These two flags start false and become true only in their Set method, so a Get call made
        /// before any Set passes false to GetErrorCode and returns a null Version.
        /// </summary>
        private Boolean m_packageFwExist;
        private Boolean m_installedFwExist;
        private FirmwareVersion m_packagedFw;
        private FirmwareVersion m_installedFw;
        private CyDockData m_parent;

        public CyDeviceData(CyDockData parent, Int32 _compId, String _name)
        {
            this.m_compId = _compId;
            this.m_name = _name;
            this.m_packageFwExist = false;
            this.m_installedFwExist = false;

            this.m_parent = parent;
        }

        public Int32 CompId { get { return this.m_compId; } }
        public string Name { get { return this.m_name; } }

        public void SetPackagedFwVersion(CyDockDevVersion devVer)
        {
            this.m_packagedFw = ConvertStructToVersion(devVer);
            this.m_packageFwExist = true;
        }

        public void SetInstalledFwVersion(CyDockDevVersion devVer)
        {
            this.m_installedFw = ConvertStructToVersion(devVer);
            this.m_installedFwExist = true;
        }

        public FirmwareInfo GetPackagedFwInfo()
        {
            String msg;
            HPFI_RESULT exeCode;
            // The true argument marks the packaged lookup; GetInstalledFwInfo passes false along
            // with its own flag, and otherwise the two methods match.
            exeCode = this.m_parent.GetErrorCode(this.m_packageFwExist, true, out msg);
            return new FirmwareInfo
            {
                Name = this.m_name,
                Version = this.m_packagedFw,
                Result = exeCode,
                ErrorMsg = msg
            };
        }

        public FirmwareInfo GetInstalledFwInfo()
        {
            String msg;
            HPFI_RESULT exeCode;
            exeCode = this.m_parent.GetErrorCode(this.m_installedFwExist, false, out msg);
            return new FirmwareInfo
            {
                Name = this.m_name,
                Version = this.m_installedFw,
                Result = exeCode,
                ErrorMsg = msg
            };
        }

        /// <summary>
        /// A field holding -1 counts as absent, and the first field that is not -1 decides how many
        /// fields are used; version4 is always taken. Example: (-1, 2, 5, 7) gives level 3 and
        /// FirmwareVersion(2, 5, 7), while (-1, -1, -1, 9) gives FirmwareVersion(0, 9). Inner -1
        /// values after a used field are kept as they are.
        /// </summary>
        private FirmwareVersion ConvertStructToVersion(CyDockDevVersion devVer)
        {
            Int32 versionLevel;
            if (devVer.version1 != -1)
                versionLevel = 4;
            else if (devVer.version2 != -1)
                versionLevel = 3;
            else if (devVer.version3 != -1)
                versionLevel = 2;
            else
                versionLevel = 1;

            FirmwareVersion targetVer;
            switch (versionLevel)
            {
                case 1:
                    targetVer = new FirmwareVersion(0, devVer.version4);
                    break;
                case 2:
                    targetVer = new FirmwareVersion(devVer.version3, devVer.version4);
                    break;
                case 3:
                    targetVer = new FirmwareVersion(devVer.version2, devVer.version3, devVer.version4);
                    break;
                case 4:
                    targetVer = new FirmwareVersion(devVer.version1, devVer.version2, devVer.version3, devVer.version4);
                    break;
                default:
                    throw new CyExceptionToLogged(Properties.Resources.WrongVersionFormat);
            }

            return targetVer;
        }
    }
    
    /// <summary>
    /// Wraps the native library for one session; every other method depends on the constructor
    /// having finished without throwing.
    /// </summary>
    class CyDllInterface
    {
        private DockUpdateConfigXml m_configXml;
        private CyDllApis.LogCallback m_logMessageCb;
        private CyFileManager m_fileMgr;
        private Boolean m_initialized;

        /// <summary>
        /// The config is loaded first because its timeout, log option and rescan period are passed
        /// to initialization, and the signature check runs before any native call.
        /// </summary>
        public CyDllInterface(CyFileManager fileMgr)
        {
            this.m_fileMgr = fileMgr;

            //Load config file
            String configXmlPath = this.m_fileMgr.GetConfigPath();
            this.m_configXml = DockUpdateConfigXmlFactory.LoadXml(configXmlPath);

            if (!CySignatureVerification.IsTrusted(this.m_fileMgr.GetUpdateDllPath()))
            {
                throw new CyExceptionToLogged(Properties.Resources.DllVerificationFailed);
            }

            // Storing the delegate in a field keeps it reachable for as long as this object lives,
            // while native code may still call back into it.
            this.m_logMessageCb = new CyDllApis.LogCallback(PrintMessageCallback);

            //Initialize ezpd library.
            Byte exeCode = CyDllApis.DockToolInitiallize(
                this.m_configXml.re_enum_timeout,
                this.m_configXml.GetLogOption(),
                this.m_logMessageCb,
                this.m_configXml.rescan_period
                );

            // The failing byte code is appended to the resource message so it appears in the log.
            if (exeCode != 0)
                throw new CyExceptionToLogged(Properties.Resources.InitiallisationError + exeCode);

            this.m_initialized = true;
            CyDeviceLoader.WriteLog(Properties.Resources.Initiallized);
        }

        /// <summary>
        /// Deinitialization runs on the finalizer thread, at a time the GC decides. An object whose
        /// constructor threw, so that the library was not initialized, is finalized too, and skips it.
        /// </summary>
        ~CyDllInterface()
        {
            //Deinitialize ezpd library.
            if (this.m_initialized)
                CyDllApis.DockToolDeinitiallize(0, true);
        }

        // Read Firmware image path from config file
        // Load image
        // Get package firmware version from image
        public Byte ReadAllPackagedFirmwareInfo(out CyDockVersion dockVer)
        {
            // The out value is set before any native call so that failure paths still assign it;
            // in that case its devVersion array stays null.
            dockVer = default(CyDockVersion);

            //Load image firmware image
            String imagePath = this.m_fileMgr.GetImageFullPath(this.m_configXml.filepath);
            CyDeviceLoader.WriteLog(Properties.Resources.ImagePathPrefix + imagePath);
            // If loading the image fails, the package version is not queried and the load error is
            // returned.
            Byte exeCode = CyDllApis.DockToolLoadFile(imagePath);

            //Read firmware version from image
            if (exeCode == 0)
                exeCode = CyDllApis.DockToolGetPackageversion(out dockVer);

            return exeCode;
        }

        // Open device via VID, PID
        // Get installed firmware version
        public Byte ReadAllInstalledFirmwareInfo(out CyDockVersion dockVer)
        {
            dockVer = default(CyDockVersion);
            Byte exeCode = 0;

            //Open device
            exeCode = CyDllApis.DockToolOpenDevice(this.m_configXml.GetVid(), this.m_configXml.GetPid());

            //Read installed firmware version from device
            if(exeCode == 0)
                exeCode = CyDllApis.DockToolGetInstalledversion(out dockVer);

            return exeCode;
        }

        /// <summary>
        /// Prefixes each native log message and forwards it to the installer log.
        /// </summary>
        private static void PrintMessageCallback(String message)
        {
            CyDeviceLoader.WriteLog(Properties.Resources.DllPrefix + message);
        }

        /// <summary>
        /// Installs, then reopens the device, then reads the installed version only when stage is
        /// false. With stage true, a successful run returns 0 and leaves dockVer at its default.
        /// </summary>
        public Byte InstallAll(out CyDockVersion dockVer, bool force, Boolean stage)
        {
            dockVer = default(CyDockVersion);
            Byte exeCode = CyDllApis.DockToolInstall(force, stage);

            if (exeCode == 0)
                exeCode = CyDllApis.DockToolOpenDevice(this.m_configXml.GetVid(), this.m_configXml.GetPid());

            if (exeCode == 0 && !stage)
                exeCode = CyDllApis.DockToolGetInstalledversion(out dockVer);

            return exeCode;
        }
    }

    /// <summary>
    /// Exception that carries a resource message; the constructor and the version conversion throw
    /// it.
    /// </summary>
    class CyExceptionToLogged : Exception
    {
        public CyExceptionToLogged(String message)
            :base(message)
        {

        }
    }

    static class Utils
    {
        /// <summary>
        /// Only code 0 maps to success; 2 maps to access denied and 3 to an I/O error. Every other
        /// value maps to an internal error, and only code 1 also sets a message. For example, 5
        /// gives HPFI_RESULT_INTERNAL_ERROR with the message left empty.
        /// </summary>
        public static HPFI_RESULT TransportErrorCode(Int32 exeCode, out String msg)
        {
            msg = "";
            HPFI_RESULT ret;
            switch (exeCode)
            {
                case 0:
                    ret = HPFI_RESULT.HPFI_RESULT_SUCCESS;
                    break;
                case 1:
                    ret = HPFI_RESULT.HPFI_RESULT_INTERNAL_ERROR;
                    msg = Properties.Resources.InvalidCallToEzpdDll;
                    break;
                case 2:
                    ret = HPFI_RESULT.HPFI_RESULT_ACCESS_DENIED;
                    break;
                case 3:
                    ret = HPFI_RESULT.HPFI_RESULT_IO_ERROR;
                    break;
                case 4:
                    ret = HPFI_RESULT.HPFI_RESULT_INTERNAL_ERROR;
                    break;
                case 5:
                    ret = HPFI_RESULT.HPFI_RESULT_INTERNAL_ERROR;
                    break;
                case 6:
                    ret = HPFI_RESULT.HPFI_RESULT_INTERNAL_ERROR;
                    break;
                default:
                    ret = HPFI_RESULT.HPFI_RESULT_INTERNAL_ERROR;
                    break;
            }

            return ret;
        }
    }
}
