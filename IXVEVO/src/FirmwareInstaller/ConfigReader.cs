/*
 * Reads a package's signed XML configuration, builds the list of firmware components to install,
 * and then applies per-device policy flags from a second, optional XML file. ConfigReader.Load
 * does the work in two passes. The first file supplies package identity and install options. Its
 * Device entries become DeviceDll records for devices that are connected, and each Firmware entry
 * becomes zero or more FirmwareDll records. Entries in the second file are matched against those
 * DeviceDll PIDs to choose which node the policy flags come from. Device matching goes through
 * DeviceConnection's WMI queries or, on a relaunch, through the dock list read from
 * HPFirmwareWinRegistry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;
using IXVEVO.FirmwareInstaller;

namespace IXVEVO.FirmwareInstaller
{
    /// <summary>
    /// One firmware component to run. Per-device firmware gets one instance for each matched
    /// device, and PNPDeviceID tells those instances apart; otherwise PNPDeviceID is empty. The
    /// constructor stores its interfaceName argument in ClassName, and Load passes the text of the
    /// firmware's Class element there.
    /// </summary>
    public class FirmwareDll
    {
        public FirmwareDll(string path, bool optional, string interfaceName, string displayName, FirmwareVersion version, bool shutdownUpdate, string pnpDeviceID = "")
        {
            this.Path = path;
            this.Optional = optional;
            this.ClassName = interfaceName;
            this.DisplayName = displayName;
            this.Version = version;
            this.ShutdownUpdate = shutdownUpdate;
            this.PNPDeviceID = pnpDeviceID;
        }

        public string Path { get; private set; }
        public string DisplayName { get; private set; }
        public bool Optional { get; private set; }
        public string ClassName { get; private set; }
        public FirmwareVersion Version { get; private set; }
        public bool ShutdownUpdate { get; private set; }
        public string PNPDeviceID { get; private set; }
    }

    /// <summary>
    /// A Device entry from the first config whose VID/PID is currently connected, paired with one
    /// matching USB hub. DevicePath is the resolved DLL path (empty if the entry had none), and the
    /// uid argument is the hub's PnpDeviceID. DeviceSerialNumber and DeviceMACAddress are publicly
    /// settable but are not filled in by Load.
    /// </summary>
    public class DeviceDll
    {
        public DeviceDll(string path, string vid, string pid, string uid)
        {
            this.DevicePath = path;
            this.DeviceVID = vid;
            this.DevicePID = pid;
            this.DeviceUID = uid;
        }

        public string DevicePath { get; private set; }
        public string DeviceVID { get; private set; }
        public string DevicePID { get; private set; }
        public string DeviceUID { get; private set; }

        public string DeviceSerialNumber { get; set; }
        public string DeviceMACAddress { get; set; }
    }


    #region Public Class ConfigReader

    /// <summary>
    /// Wrapper for reading xml configuration files.
    /// </summary>
    public class ConfigReader
    {
        #region Public Enums

        /// <summary>
        /// Only the Type values "dock", "battery", "display", "rpos", "usb-c display" and "commercial" map here,
        /// compared case-insensitively; any other text leaves PackageType at its default, DOCK.
        /// </summary>
        public enum TYPE
        {
            DOCK,
            BATTERY,
            DISPLAY,
            USBC_DISPLAY,
            RPOS,
            COMMERCIAL
        }

        #endregion

        #region Private Constants


        /// <summary>
        /// Both file names are combined with the folder passed to Load. This one is required and
        /// must pass the signature check before it is parsed.
        /// </summary>
        private const String CONFIG_FILE_NAME = "HPFIConfig.xml";

        // For device-specific setting. We don't want to keep customizing this file.
        private const String SECOND_CONFIG_FILE_NAME = "HPFIDevice.xml";

        /// <summary>
        /// Selected from the document itself, so the root element of both files must carry this
        /// exact name or Load returns false.
        /// </summary>
        private const String TOPLEVEL_NODE = "FirmwareCollectionPackage";

        private const String NAME_NODE = "Name";
        private const String TYPE_NODE = "Type";
        private const String FIRMWARELIST_NODE = "Firmwares";
        private const String FIRMWARE_NODE = "Firmware";
        /// <summary>
        /// The 32-bit or 64-bit path element is chosen by Environment.Is64BitProcess, for both
        /// Device and Firmware entries.
        /// </summary>
        private const String PATH86_NODE = "Path86";
        private const String PATH64_NODE = "Path64";
        private const String OPTIONAL_NODE = "Optional";
        private const String REQUIREVID_NODE = "RequireVID";
        private const String REQUIREPID_NODE = "RequirePID";
        private const String HWID_NODE = "HWID";
        private const String DISPLAYNAME_NODE = "DisplayName";
        private const String CLASS_NODE = "Class";

        private const String DEVICELIST_NODE = "Devices";
        private const String DEVICE_NODE = "Device";

        private const String PACKAGEVERSION_NODE = "PackageVersion";
        private const String FIRMWAREVERSION_NODE = "Version";
        private const String FIRMWAREUPDATE_SHUTDOWN_UPDATE_NODE = "ShutdownUpdate";
        /// <summary>
        /// Read only when ShutdownUpdate is absent; either one set to "true" marks the firmware for
        /// shutdown update.
        /// </summary>
        private const String FIRMWAREUPDATE_UPDATE_VIA_STAGE_NODE = "UpdateViaStage";
        private const String PID_NODE = "PID";
        private const String VID_NODE = "VID";
        private const String UPGRADE_CODE_NODE = "UpgradeCode";
        private const String INSTALL_TIME_NODE = "InstallTime";
        private const String FORCE_ALLOWED_NODE = "ForceAllowed";
        private const String RESET_ALLOWED_NODE = "ResetAllowed";
        private const String PARALLEL_UPDATES_NODE = "ParallelUpdates";
        private const String SET_PACKAGE_ALLOWED_NODE = "SetPackageAllowed";
        private const String HIDE_STAGE_RADIO_NODE = "HideStageRadio";
        private const String POPUP_ALLOWED_NODE = "PopupAllowed";
        private const String POPUP_MESSAGE_NODE = "PopupMessage";
        private const String POWERBUTTONSENSITIVITY_NODE = "PowerButtonSensitivity";
        private const String DMCDISPLAYNAME_NODE = "DMCDisplayName";
        private const String DMCVERSION_NODE = "DMCVersion";
        private const String ALLOWEDVALUE_NODE = "AllowedValue";
        private const String ALLOW_FIRMWARE_UPDATE_MODE_NODE = "AllowedFirmwareUpdateMode";
        private const String DETECT_PLATFORM_FOR_UPDATE_MODE = "DetectPlatformForUpdateMode";    
        /// <summary>
        /// Despite its suffix, this is not an element name: it is searched for in a WMI device
        /// Caption to pick vendor-interface devices.
        /// </summary>
        private const String VENDOR_INTERFACE_NODE = "Vendor Interface";
        private const String PROJECT_NAME_NODE = "ProjectName";
        /// <summary>
        /// A RequirePID equal to one of these three (exact, case-sensitive compare) makes a
        /// non-RPOS firmware entry per-device, so it is expanded once for each matching device; any
        /// other PID gives a single entry.
        /// </summary>
        private const String FLW_PID = "0BAF";
        private const String HDX_PID = "03B7";
        private const String ABB_PID = "04B7";
        #endregion

        #region Public Properties
        /// <summary>
        /// The Name element with every '/' turned into '&amp;', for example "A/B" becomes
        /// "A&amp;B". It is also passed to HPFirmwareWinRegistry.SwitchToSubKey, so it must be
        /// parsed before any firmware entry is processed.
        /// </summary>
        public String PackageName { get; private set; }
        public TYPE PackageType { get; private set; }
        public Version PackageVersion { get; private set; }
        public string UpgradeCode { get; private set; }
        /// <summary>
        /// Static, so the value from the most recent Load is shared by every ConfigReader, and the
        /// default 10 before any Load; kept as text, with no check that it is a number.
        /// </summary>
        public static string InstallTimeMinutes { get; private set; } = "10";
        /// <summary>
        /// Recreated at the start of every Load, so entries never carry over from an earlier call.
        /// It can end up empty even when Load returns true, if no per-device firmware matched a
        /// device.
        /// </summary>
        public List<FirmwareDll> FirmwareDlls { get; private set; }
        /// <summary>
        /// Filled in document order, and only for elements that are present. These three lists line
        /// up index by index only when every Device entry has all of path, PID and VID.
        /// </summary>
        public List<string> DevicePath { get; private set; }
        public List<string> DeviceVID { get; private set; }
        public List<string> DevicePID { get; private set; }
        /// <summary>
        /// Only devices whose VID/PID is connected are recorded here. Its PIDs decide which Device
        /// node of the second config supplies the policy flags.
        /// </summary>
        public List<DeviceDll> DeviceDlls { get; private set; }
        /// <summary>
        /// True only when ParallelUpdates is "true", ignoring case; any other value or a missing
        /// element gives false.
        /// </summary>
        public bool IsParallelUpdates { get; private set; }
        public bool ForceAllowed { get; private set; }
        public bool ResetAllowed { get; private set; }
        public bool SetPackageAllowed { get; private set; }
        public bool HideStageOption { get; private set; }
        /// <summary>
        /// Both this and DetectPlatformForUpdateMode start at the nexusXDevice argument. The second
        /// config can only turn them on, and nexusXDevice forces them on at the end.
        /// </summary>
        public bool AllowedFirmwareUpdateMode { get; private set; }
        public bool DetectPlatformForUpdateMode { get; private set; }
        public bool PopupAllowed { get; private set; }
        public String PopupMessage { get; private set; }
        public String DMCDisplayName { get; private set; }
        public string DMCVersion { get; private set; }
        public String AllowedValue { get; private set; }
        /// <summary>
        /// Created anew whenever a firmware entry needs the registry dock list. If no entry needs
        /// it, any instance from an earlier Load is left in place, or null.
        /// </summary>
        public HPFirmwareWinRegistry WinRegistry { get; private set; }
        /// <summary>
        /// Set only from the second config, with '/' replaced by '&amp;' as in PackageName; it
        /// keeps its earlier value when the element is absent.
        /// </summary>
        public String ProjectName { get; private set; }
        #endregion

        #region Public Functions

        /// <summary>
        /// Parses both config files under the folder path and returns true only when both parse. It
        /// returns false at the first missing required element, failed signature check or
        /// exception, and properties already assigned keep their partial values. The relaunch flag
        /// lets registry-stored docks stand in for a live device scan. The nexusXDevice flag seeds,
        /// and finally forces on, the stage and update-mode flags.
        /// </summary>
        public bool Load(String path, bool relaunch = false, bool nexusXDevice = false)
        {
            Global.Log.TraceIn();

            try
            {
                // Set up the object
                FirmwareDlls = new List<FirmwareDll>();

                // For device-specific settings. It's optional.
                DeviceDlls = new List<DeviceDll>();

                // Reset
                this.ResetAllowed = true;

                // Allowed policies
                this.SetPackageAllowed = true;
                // These three start true because the first config never reads them; only a "false"
                // in the second config clears them.
                this.HideStageOption = true;

                // Firmware update mode
                this.AllowedFirmwareUpdateMode = nexusXDevice;
                this.DetectPlatformForUpdateMode = nexusXDevice;

                Global.Log.Verbose("Loading configuration file {0}", path);

                // Load the file
                XmlDocument xmlDoc = new XmlDocument();
                // Path.GetFullPath resolves a relative folder against the current directory, so
                // the same absolute path is checked for its signature and then loaded.
                String absolutePath = Path.GetFullPath(Path.Combine(path, CONFIG_FILE_NAME));
                Global.Log.Verbose("Absolute path: {0}", absolutePath);

                // Verify the signature of the file
                try 
                {
                    // The signature check runs before XmlDocument.Load, so an unsigned or altered
                    // file is never parsed. An exception from the check is also treated as a
                    // failed check and returns false.
                    if (!HPSignVerifying.VerifyExternalSignatureSHA256(absolutePath))
                    {
                        Global.Log.Error("IXVEVO signature verification failed for config file: {0}", absolutePath);
                        Global.Log.TraceOut("false");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Global.Log.Error("Exception attempting to validate signature of config file: {0}", absolutePath);
                    Global.LogException(ex);
                    Global.Log.TraceOut("false");
                    return false;
                }

                // Load the file.  It is guaranteed to be valid by this point
                xmlDoc.Load(absolutePath);

                // Load the package node
                XmlNode packageNode = xmlDoc.SelectSingleNode(TOPLEVEL_NODE);

                // Name, Type, PackageVersion and Firmwares are the required elements; the other
                // top-level elements fall back to defaults when absent.
                if (packageNode == null)
                {
                    Global.Log.Error("Top level node not found in xml: " + TOPLEVEL_NODE);
                    Global.Log.TraceOut("false");
                    return false;
                }
                // Load the package name
                XmlNode packageNameNode = packageNode.SelectSingleNode(NAME_NODE);

                if (packageNameNode == null)
                {
                    Global.Log.Error("Name node not found in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }
                PackageName = packageNameNode.InnerText;
                PackageName = PackageName.Replace("/", "&");
                Global.Log.Verbose("Name={0}", this.PackageName);

                // Find the package type.
                XmlNode packageTypeNode = packageNode.SelectSingleNode(TYPE_NODE);
                if (packageTypeNode == null)
                {
                    Global.Log.Error("Type node not found in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }

                // Get it from the encapsulated types
                if (packageTypeNode.InnerText.ToLower().Equals("dock"))
                    PackageType = TYPE.DOCK;
                else if (packageTypeNode.InnerText.ToLower().Equals("battery"))
                    PackageType = TYPE.BATTERY;
                else if (packageTypeNode.InnerText.ToLower().Equals("display"))
                    PackageType = TYPE.DISPLAY;
                else if (packageTypeNode.InnerText.ToLower().Equals("rpos"))
                    PackageType = TYPE.RPOS;
                else if (packageTypeNode.InnerText.ToLower().Equals("usb-c display"))
                    PackageType = TYPE.USBC_DISPLAY;
                else if (packageTypeNode.InnerText.ToLower().Equals("commercial"))
                    PackageType = TYPE.COMMERCIAL;

                Global.Log.Verbose("Type={0}", PackageType);

                // This is the new "version" of the SoftPaq to distinguish from a previous installation.
                XmlNode packageVersionNode = packageNode.SelectSingleNode(PACKAGEVERSION_NODE);

                if (packageVersionNode == null)
                {
                    Global.Log.Error("PackageVersion node not found in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }

                try
                {
                    // System.Version needs at least two numeric parts: "1.2.3" parses, but "1" or
                    // "1.x" throws and Load returns false.
                    PackageVersion = new Version(packageVersionNode.InnerText);
                }
                catch (Exception)
                {
                    Global.Log.Error("PackageVersion node not valid");
                    Global.Log.TraceOut("false");
                    return false;
                }

                Global.Log.Verbose("PackageVersion={0}", PackageVersion);

                XmlNode upgradeCodeNode = packageNode.SelectSingleNode(UPGRADE_CODE_NODE);

                // A missing UpgradeCode becomes an empty string rather than null.
                if (upgradeCodeNode == null)
                {
                    Global.Log.Verbose("Upgrade Code node not found in xml");
                    UpgradeCode = "";
                }
                else
                {
                    UpgradeCode = upgradeCodeNode.InnerText;
                    Global.Log.Verbose("UpgradeCode={0}", UpgradeCode);
                }
                XmlNode installTimeNode = packageNode.SelectSingleNode(INSTALL_TIME_NODE);

                if (installTimeNode == null)
                {
                    Global.Log.Verbose("Install Time node not found in xml. Setting Install Time to 10 minutes as default");
                    // A missing element resets the shared value to "10", so a value from an
                    // earlier load does not carry over.
                    InstallTimeMinutes = "10";
                }
                else
                {
                    InstallTimeMinutes = installTimeNode.InnerText ;
                    Global.Log.Verbose("InstallTime={0}", InstallTimeMinutes);
                }

                XmlNode forceAllowedNode = packageNode.SelectSingleNode(FORCE_ALLOWED_NODE);
                // Force defaults to allowed: only the text "false", in any case, turns it off, so
                // a value such as "no" still leaves ForceAllowed true.
                if (forceAllowedNode != null && forceAllowedNode.InnerText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                {
                    Global.Log.Verbose("Force not allowed.");
                    ForceAllowed = false;
                }
                else
                {
                    ForceAllowed = true;
                }

                XmlNode popupAllowedNode = packageNode.SelectSingleNode(POPUP_ALLOWED_NODE);
                // The opposite default to ForceAllowed: the popup is shown only when the value is
                // "true", ignoring case.
                if (popupAllowedNode != null && popupAllowedNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    Global.Log.Verbose("Popup allowed.");
                    PopupAllowed = true;
                }
                else
                {
                    PopupAllowed = false;
                }

                

                XmlNode popupMessageNode = packageNode.SelectSingleNode(POPUP_MESSAGE_NODE);
                // When the element is absent, PopupMessage is not cleared and keeps whatever an
                // earlier Load set.
                if (popupMessageNode != null)
                {
                    PopupMessage = popupMessageNode.InnerText;
                }

                XmlNode powerButtonSensitivityNode = packageNode.SelectSingleNode(POWERBUTTONSENSITIVITY_NODE);
                // The three values are read from the DMCDisplayName, DMCVersion and AllowedValue
                // children of this element. If PowerButtonSensitivity is absent, the three
                // properties keep their earlier values.
                if (powerButtonSensitivityNode != null)
                {
                    DMCDisplayName = powerButtonSensitivityNode.SelectSingleNode(DMCDISPLAYNAME_NODE).InnerText;
                    DMCVersion = powerButtonSensitivityNode.SelectSingleNode(DMCVERSION_NODE).InnerText;
                    AllowedValue = powerButtonSensitivityNode.SelectSingleNode(ALLOWEDVALUE_NODE).InnerText;
                }

                XmlNode parallelUpdatesNode = packageNode.SelectSingleNode(PARALLEL_UPDATES_NODE);
                if (parallelUpdatesNode != null && parallelUpdatesNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    Global.Log.Verbose("Parallel updates");
                    IsParallelUpdates = true;
                }
                else
                {
                    IsParallelUpdates = false;
                }

                // Find all the devices.
                DevicePath = new List<string>();
                DevicePID = new List<string>();
                DeviceVID = new List<string>();
                // Only direct Device children of the top-level node are read, and an empty list
                // just skips the loop. Device entries are optional, unlike Firmware entries.
                XmlNodeList deviceList = packageNode.SelectNodes(DEVICE_NODE);

                // Both WMI snapshots are taken once and reused for every Device and Firmware
                // entry: without the argument the list comes from Win32_PnPEntity, and with true
                // it comes from Win32_USBHub.
                var firmwareDevices = DeviceConnection.GetUSBDevices();
                var firmwarePnPDevices = DeviceConnection.GetUSBDevices(true);

                foreach (XmlNode deviceNode in deviceList)
                {
                    string dllPath = "";
                    string vid = "";
                    string pid = "";

                    if (deviceNode != null)
                    {
                        // Find the next dll
                        XmlNode devicePathNode = deviceNode.SelectSingleNode(Environment.Is64BitProcess ? PATH64_NODE : PATH86_NODE);

                        if (devicePathNode != null)
                        {
                            Global.Log.Verbose("Device DLL relative path listed in xml: {0}", devicePathNode.InnerText);
                            // The relative path from the XML is resolved against the config
                            // folder, so a path like "..\x.dll" may point outside it.
                            dllPath = Path.GetFullPath(Path.Combine(path, devicePathNode.InnerText));
                            DevicePath.Add(dllPath);
                            Global.Log.Verbose("Full device DLL path: {0}", dllPath);
                        }
                        else
                        {
                            Global.Log.Verbose("Device node contained no path node.");
                        }

                        XmlNode devicePIDNode = deviceNode.SelectSingleNode(PID_NODE);

                        if (devicePIDNode != null)
                        {
                            Global.Log.Verbose("Device PID: {0}", devicePIDNode.InnerText);
                            pid = devicePIDNode.InnerText;
                            DevicePID.Add(pid);
                        }
                        else
                        {
                            Global.Log.Verbose("Device node contained no PID node.");
                        }

                        XmlNode deviceVIDNode = deviceNode.SelectSingleNode(VID_NODE);

                        if (deviceVIDNode != null)
                        {
                            Global.Log.Verbose("Device VID: {0}", deviceVIDNode.InnerText);
                            vid = deviceVIDNode.InnerText;
                            DeviceVID.Add(vid);
                        }
                        else
                        {
                            Global.Log.Verbose("Device node contained no VID node.");
                        }

                        // A single WMI query on Win32_USBHub, with no retries because the timeout
                        // defaults to 0. A missing PID or VID leaves an empty string, so the
                        // pattern becomes '%PID_%', which matches any hub id that contains that
                        // text.
                        if (DeviceConnection.IsUSBDeviceConnected(vid, pid))
                        {
                            foreach (DeviceConnection.USBDeviceInfo x in firmwarePnPDevices)
                            {
                                // Compared in lower case, so a PID of "ABCD" matches a hub
                                // DeviceID containing "pid_abcd". Every matching hub adds its own
                                // DeviceDll, so two identical docks on different ports give two
                                // records.
                                if (x.DeviceID.ToLower().Contains(("PID_" + pid).ToLower()))
                                {
                                    DeviceDlls.Add(new DeviceDll(dllPath, vid, pid, x.PnpDeviceID));
                                }
                            }
                        }
                    }
                    else
                    {
                        Global.Log.Verbose("No device node found.");
                    }
                }

                // Find the firmwares
                XmlNode firmwareListNode = packageNode.SelectSingleNode(FIRMWARELIST_NODE);

                if (firmwareListNode == null)
                {
                    Global.Log.Error("Firmware list node not found in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }

                // Only Firmware elements inside the Firmwares element are read. An empty Firmwares
                // element fails the load, as does a missing one.
                XmlNodeList firmwareNodeList = firmwareListNode.SelectNodes(FIRMWARE_NODE);

                if (firmwareNodeList.Count == 0)
                {
                    Global.Log.Error("No firmwares listed in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }

                foreach (XmlNode firmwareNode in firmwareNodeList)
                {
                    XmlNode firmwarePathNode = firmwareNode.SelectSingleNode(Environment.Is64BitProcess ? PATH64_NODE : PATH86_NODE);
                    XmlNode firmwareVersion = firmwareNode.SelectSingleNode(FIRMWAREVERSION_NODE);

                    // Both the path for this process's bitness and Version are required. One bad
                    // entry fails the whole load, even after earlier entries were added.
                    if (firmwarePathNode == null || firmwareVersion == null)
                    {
                        Global.Log.Error("There is an invalid firmware node in XML");
                        Global.Log.TraceOut("false");
                        return false;
                    }

                    Global.Log.Verbose("Relative path listed in xml: {0}", firmwarePathNode.InnerText);
                    String fullPath = Path.GetFullPath(Path.Combine(path, firmwarePathNode.InnerText));
                    Global.Log.Verbose("Adding full path: {0}", fullPath);
                    Global.Log.Verbose("Version listed in xml: {0}", firmwareVersion.InnerText);


                    // An unparsable version only logs an error and keeps this default-constructed
                    // FirmwareVersion, so the entry is still added.
                    FirmwareVersion version = new FirmwareVersion();
                    try
                    {
                        version = new FirmwareVersion(firmwareVersion.InnerText);
                    }
                    catch (Exception)
                    {
                        Global.Log.Error("Firmware version listed in xml is invalid");
                    }

                    // Check for "optional" tag
                    bool optional = false;
                    XmlNode optionalNode = firmwareNode.SelectSingleNode(OPTIONAL_NODE);
                    if (optionalNode != null && optionalNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        optional = true;
                        Global.Log.Verbose("Optional specified");
                    }

                    // Interface name (if provided)
                    String interfaceName = "";
                    // Class is optional; when it is absent the FirmwareDll gets an empty
                    // ClassName.
                    XmlNode interfaceNode = firmwareNode.SelectSingleNode(CLASS_NODE);
                    if (interfaceNode != null)
                    {
                        interfaceName = interfaceNode.InnerText;
                        Global.Log.Verbose("Interface specified: {0}", interfaceName);
                    }


                    // Display name (if it exists)
                    String displayName = "";
                    XmlNode displayNameNode = firmwareNode.SelectSingleNode(DISPLAYNAME_NODE);
                    if (displayNameNode != null)
                    {
                        displayName = displayNameNode.InnerText;
                        // Slashes become '&' here, the same way as in PackageName.
                        displayName = displayName.Replace("/", "&");
                        Global.Log.Verbose("Display name specified: {0}", displayName);
                    }

                    // Allow component to direct us when to invoke it
                    bool shutdownUpdate = false;
                    XmlNode shutdownUpdateNode = firmwareNode.SelectSingleNode(FIRMWAREUPDATE_SHUTDOWN_UPDATE_NODE);
                    if (shutdownUpdateNode == null)
                        shutdownUpdateNode = firmwareNode.SelectSingleNode(FIRMWAREUPDATE_UPDATE_VIA_STAGE_NODE);
                    if (shutdownUpdateNode != null && shutdownUpdateNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        shutdownUpdate = true;
                        Global.Log.Verbose("ShutdownUpdate specified");
                    }

                    // Add into the list
                    #region migrate to new definition

                    if (PackageType != TYPE.RPOS)
                    {
                        // The same three lookups open the RPOS branch below. RequireVID falls back
                        // to the fixed string "03F0", while a missing RequirePID or HWID becomes
                        // empty.
                        string vid = firmwareNode.SelectSingleNode(REQUIREVID_NODE)?.InnerText ?? "03F0";
                        string pid = firmwareNode.SelectSingleNode(REQUIREPID_NODE)?.InnerText ?? "";
                        string hwid = firmwareNode.SelectSingleNode(HWID_NODE)?.InnerText ?? "";

                        // The existence of an agent indicates not all USB VendorIF devices are eligible for firmware updates.
                        if (pid.Equals(FLW_PID) || pid.Equals(HDX_PID) || pid.Equals(ABB_PID))
                        {
                            // Initialize the registry
                            this.WinRegistry = new HPFirmwareWinRegistry();
                            // Called with PackageName before InstalledDock and
                            // UpdateFirmwareAutoShutdown are read, which is why the Name element
                            // must already be parsed.
                            this.WinRegistry.SwitchToSubKey(this.PackageName);
                            // InstalledDock is a ';'-separated list of device ids. An empty value
                            // splits into one empty entry, which never matches because every test
                            // below looks for a non-empty substring.
                            string[] installedDocks = WinRegistry.InstalledDock.Split(';');

                            // There may be multiple matches of this device, we are dealing with each USB port here.
                            // We use pnpDeviceId to distinguish them. 
                            if (((this.WinRegistry.UpdateFirmwareAutoShutdown & this.WinRegistry.SHUTDOWN_UPDATE_BIT) == this.WinRegistry.SHUTDOWN_UPDATE_BIT) && relaunch)
                            {
                                foreach (var pnpDeviceId in installedDocks)
                                {
                                    // Sample pnpDeviceID: HID\VID_03F0&PID_942D&Mi_01  
                                    bool deviceFound;
                                    if (!string.IsNullOrEmpty(hwid))
                                    {
                                        // For cases that we need to compare component full hwid
                                        deviceFound = pnpDeviceId.Replace(@"\\?\hid#", "HID\\").Replace('#', '\\').IndexOf(hwid, StringComparison.InvariantCultureIgnoreCase) >= 0;
                                    }
                                    else
                                    {
                                        // Without an HWID, a stored id matches when it contains
                                        // "PID_" plus the PID and also "mi_00", both ignoring
                                        // case. The RPOS branch below requires "mi_01" instead.
                                        deviceFound = pnpDeviceId.IndexOf("PID_" + pid, StringComparison.OrdinalIgnoreCase) >= 0 && pnpDeviceId.IndexOf("mi_00", StringComparison.OrdinalIgnoreCase) >= 0;
                                    }

                                    if (deviceFound)
                                    {
                                        Global.Log.Verbose("PNPDeviceId: {0}", pnpDeviceId);
                                        // One FirmwareDll is added for each matching stored id,
                                        // carrying that id, so the same firmware path appears once
                                        // per dock.
                                        FirmwareDlls.Add(new FirmwareDll(fullPath, optional, interfaceName, displayName, version, shutdownUpdate, pnpDeviceId));
                                    }
                                    else
                                    {
                                        Global.Log.Error("deviceFound is : " + deviceFound.ToString());
                                    }
                                }
                            }
                            else if (DeviceConnection.IsUSBDeviceConnected(vid, pid))
                            {
                                foreach (var x in firmwareDevices)
                                {
                                    // Both keys in DeviceID are formatted: USB\\VID_XXXX&PID_XXXX\serial number
                                    bool deviceFound;
                                    if (!string.IsNullOrEmpty(hwid))
                                    {
                                        // Matched against the PnP entity DeviceID from the
                                        // snapshot taken before the Device loop, not a fresh
                                        // query.
                                        deviceFound = x.DeviceID.IndexOf(hwid, StringComparison.InvariantCultureIgnoreCase) >= 0;
                                    }
                                    else
                                    {
                                        // The existence of an agent indicates not all USB VendorIF devices are eligible for firmware updates.
                                        deviceFound = x.DeviceID.IndexOf("PID_" + pid, StringComparison.OrdinalIgnoreCase) >= 0 && x.Caption.IndexOf(VENDOR_INTERFACE_NODE, StringComparison.OrdinalIgnoreCase) >= 0;
                                    }

                                    if (deviceFound)
                                    {
                                        string pnpDeviceId = @"\\?\" + (x.DeviceID + @"\").ToLower().Replace(@"\", "#");
                                        Global.Log.Verbose("PNPDeviceId: {0}", pnpDeviceId);
                                        FirmwareDlls.Add(new FirmwareDll(fullPath, optional, interfaceName, displayName, version, shutdownUpdate, pnpDeviceId));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A PID outside the three per-device PIDs gives exactly one entry with
                            // an empty PNPDeviceID, added whether or not any device is connected.
                            FirmwareDlls.Add(new FirmwareDll(fullPath, optional, interfaceName, displayName, version, shutdownUpdate, ""));
                        }
                    }
                    else
                    {
                        // RPOS packages always take the per-device path, whatever the PID. The
                        // only difference from the branch above is that registry ids must contain
                        // "mi_01".
                        string vid = firmwareNode.SelectSingleNode(REQUIREVID_NODE)?.InnerText ?? "03F0";
                        string pid = firmwareNode.SelectSingleNode(REQUIREPID_NODE)?.InnerText ?? "";
                        string hwid = firmwareNode.SelectSingleNode(HWID_NODE)?.InnerText ?? "";

                        // Initialize the registry
                        this.WinRegistry = new HPFirmwareWinRegistry();
                        // As above, the registry subkey follows PackageName, and a fresh
                        // HPFirmwareWinRegistry replaces WinRegistry for every RPOS firmware
                        // entry.
                        this.WinRegistry.SwitchToSubKey(this.PackageName);
                        string[] installedDocks = WinRegistry.InstalledDock.Split(';');

                        // There may be multiple matches of this device, we are dealing with each USB port here.
                        // We use pnpDeviceId to distinguish them. 
                        if (((this.WinRegistry.UpdateFirmwareAutoShutdown & this.WinRegistry.SHUTDOWN_UPDATE_BIT) == this.WinRegistry.SHUTDOWN_UPDATE_BIT) && relaunch)
                        {
                            foreach (var pnpDeviceId in installedDocks)
                            {
                                // Sample pnpDeviceID: HID\VID_03F0&PID_942D&Mi_01                                  
                                bool deviceFound;
                                if (!string.IsNullOrEmpty(hwid))
                                {
                                    // This leaves us open to a bug in which someone passes a value that the device
                                    // could not possibly present.  Oh well.
                                    deviceFound = pnpDeviceId.Replace(@"\\?\hid#", "HID\\").Replace('#', '\\').IndexOf(hwid, StringComparison.InvariantCultureIgnoreCase) >= 0;
                                }
                                else
                                {
                                    // To avoid akimbo bugs, we do this only in the case when the package did not 
                                    // specify an HWID.
                                    deviceFound = pnpDeviceId.IndexOf("PID_" + pid, StringComparison.OrdinalIgnoreCase) >= 0 && pnpDeviceId.IndexOf("mi_01", StringComparison.OrdinalIgnoreCase) >= 0;
                                }

                                if (deviceFound)
                                {
                                    FirmwareDlls.Add(new FirmwareDll(fullPath, optional, interfaceName, displayName, version, shutdownUpdate, pnpDeviceId));
                                }
                            }

                        }
                        else if (DeviceConnection.IsUSBDeviceConnected(vid, pid))
                        {
                            foreach (var x in firmwareDevices)
                            {
                                // Both keys in DeviceID are formatted: USB\\VID_XXXX&PID_XXXX\serial number
                                bool deviceFound;
                                if (!string.IsNullOrEmpty(hwid))
                                {
                                    deviceFound = x.DeviceID.IndexOf(hwid, StringComparison.InvariantCultureIgnoreCase) >= 0;
                                }
                                else
                                {
                                    // The existence of an agent indicates not all USB VendorIF devices are eligible for firmware updates.
                                    deviceFound = x.DeviceID.IndexOf("PID_" + pid, StringComparison.OrdinalIgnoreCase) >= 0 && x.Caption.IndexOf(VENDOR_INTERFACE_NODE, StringComparison.OrdinalIgnoreCase) >= 0;
                                }

                                if (deviceFound)
                                {
                                    string pnpDeviceId = @"\\?\" + (x.DeviceID + @"\").ToLower().Replace(@"\", "#");
                                    FirmwareDlls.Add(new FirmwareDll(fullPath, optional, interfaceName, displayName, version, shutdownUpdate, pnpDeviceId));
                                }
                            }
                        }
                    }

                    #endregion
                }
            }
            catch (Exception ex)
            {                
                // Any exception thrown while reading the first file, such as malformed XML or a
                // failing WMI query, ends Load with false. Lists and properties filled so far are
                // left as they are.
                Global.Log.Error("Caught exception");
                Global.LogException(ex);
                Global.Log.TraceOut("false");
                return false;
            }

            // load config from second file(Device). it is optional. 
            try
            {
                Global.Log.Verbose("Loading second configuration file {0}", path);

                // Load the file
                XmlDocument xmlDoc = new XmlDocument();
                // This file is optional: when it is missing, an embedded copy is used and its
                // signature is not checked.
                String absolutePath = Path.GetFullPath(Path.Combine(path, SECOND_CONFIG_FILE_NAME));
                Global.Log.Verbose("Absolute path: {0}", absolutePath);

                if (!File.Exists(absolutePath))
                {
                    Global.Log.Warning("Second config file is not existed!");

                    // load default config file  in resource
                    Assembly assm = Assembly.GetExecutingAssembly();
                    // If no resource has this name, GetManifestResourceStream returns null and the
                    // StreamReader constructor throws, so the catch below returns false.
                    string defaultConfigFile = @"IXVEVO.HPFIDevice.xml";
                    using (Stream stream = assm.GetManifestResourceStream(defaultConfigFile))
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            xmlDoc.LoadXml(sr.ReadToEnd());
                        }
                    }
                }
                else
                {
                    // Verify the signature of the file
                    try
                    {
                        // A second file that is present must pass the same signature check as the
                        // first one before it is loaded.
                        if (!HPSignVerifying.VerifyExternalSignatureSHA256(absolutePath))
                        {
                            Global.Log.Error("IXVEVO signature verification failed for config file: {0}", absolutePath);
                            Global.Log.TraceOut("false");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.Log.Error("Exception attempting to validate signature of config file: {0}", absolutePath);
                        Global.LogException(ex);
                        Global.Log.TraceOut("false");
                        return false;
                    }

                    xmlDoc.Load(absolutePath);
                }

                // Reset
                this.ResetAllowed = true;

                // Allowed policies
                this.SetPackageAllowed = true;
                this.HideStageOption = true;

                // Load the package node
                XmlNode packageNode = xmlDoc.SelectSingleNode(TOPLEVEL_NODE);

                if (packageNode == null)
                {
                    Global.Log.Error("Top level node not found in xml: " + TOPLEVEL_NODE);
                    Global.Log.TraceOut("false");
                    return false;
                }

                // Find all the devices.
                XmlNodeList deviceList = packageNode.SelectNodes(DEVICE_NODE);
                XmlNode deviceNodeMatched = null;
                // Picks the first Device entry whose PID exactly equals (case-sensitively) the PID
                // of some connected DeviceDll. For example, with docks whose PIDs are "AAAA" and
                // "BBBB" connected, the first entry listing either one wins, and later entries are
                // ignored.
                foreach (XmlNode deviceNode in deviceList)
                {
                    string pid = "";
                    if (deviceNode != null)
                    {
                        // Find the next dll
                        XmlNode pidNode = deviceNode.SelectSingleNode(PID_NODE);
                        if (pidNode != null)
                        {
                            Global.Log.Information("Device PID: {0}", pidNode.InnerText);
                            pid = pidNode.InnerText;

                            // find the dll node matching the pid
                            foreach (DeviceDll d in DeviceDlls)
                            {
                                // Only DeviceDlls from connected devices are compared here, so
                                // with nothing connected no entry can match.
                                if (d.DevicePID.Equals(pid))
                                {
                                    deviceNodeMatched = deviceNode;
                                    break;
                                }
                            }
                            if (deviceNodeMatched != null)
                            {
                                // already got the one matched
                                break;
                            }
                        }
                        else
                        {
                            Global.Log.Warning("Device node contained no PID node.");
                        }
                    }
                    else
                    {
                        Global.Log.Warning("No device node found in second config.");
                    }
                }

                // will use top node 
                if (deviceNodeMatched == null)
                {
                    // With no matching Device entry, the policy elements are read straight from
                    // the top-level node, so the file can give package-wide defaults.
                    deviceNodeMatched = packageNode;
                }

                if (deviceNodeMatched != null)
                {
                    XmlNode projectNameNode = deviceNodeMatched.SelectSingleNode(PROJECT_NAME_NODE);
                    if (projectNameNode != null)
                    {
                        Global.Log.Verbose("Project Name = {0}", projectNameNode.InnerText);
                        ProjectName = projectNameNode.InnerText;
                        ProjectName = ProjectName.Replace("/", "&");
                    }

                    XmlNode resetAllowedNode = deviceNodeMatched.SelectSingleNode(RESET_ALLOWED_NODE);
                    // Like SetPackageAllowed and HideStageRadio below, only the text "false"
                    // changes the value, and it can only switch the flag off from its starting
                    // value of true.
                    if (resetAllowedNode != null && resetAllowedNode.InnerText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("Reset not allowed.");
                        ResetAllowed = false;
                    }

                    XmlNode setPackageAllowedNode = deviceNodeMatched.SelectSingleNode(SET_PACKAGE_ALLOWED_NODE);
                    if (setPackageAllowedNode != null && setPackageAllowedNode.InnerText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("Set packagenot not allowed.");
                        SetPackageAllowed = false;
                    }

                    XmlNode hideStageOptionNode = deviceNodeMatched.SelectSingleNode(HIDE_STAGE_RADIO_NODE);
                    if (hideStageOptionNode != null && hideStageOptionNode.InnerText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("Not Hide Stage Radio");
                        HideStageOption = false;
                    }

                    // This and DetectPlatformForUpdateMode can only be switched on. A "false"
                    // leaves the value that came from the nexusXDevice argument.
                    XmlNode allowFirmwareUpdateModeNode = deviceNodeMatched.SelectSingleNode(ALLOW_FIRMWARE_UPDATE_MODE_NODE);
                    if (allowFirmwareUpdateModeNode != null && allowFirmwareUpdateModeNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("No Firmware Update Mode Node");
                        AllowedFirmwareUpdateMode = true;
                    }

                    XmlNode detectPlatformForUpdateModeNode = deviceNodeMatched.SelectSingleNode(DETECT_PLATFORM_FOR_UPDATE_MODE);
                    if (detectPlatformForUpdateModeNode != null && detectPlatformForUpdateModeNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("No Detect Platform For Update Mode Node");
                        DetectPlatformForUpdateMode = true;
                    }
                }
                else
                {
                    Global.Log.Warning("No PID of device node matched in second config.");
                }
            }
            catch (Exception ex)
            {
                Global.Log.Error("Caught exception");
                Global.LogException(ex);
                Global.Log.TraceOut("false");
                return false;
            }

            // HideStageOption will not be changed in second config for Nexus X device
            if (nexusXDevice)
            {
                this.HideStageOption = true;
                this.AllowedFirmwareUpdateMode = true;
                this.DetectPlatformForUpdateMode = true;
            }

            // Reaching this point means both configs parsed. FirmwareDlls may still be empty when
            // no per-device firmware found a device.
            Global.Log.TraceOut("true");
            return true;
        }

        #endregion
    }

    #endregion
}
