using System;
using System.IO;
using System.Linq;
using IXVEVO.FirmwareInstaller;
using IXVEVO.HPDocks;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// A dock package folder: its config, one offer file, and a dock driver stand-in file.
    /// </summary>
    static class DockPackage
    {
        public const string Config =
            "<FirmwareCollectionPackage><Name>Dock</Name><Type>dock</Type><PackageVersion>1.0.0</PackageVersion><Firmwares>" +
            "<Firmware><Path64>IXVEVOHPDocks.dll</Path64><Class>HPFirmwareInstaller</Class><DisplayName>Dock firmware</DisplayName>" +
            "<Version>2.0.0.0</Version><Offers><FileName>dock.offer.bin</FileName></Offers><VersionFormat>16</VersionFormat><UpdateTime>5</UpdateTime></Firmware>" +
            "</Firmwares></FirmwareCollectionPackage>";

        /// <summary>
        /// Component word 0x12340000, version 2.0.0.0, product word 0xABCD0123.
        /// </summary>
        public static readonly byte[] OfferBytes = { 0x00, 0x00, 0x34, 0x12, 0x00, 0x00, 0x00, 0x02, 0, 0, 0, 0, 0x23, 0x01, 0xCD, 0xAB };

        /// <summary>
        /// Replies of START, CANCEL, RECEIVE_STATUS (1 = success) and GET_VERSION.
        /// </summary>
        public const string Driver = "10 00\n20 00\n30 01\n40 04 03 02 01\n";

        public static string Create()
        {
            string dir = TestFiles.NewFolder();
            File.WriteAllText(Path.Combine(dir, "HPFIConfig.xml"), Config);
            File.WriteAllBytes(Path.Combine(dir, "dock.offer.bin"), OfferBytes);
            File.WriteAllText(Path.Combine(dir, "dock"), Driver);
            // The plug-in's native calls resolve from its own folder, where the host stand-ins go too.
            foreach (string file in new[] { "IXVEVOHPDocks.dll", "kernel32.dll", "setupapi.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            }
            return dir;
        }
    }

    public class HPFIConfigTests
    {
        [Fact]
        public void Config_LoadsLooksUpByClassAndSerializes()
        {
            string dir = DockPackage.Create();
            HPFIConfig config = new HPFIConfig(Path.Combine(dir, "HPFIConfig.xml"));
            // Lookup is by Class and ignores case, so the mixed-case key finds the entry, while a
            // DisplayName finds nothing and gives null.
            Firmware firmware = config.Package["hpfirmwareINSTALLER"];
            Assert.Equal("Dock firmware", firmware.DisplayName);
            Assert.Equal("dock.offer.bin", Assert.Single(firmware.Offers));
            Assert.Null(config.Package["Dock firmware"]);

            // A serialize-then-reload round trip must keep UpdateTime and the offer list.
            config.Serialize(Path.Combine(dir, "copy.xml"));
            Firmware copy = new HPFIConfig(Path.Combine(dir, "copy.xml")).Package["HPFirmwareInstaller"];
            Assert.Equal(firmware.UpdateTime, copy.UpdateTime);
            Assert.Equal(firmware.Offers, copy.Offers);
        }

        [Fact]
        public void Config_ThrowsForMissingWrongOrIncompleteFiles()
        {
            string dir = TestFiles.NewFolder();
            string missing = Path.Combine(dir, "none.xml");
            // Each failing case throws with a message ending in the path. The cases are a missing
            // file, a non-.xml extension even when the content is valid, and a package with no
            // firmware entries.
            Assert.Equal("XML (.xml) file not found: " + missing, Assert.ThrowsAny<Exception>(() => new HPFIConfig(missing)).Message);

            string text = Path.Combine(dir, "config.txt");
            File.WriteAllText(text, DockPackage.Config);
            Assert.Equal("XML (.xml) file extension expected: " + text, Assert.ThrowsAny<Exception>(() => new HPFIConfig(text)).Message);

            string empty = Path.Combine(dir, "empty.xml");
            File.WriteAllText(empty, "<FirmwareCollectionPackage><Name>Dock</Name><Firmwares/></FirmwareCollectionPackage>");
            Assert.Equal("XML (.xml) file configuration is incomplete: " + empty, Assert.ThrowsAny<Exception>(() => new HPFIConfig(empty)).Message);
        }
    }

    public class OfferTests
    {
        [Fact]
        public void Offer_ReadsTheHeaderAndSavesItsFlags()
        {
            string path = Path.Combine(TestFiles.NewFolder(), "offer.bin");
            byte[] bytes = (byte[])DockPackage.OfferBytes.Clone();
            bytes[4] = 0x10; // revision 0x10
            File.WriteAllBytes(path, bytes);

            // The same revision byte fills the last version part as 16 with version format 16 and
            // as 10 with format 10.
            Assert.Equal(new Version(2, 0, 0, 16), new Offer(path, 16).VersionNew);
            Offer offer = new Offer(path, 10);
            Assert.Equal(new Version(2, 0, 0, 10), offer.VersionNew);
            Assert.Equal(0x34u, offer.ComponentInformation.ComponentId);
            Assert.Equal(0x12u, offer.ComponentInformation.Token);
            Assert.Equal(0xABCDu, offer.ProductInformation.ProductId);
            Assert.Equal(3u, offer.ProductInformation.ProtocolRevision);
            Assert.Equal(2u, offer.ProductInformation.Bank);
            Assert.Equal(1u, offer.ProductInformation.Milestone);
            Assert.True(offer.ComponentInformation.Stage);
            Assert.False(offer.ComponentInformation.ForceUpdate);

            // Flipping both flags and saving must round-trip: the reloaded offer keeps the new
            // flags, and its component word is 0x12340000 with 0x8000 and 0x4000 set.
            offer.ComponentInformation.ForceUpdate = true;
            offer.ComponentInformation.Stage = false;
            offer.Save(path);
            Offer saved = new Offer(path, 10);
            Assert.True(saved.ComponentInformation.ForceUpdate);
            Assert.False(saved.ComponentInformation.Stage);
            Assert.Equal(0x12340000u | 0x8000u | 0x4000u, saved.ComponentInformation.ToUInt32());

            // Ten bytes is shorter than the header, so reading stops with EndOfStreamException
            // instead of returning a partial offer.
            File.WriteAllBytes(path, bytes.Take(10).ToArray());
            Assert.Throws<EndOfStreamException>(() => new Offer(path, 16));
        }
    }

    public class HPDocksIOCTLTests
    {
        [Fact]
        public void Driver_AnswersVersionAndTransactions()
        {
            string dock = Path.Combine(DockPackage.Create(), "dock");
            using (HPDocksIOCTL device = HPDocksIOCTL.GetDevice(dock, new Logger("DriverTest")))
            {
                Assert.Equal("01.02.03.04", device.GetVersion());
                // Each request is written to dock.last, so the flag arguments can be checked
                // there: (true, false) and (false, true) swap the two bytes after the command
                // byte.
                Assert.Equal(StartTransactionStatus.Success, device.StartTransaction(true, false));
                Assert.StartsWith("10 02 01 55 00", File.ReadAllText(dock + ".last"));
                device.StartTransaction(false, true);
                Assert.StartsWith("10 01 02 55 00", File.ReadAllText(dock + ".last"));

                File.WriteAllText(dock, "10 07\n");
                Assert.Equal((StartTransactionStatus)7, device.StartTransaction(false, false));
                Assert.Equal("0.0.0.0", device.GetVersion());
                Assert.Equal(ReceiveStatus.DeviceIoControlFailed, device.ReceiveStatusTransaction());
                Assert.Equal(CancelTransactionStatus.DeviceIoControlFailed, device.CancelTransaction());
            }

            // An invalid handle gives null instead of a device, while a path that does not exist
            // throws with the system message for Win32 error 2.
            Assert.Null(HPDocksIOCTL.GetDevice(new IntPtr(DeviceIOCTL.INVALID_HANDLE_VALUE), new Logger("DriverTest")));
            string missing = dock + ".gone";
            Exception ex = Assert.ThrowsAny<Exception>(() => HPDocksIOCTL.GetDevice(missing, new Logger("DriverTest")));
            Assert.Equal(new System.ComponentModel.Win32Exception(2).Message, ex.Message);

            // Entries in the error table are padded, hence the Trim.
            Assert.Equal("ERROR_STATUS_UPDATE_FAILED", DriverErrorCodes.ErrorCodes[0xFF].Trim());
        }
    }

    public class DockPluginTests
    {
        [Fact]
        public void Plugin_ReadsAndInstallsTheDockThroughItsDriver()
        {
            string dir = DockPackage.Create();
            IFirmware firmware = Assert.Single(TestFiles.Load(TestFiles.Dll(Path.Combine(dir, "IXVEVOHPDocks.dll"), "HPFirmwareInstaller", Path.Combine(dir, "dock"))));
            // A managed plug-in comes back wrapped as FirmwareCSharp.
            Assert.IsType<FirmwareCSharp>(firmware);

            firmware.ReadPackagedFirmwareInfo();
            firmware.ReadInstalledFirmwareInfo();
            Assert.Equal("2.0.0.0", firmware.PackagedFirmwareInfo.Version.ToString());
            Assert.Equal("1.2.3.4", firmware.InstalledFirmwareInfo.Version.ToString());
            Assert.True(firmware.OutOfDate());

            firmware.Install(true);
            Assert.Equal(HPFI_RESULT.SUCCESS, firmware.InstallResultFirmwareInfo.Result);
            Assert.Equal("1.2.3.4", firmware.InstallResultFirmwareInfo.Version.ToString());
            Assert.True(new Offer(Path.Combine(dir, "dock.offer.bin"), 16).ComponentInformation.ForceUpdate);
        }

        [Fact]
        public void Plugin_ReportsADockThatIsNotThere()
        {
            string dir = DockPackage.Create();
            // Without a device path the plug-in finds no dock and reports DEVICE_NOT_CONNECTED.
            IFirmware firmware = Assert.Single(TestFiles.Load(TestFiles.Dll(Path.Combine(dir, "IXVEVOHPDocks.dll"))));
            firmware.ReadInstalledFirmwareInfo();
            Assert.Equal(HPFI_RESULT.DEVICE_NOT_CONNECTED, firmware.InstalledFirmwareInfo.Result);
            Assert.Equal("Dock not found", firmware.InstalledFirmwareInfo.ErrorMsg);

            // Removing the offer file turns the packaged read into PACKAGED_FIRMWARE_MISSING, with
            // the file name in the message.
            File.Delete(Path.Combine(dir, "dock.offer.bin"));
            firmware.ReadPackagedFirmwareInfo();
            Assert.Equal(HPFI_RESULT.PACKAGED_FIRMWARE_MISSING, firmware.PackagedFirmwareInfo.Result);
            Assert.Contains("dock.offer.bin", firmware.PackagedFirmwareInfo.ErrorMsg);
        }
    }
}
