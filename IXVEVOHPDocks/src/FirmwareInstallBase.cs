using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.HPDocks;

namespace IXVEVO.FirmwareInstall
{
    /// <summary>
    /// A dock plug-in: its firmware is the entry of the package config beside the plug-in whose
    /// Class is the installer's name; the packaged version comes from that entry's offer files, the
    /// installed one from the dock driver, which also runs the update.
    /// </summary>
    public abstract class FirmwareInstallBase : IFirmwareInstall22
    {
        /// <summary>
        /// Device interface class under which the dock driver registers.
        /// </summary>
        public static readonly Guid DOCK_INTERFACE_GUID = new Guid("5B4B3F6E-8A1D-4C3B-9C2E-7D4F1A6B2C90");

        private const string CONFIG_FILE_NAME = "HPFIConfig.xml";
        private const int DEFAULT_UPDATE_SECONDS = 600;

        private readonly string name;
        protected readonly Logger logger;

        protected FirmwareInstallBase(string name)
        {
            this.name = name;
            logger = new Logger(name);
        }

        public FirmwareInfo PackagedFirmwareInfo() { return PackagedFirmwareInfo(new FirmwareOption()); }

        public FirmwareInfo InstalledFirmwareInfo() { return InstalledFirmwareInfo(new FirmwareOption()); }

        public FirmwareInfo Install() { return Install(new FirmwareOption()); }

        public FirmwareInfo Install(bool bForce = false) { return Install(new FirmwareOption { force = bForce }); }

        /// <summary>
        /// Stage = update on disconnect: the dock takes the firmware when it is unplugged.
        /// </summary>
        public FirmwareInfo Stage(bool bForce = false) { return Install(new FirmwareOption { force = bForce, stage = true }); }

        public FirmwareInfo PackagedFirmwareInfo(FirmwareOption option)
        {
            return Run("Reading packaged firmware", HPFI_RESULT.PACKAGED_FIRMWARE_MISSING, firmware =>
            {
                Offer offer = Offers(firmware).Select(path => new Offer(path, VersionBase(firmware))).First();
                logger.AppendLog("Packaged version: " + offer.VersionNew);
                return Info(firmware, HPFI_RESULT.SUCCESS, new FirmwareVersion(offer.VersionNew.ToString()));
            });
        }

        public FirmwareInfo InstalledFirmwareInfo(FirmwareOption option)
        {
            return Run("Reading installed firmware", HPFI_RESULT.DEVICE_NOT_CONNECTED, firmware =>
                WithDock(firmware, option, device => Info(firmware, HPFI_RESULT.SUCCESS, ReadVersion(device, firmware))));
        }

        /// <summary>
        /// Marks each offer with the force and stage flags, then runs one driver transaction and
        /// waits for its end, at most the entry's UpdateTime in seconds.
        /// </summary>
        public FirmwareInfo Install(FirmwareOption option)
        {
            return Run("Install", HPFI_RESULT.FAILED, firmware =>
            {
                foreach (string path in Offers(firmware))
                {
                    Offer offer = new Offer(path, VersionBase(firmware));
                    offer.ComponentInformation.ForceUpdate = option.force;
                    offer.ComponentInformation.Stage = option.stage;
                    offer.Save(path);
                    logger.AppendLog("Offer " + path + ": force " + option.force + ", stage " + option.stage);
                }

                return WithDock(firmware, option, device =>
                {
                    logger.AppendLog("Cancel transaction: " + device.CancelTransaction());
                    StartTransactionStatus start = device.StartTransaction(option.force, option.stage);
                    logger.AppendLog("Start transaction: " + start);
                    if (start != StartTransactionStatus.Success)
                    {
                        return Info(firmware, HPFI_RESULT.FAILED, null, "Start transaction failed: " + start);
                    }

                    int seconds = int.TryParse(firmware.UpdateTime, out int s) ? s : DEFAULT_UPDATE_SECONDS;
                    DateTime end = DateTime.Now.AddSeconds(seconds);
                    ReceiveStatus status = device.ReceiveStatusTransaction();
                    while (status == ReceiveStatus.InProgress && DateTime.Now < end)
                    {
                        Thread.Sleep(1000);
                        status = device.ReceiveStatusTransaction();
                    }
                    logger.AppendLog("Transaction status: " + status);

                    switch (status)
                    {
                        case ReceiveStatus.Success:
                            return Info(firmware, HPFI_RESULT.SUCCESS, ReadVersion(device, firmware));
                        case ReceiveStatus.InProgress:
                            return Info(firmware, HPFI_RESULT.INSTALL_TIMEOUT, null, "Update did not end within " + seconds + " seconds");
                        default:
                            return Info(firmware, HPFI_RESULT.FAILED, null, "Update failed: " + status);
                    }
                });
            });
        }

        /// <summary>
        /// Runs one step on the installer's firmware entry; a failure becomes an info with the
        /// given result and its message.
        /// </summary>
        private FirmwareInfo Run(string step, HPFI_RESULT failure, Func<Firmware, FirmwareInfo> call)
        {
            try
            {
                return call(Entry());
            }
            catch (Exception ex)
            {
                logger.AppendLog(step + " failed: " + ex.Message);
                return new FirmwareInfo { Name = name, Result = failure, ErrorMsg = ex.Message };
            }
        }

        /// <summary>
        /// Runs a call on the dock driver: the one the host's PNP device id names, else the first
        /// dock of the interface class; no dock gives DEVICE_NOT_CONNECTED.
        /// </summary>
        private FirmwareInfo WithDock(Firmware firmware, FirmwareOption option, Func<HPDocksIOCTL, FirmwareInfo> call)
        {
            using (HPDocksIOCTL device = string.IsNullOrEmpty(option.PNPDeviceID)
                ? HPDocksIOCTL.GetDevice(DOCK_INTERFACE_GUID, logger)
                : HPDocksIOCTL.GetDevice(option.PNPDeviceID, logger))
            {
                if (device == null)
                {
                    logger.AppendLog("Dock not found");
                    return Info(firmware, HPFI_RESULT.DEVICE_NOT_CONNECTED, null, "Dock not found");
                }
                return call(device);
            }
        }

        private Firmware Entry()
        {
            Firmware firmware = new HPFIConfig(Path.Combine(Logger.FirmwareDir, CONFIG_FILE_NAME)).Package[name];
            if (firmware == null)
            {
                throw new Exception("No firmware of class " + name + " in " + CONFIG_FILE_NAME);
            }
            return firmware;
        }

        private static IEnumerable<string> Offers(Firmware firmware)
        {
            if (firmware.Offers == null || firmware.Offers.Count == 0)
            {
                throw new Exception("No offer file listed for " + firmware.Class);
            }
            return firmware.Offers.Select(file => Path.Combine(Logger.FirmwareDir, file));
        }

        /// <summary>
        /// VersionFormat is the base in which the version bytes read, 16 when it is not given.
        /// </summary>
        private static int VersionBase(Firmware firmware)
        {
            return string.IsNullOrEmpty(firmware.VersionFormat) ? 16 : int.Parse(firmware.VersionFormat);
        }

        private static FirmwareVersion ReadVersion(HPDocksIOCTL device, Firmware firmware)
        {
            int versionBase = VersionBase(firmware);
            return new FirmwareVersion(string.Join(".", device.GetVersion().Split('.').Select(part => Convert.ToInt32(part, versionBase))));
        }

        private static FirmwareInfo Info(Firmware firmware, HPFI_RESULT result, FirmwareVersion version, string message = null)
        {
            return new FirmwareInfo { Name = firmware.DisplayName, Result = result, Version = version, ErrorMsg = message };
        }
    }
}
