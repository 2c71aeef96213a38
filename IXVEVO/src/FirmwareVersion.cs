using System;

namespace IXVEVO
{
    /// <summary>
    /// A firmware version of two to four numeric parts, compared part by part.
    /// </summary>
    public class FirmwareVersion
    {
        private readonly Version version;

        public FirmwareVersion() : this(0, 0) { }

        /// <summary>
        /// Throws for text that is not two to four numeric parts, e.g. "1" or "1.2.x".
        /// </summary>
        public FirmwareVersion(string version)
        {
            this.version = Version.Parse(version);
        }

        public FirmwareVersion(int major, int minor) { version = new Version(major, minor); }

        public FirmwareVersion(int major, int minor, int build) { version = new Version(major, minor, build); }

        public FirmwareVersion(int major, int minor, int build, int revision) { version = new Version(major, minor, build, revision); }

        public static bool operator >(FirmwareVersion a, FirmwareVersion b) { return a?.version > b?.version; }

        public static bool operator <(FirmwareVersion a, FirmwareVersion b) { return a?.version < b?.version; }

        public override string ToString() { return version.ToString(); }
    }

    /// <summary>
    /// The answer of one plug-in call: what was read or installed, and how it went.
    /// </summary>
    public class FirmwareInfo
    {
        public string Name { get; set; }
        public FirmwareVersion Version { get; set; }
        public HPFI_RESULT Result { get; set; }
        public string ErrorMsg { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
    }
}
