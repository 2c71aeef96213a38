using System;
using System.IO;
using IXVEVO.FirmwareInstaller;
using Xunit;

namespace IXVEVO.Tests
{
    public class ConfigReaderTests
    {
        [Fact]
        public void Load_RefusesUnsignedAndBadlySignedPackages()
        {
            string dir = TestFiles.NewFolder();
            string config = Path.Combine(dir, "HPFIConfig.xml");
            File.WriteAllText(config, "<FirmwareCollectionPackage><Name>Dock</Name><Type>dock</Type></FirmwareCollectionPackage>");

            Assert.False(new ConfigReader().Load(dir));
            Assert.Contains("signature verification failed for config file: " + config, TestFiles.TraceLog());

            File.WriteAllText(config + ".sig", "not a signature");
            Assert.False(new ConfigReader().Load(dir));
            Assert.Contains("Exception attempting to validate signature of config file: " + config, TestFiles.TraceLog());
        }
    }

    public class DeviceTests
    {
        [Fact]
        public void DeviceC_DrivesTheHelperDll()
        {
            DeviceDll dll = new DeviceDll(TestFiles.Stub("hpfi_device.dll"), "03F0", "0BAF", "SN12345678XYZ");
            FirmwareInstaller.DeviceC device = new FirmwareInstaller.DeviceC();
            Assert.True(device.Load(dll));
            Assert.Equal("SN12345678", dll.DeviceSerialNumber);
            Assert.Equal("03:F0:0B:AF:00:00", dll.DeviceMACAddress);

            Assert.True(device.SetPackageVersion(new Version(1, 2, 3, 4)));
            Version version = null;
            Assert.True(device.GetPackageVersion(ref version));
            Assert.Equal(new Version(1, 2, 3, 4), version);
            Assert.True(device.Reset());
            Assert.True(device.CheckUpdateCapacity(ref version));
            Assert.Equal(new Version(1, 0, 0, 0), version);
            Assert.True(device.SetPowerSensitivity(new Version(2, 0)));
            Assert.True(device.SetChassisType(10));
            int chassis = 0;
            Assert.True(device.GetChassisType(ref chassis));
            Assert.Equal(10, chassis);

            // Without the optional device-ID export, the chassis calls skip the device selection.
            FirmwareInstaller.DeviceC noId = new FirmwareInstaller.DeviceC();
            Assert.True(noId.Load(new DeviceDll(TestFiles.Stub("hpfi_device_noid.dll"), "03F0", "0BAF", "")));
            Assert.True(noId.SetChassisType(7));
            Assert.True(noId.GetChassisType(ref chassis));
            Assert.Equal(7, chassis);

            // The other version's copy drives the same device.
            IXVEVO.DeviceC other = new IXVEVO.DeviceC();
            Assert.True(other.Load(dll));
            version = null;
            Assert.True(other.GetPackageVersion(ref version));
            Assert.Equal(new Version(1, 2, 3, 4), version);
        }

        [Fact]
        public void DeviceC_LoadFailsWithoutAMandatoryExportOrFile()
        {
            Assert.False(new FirmwareInstaller.DeviceC().Load(new DeviceDll(TestFiles.Stub("hpfi_firmware.dll"), "03F0", "0BAF", "")));
            Assert.False(new FirmwareInstaller.DeviceC().Load(new DeviceDll(TestFiles.Stub("missing.dll"), "03F0", "0BAF", "")));
        }

        [Fact]
        public void RescanAllDevices_Succeeds()
        {
            Assert.Equal(DeviceManagerScan.CrSuccess, DeviceManagerScan.RescanAllDevices());
        }
    }

    public class LogWriterTests
    {
        [Fact]
        public void InstallLog_AppendsTimestampedLinesAndStartsOverPastOneMillionBytes()
        {
            string path = Path.Combine(TestFiles.NewFolder(), "install.log");
            File.WriteAllText(path, "earlier run\n");
            InstallLogWriter.InitializeLog(path, true).WriteLine("User started install");
            InstallLogWriter.Log.Close();
            string[] lines = File.ReadAllLines(path);
            Assert.Equal("earlier run", lines[0]);
            Assert.Matches(@"^\[\d\d.\d\d.\d{4} \d\d:\d\d:\d\d\]User started install$", lines[1]);

            File.WriteAllText(path, new string('x', 1000001));
            InstallLogWriter.InitializeLog(path, true).Close();
            Assert.Equal(0, new FileInfo(path).Length);
        }

        [Fact]
        public void Logs_DiscardLinesWithoutPathOrPermission()
        {
            InstallLogWriter.InitializeLog("").WriteLine("dropped");

            string path = Path.Combine(TestFiles.NewFolder(), "check.log");
            CheckVersionLogWriter.InitializeLog(path, false).WriteLine("dropped");
            Assert.False(File.Exists(path));

            CheckVersionLogWriter.InitializeLog(path, true).WriteLine("Dock 1.0.0.0");
            CheckVersionLogWriter.Log.Close();
            Assert.Equal("Dock 1.0.0.0" + Environment.NewLine, File.ReadAllText(path));
        }
    }
}
