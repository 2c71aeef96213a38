/*
 * Loads and saves a firmware-package configuration as XML through XmlSerializer, and defines the
 * classes the XML maps onto. HPFIConfig's constructor checks the path, deserializes a
 * FirmwareCollectionPackage and rejects it unless it holds at least one firmware. Serialize writes
 * that Package back out. Every setting is kept as raw element text, and the package indexer finds
 * a Firmware by its Class. HPFirmwareInstaller only hands a fixed name to its base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

// Reference to the HPFIrmwareInstall.dll  !!!!
using IXVEVO.FirmwareInstall;

namespace IXVEVO.HPDocks
{
    /// <summary>
    /// Firmware installer object.
    /// </summary>
    public class HPFirmwareInstaller : FirmwareInstallBase
    {
        /// <summary>
        /// Passes the fixed name "HPFirmwareInstaller" to the base constructor and adds no state of
        /// its own.
        /// </summary>
        public HPFirmwareInstaller()
            : base("HPFirmwareInstaller")
        {
            
        }
    }


    /// <summary>
    /// Firmware Install Configuration class to serialize/deserialize to/from XMl file.
    /// </summary>
    public class HPFIConfig
    {
        /// <summary>
        /// Get-only and assigned once by the constructor; after a successful construction it is
        /// non-null and holds at least one Firmware.
        /// </summary>
        public FirmwareCollectionPackage Package { get; }

        /// <summary>
        /// Intantiates HPFIConfig class object from passed configFilePath XML file.
        /// </summary>
        /// <param name="configFilePath">Full path to the XML configuration file.</param>
        /// <exception cref="Exception"></exception>
        public HPFIConfig(string configFilePath)
        {
            // Existence is checked before the extension, so a missing "a.txt" reports "not found"
            // rather than a wrong extension.
            if (!File.Exists(configFilePath))
            {
                throw new Exception("XML (.xml) file not found: " + configFilePath);
            }
            else if (Path.GetExtension(configFilePath).ToLower() != ".xml")
            {
                // The extension is lower-cased first, so "Config.XML" passes, while
                // "config.xml.bak" fails because its extension is ".bak".
                throw new Exception("XML (.xml) file extension expected: " + configFilePath);
            }
            Package = DeserializeToObject<FirmwareCollectionPackage>(configFilePath);
            // The checks short-circuit left to right, so Firmwares is only read once Package is
            // known to be non-null; a missing or empty firmware list is rejected.
            if (Package == null || Package.Firmwares == null || Package.Firmwares.Count == 0)
            {
                throw new Exception("XML (.xml) file configuration is incomplete: " + configFilePath);
            }
        }

        /// <summary>
        /// Private method to deserialize the passed XML file object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filepath"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private static T DeserializeToObject<T>(string filepath) where T : class
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                // The reader is disposed even when Deserialize throws; malformed XML surfaces as
                // InvalidOperationException, which reaches the caller through the catch below.
                using (StreamReader sr = new StreamReader(Path.GetFullPath(filepath)))
                {
                    return (T)ser.Deserialize(sr);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Serialize the Package Configuration object to XML.
        /// Based on your configuration this file will be used for the Firmware Installation.
        /// </summary>
        /// <param name="filePath">Full path filename of the serialized XML file.</param>
        public void Serialize(string filePath)
        {
            // Uses the same root type as loading, so the output can be read by a new HPFIConfig if
            // its name ends in .xml, which Serialize itself does not check.
            XmlSerializer ser = new XmlSerializer(typeof(FirmwareCollectionPackage));
            // Creates the file or overwrites an existing one; the target directory must already
            // exist.
            using (StreamWriter sr = new StreamWriter(Path.GetFullPath(filePath)))
            {
                ser.Serialize(sr, Package);
            }
        }
    }

    /// <summary>
    /// Firmware collection package schema.
    /// </summary>
    [XmlRoot(ElementName = "FirmwareCollectionPackage")]
    public class FirmwareCollectionPackage
    {
        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("Type")]
        public string Type { get; set; }

        [XmlElement("ParallelUpdates")]
        public string ParallelUpdates { get; set; }

        [XmlElement("PackageVersion")]
        public string PackageVersion { get; set; }

        [XmlElement("ShowConsole")]
        public string ShowConsole { get; set; }

        [XmlElement("UpgradeCode")]
        public string UpgradeCode { get; set; }

        [XmlElement("InstallTime")]
        public string InstallTime { get; set; }

        [XmlElement("PopupAllowed")]
        public string PopupAllowed { get; set; }

        /// <summary>
        /// XmlElement on a list puts each &lt;Device&gt; directly under the root, with no wrapper
        /// element.
        /// </summary>
        [XmlElement("Device")]
        public List<Device> Devices { get; set; }

        /// <summary>
        /// Unlike Devices, firmwares are wrapped: &lt;Firmwares&gt; holds repeated &lt;Firmware&gt;
        /// elements.
        /// </summary>
        [XmlArray("Firmwares")]
        [XmlArrayItem("Firmware", typeof(Firmware))]
        public List<Firmware> Firmwares { get; set; }

        /// <summary>
        /// Compares the key with Class, not DisplayName, ignoring case, and returns the first match
        /// or null, so a second entry with the same Class is never reached. Firmwares must be
        /// non-null, which the HPFIConfig constructor ensures for its Package.
        /// </summary>
        public Firmware this[string displayName] => Firmwares.FirstOrDefault(s => string.Equals(s.Class, displayName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Firmware device object.
    /// </summary>
    public class Device
    {
        [XmlElement("VID")]
        public string VID { get; set; }

        [XmlElement("PID")]
        public string PID { get; set; }

        [XmlElement("Path86")]
        public string Path86 { get; set; }

        [XmlElement("Path64")]
        public string Path64 { get; set; }
    }

    /// <summary>
    /// Firmware object.
    /// </summary>
    public class Firmware
    {
        [XmlElement("RequireVID")]
        public string RequireVID { get; set; }

        [XmlElement("RequirePID")]
        public string RequirePID { get; set; }

        [XmlElement("HWID")]
        public string HWID { get; set; }

        [XmlElement("Path86")]
        public string Path86 { get; set; }

        [XmlElement("Path64")]
        public string Path64 { get; set; }

        [XmlElement("Class")]
        public string Class { get; set; }

        [XmlElement("DisplayName")]
        public string DisplayName { get; set; }

        [XmlElement("Version")]
        public string Version { get; set; }

        [XmlElement("VID")]
        public string VID { get; set; }

        [XmlElement("PID")]
        public string PID { get; set; }

        [XmlElement("UsagePage")]
        public string UsagePage { get; set; }

        /// <summary>
        /// Written as &lt;UsagePageNew&gt; wrapping repeated &lt;Value&gt; elements, separate from
        /// the single UsagePage element.
        /// </summary>
        [XmlArray("UsagePageNew")]
        [XmlArrayItem("Value", typeof(string))]
        public List<string> UsagePageNew { get; set; }

        /// <summary>
        /// The XML element is UsageTLCollection; the property name does not match it.
        /// </summary>
        [XmlElement("UsageTLCollection")]
        public string UsageTLC { get; set; }

        [XmlElement("VersionFeatureUsage")]
        public string VersionFeatureUsage  { get; set; }

        [XmlElement("VersionFeatureReportId")]
        public string VersionFeatureReportId { get; set; }

        [XmlElement("CabFileName")]
        public string CabFileName { get; set; }

        [XmlElement("DriverName")]
        public string DriverName { get; set; }

        [XmlElement("BaseInfFileName")]
        public string BaseInfFileName { get; set; }

        /// <summary>
        /// Element names are case-sensitive, so the XML must spell this InstallBaseINF.
        /// </summary>
        [XmlElement("InstallBaseINF")]
        public string InstallBaseInf { get; set; }

        [XmlElement("BinFileName")]
        public string BinFileName { get; set; }

        /// <summary>
        /// Serialized as &lt;Offers&gt; wrapping one &lt;FileName&gt; per entry.
        /// </summary>
        [XmlArray("Offers")]
        [XmlArrayItem("FileName", typeof(string))]
        public List<string> Offers { get; set; }

        [XmlElement("VersionFormat")]
        public string VersionFormat { get; set; }

        /// <summary>
        /// These two lists use XmlElement, so each item is a repeated &lt;OfferVersionFormats&gt;
        /// or &lt;VersionFormats&gt; element with no wrapper.
        /// </summary>
        [XmlElement("OfferVersionFormats")]
        public List<string> OfferVersionFormats { get; set; }

        [XmlElement("VersionFormats")]
        public List<string> VersionFormats { get; set; }

        [XmlElement("OfferVersionFormat")]
        public string OfferVersionFormat { get; set; }

        [XmlElement("ExtnInfFileName")]
        public string ExtnInfFileName { get; set; }

        [XmlElement("UsePnpUtil")]
        public string UsePnpUtil { get; set; }

        [XmlElement("Optional")]
        public string Optional { get; set; }

        [XmlElement("ShutdownUpdate")]
        public string ShutdownUpdate { get; set; }

        [XmlElement("UpdateStartDelay")]
        public string UpdateStartDelay { get; set; }

        [XmlElement("UpdateTime")]
        public string UpdateTime { get; set; }

        [XmlElement("ResetTime")]
        public string ResetTime { get; set; }

        [XmlElement("CaptureTrace")]
        public string CaptureTrace { get; set; }
    }
}
