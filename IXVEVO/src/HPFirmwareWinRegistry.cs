using Microsoft.Win32;

namespace IXVEVO
{
    /// <summary>
    /// The installer's settings and shutdown-update state in the registry, one subkey per package.
    /// Only Windows has a registry; elsewhere every access throws.
    /// </summary>
    public class HPFirmwareWinRegistry
    {
        private const string BASE_KEY = @"SOFTWARE\IXVEVO\FirmwareInstaller";

        private string keyPath = BASE_KEY;

        /// <summary>
        /// The bit of UpdateFirmwareAutoShutdown that marks a pending shutdown update.
        /// </summary>
        public readonly int SHUTDOWN_UPDATE_BIT = 1;

        public void SwitchToSubKey(string subKey)
        {
            keyPath = BASE_KEY + @"\" + subKey;
        }

        /// <summary>
        /// PNP device ids of the docks of a shutdown update, each followed by ";".
        /// </summary>
        public string InstalledDock
        {
            get { return (string)Read("InstalledDock", ""); }
            set { Write("InstalledDock", value); }
        }

        public int UpdateFirmwareAutoShutdown
        {
            get { return (int)Read("UpdateFirmwareAutoShutdown", 0); }
            set { Write("UpdateFirmwareAutoShutdown", value); }
        }

        /// <summary>
        /// Minutes; -1 when not set.
        /// </summary>
        public int PostponeTime { get { return (int)Read("PostponeTime", -1); } }

        /// <summary>
        /// Seconds; -1 when not set.
        /// </summary>
        public int PostponeCountdown { get { return (int)Read("PostponeCountdown", -1); } }

        /// <summary>
        /// -1 when not set.
        /// </summary>
        public int PostponeMax { get { return (int)Read("PostponeMax", -1); } }

        private object Read(string name, object defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key?.GetValue(name, defaultValue) ?? defaultValue;
            }
        }

        private void Write(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
