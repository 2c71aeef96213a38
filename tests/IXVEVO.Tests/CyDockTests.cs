/*
 * Exercises the CyDock installer on three fronts. A plug-in whose vendor DLL fails digital
 * verification must refuse it and report the failure, both in its packaged info and in a log file
 * it writes. Transport codes must map to installer results. Dock version records must become one
 * firmware entry per component. The first test builds a private folder from copied files, loads it
 * through TestFiles, and then checks the returned info and that folder's log directory.
 */
using System;
using System.IO;
using CyDockInstallerDll;
using CyDockInstallerDll.Properties;
using IXVEVO.FirmwareInstaller;
using Xunit;

namespace IXVEVO.Tests
{
    public class CyDockTests
    {
        [Fact]
        public void Plugin_RefusesTheUnsignedVendorDll()
        {
            string dir = TestFiles.NewFolder();
            // The plug-in, its config and the wintrust.dll copy go into the same fresh folder,
            // which is also where the log directory is looked for afterwards.
            foreach (string file in new[] { "CyDockInstallerDll.dll", "UpdateConfig.xml", "wintrust.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            }
            IFirmware firmware = Assert.Single(TestFiles.Load(TestFiles.Dll(Path.Combine(dir, "CyDockInstallerDll.dll"))));

            firmware.ReadPackagedFirmwareInfo();
            Assert.Equal(HPFI_RESULT.FAILED, firmware.PackagedFirmwareInfo.Result);
            Assert.Equal(Resources.DllVerificationFailed, firmware.PackagedFirmwareInfo.ErrorMsg);
            Assert.Equal(Resources.GenericName, firmware.PackagedFirmwareInfo.Name);
            // Exactly one log file is expected under that folder's log directory, and it must name
            // the digital verification failure.
            string log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, Resources.LogDirectory))));
            Assert.Contains(Resources.DigitalVerificationFailed, log);

            // The refused interface is finalized without calling into the vendor DLL.
            GC.Collect();
            // Collecting and waiting runs that finalizer while the test is still running, so a
            // failure in it surfaces in this test.
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void TransportErrorCode_MapsEachCodeGroup()
        {
            Assert.Equal(HPFI_RESULT.SUCCESS, Utils.TransportErrorCode(0, out string msg));
            Assert.Equal("", msg);
            Assert.Equal(HPFI_RESULT.FAILED, Utils.TransportErrorCode(1, out msg));
            Assert.Equal(Resources.InvalidCallToEzpdDll, msg);
            Assert.Equal(HPFI_RESULT.HPFI_RESULT_ACCESS_DENIED, Utils.TransportErrorCode(2, out msg));
            Assert.Equal(HPFI_RESULT.HPFI_RESULT_IO_ERROR, Utils.TransportErrorCode(3, out msg));
            // Codes without a group of their own, such as 5 or 200, fall to FAILED, and for 200
            // the message stays empty.
            Assert.Equal(HPFI_RESULT.FAILED, Utils.TransportErrorCode(5, out msg));
            Assert.Equal(HPFI_RESULT.FAILED, Utils.TransportErrorCode(200, out msg));
            Assert.Equal("", msg);
        }

        private static CyDockDevVersion Version(int v1, int v2, int v3, int v4)
        {
            return new CyDockDevVersion { version1 = v1, version2 = v2, version3 = v3, version4 = v4 };
        }

        [Fact]
        public void DockData_ConvertsVersionsAndReportsEachComponent()
        {
            CyDockData data = new CyDockData();
            // devVersion has nine slots, but devCount 3 limits the result to three devices.
            CyDockVersion dockVer = new CyDockVersion { devCount = 3, devVersion = new CyDockDevVersion[9] };
            dockVer.devVersion[0] = Version(1, 2, 3, 4);
            // A -1 part is left out of the version, so this record reads 3.4; in the next record
            // the lone 7 shows as 0.7.
            dockVer.devVersion[1] = Version(-1, -1, 3, 4);
            dockVer.devVersion[2] = Version(-1, -1, -1, 7);
            data.SetPackagedVersions(0, dockVer);

            Assert.Equal(3, data.Devices.Count);
            Assert.Equal("1.2.3.4", data.Devices[0].GetPackagedFwInfo().Version.ToString());
            Assert.Equal("3.4", data.Devices[1].GetPackagedFwInfo().Version.ToString());
            FirmwareInfo last = data.Devices[2].GetPackagedFwInfo();
            Assert.Equal("0.7", last.Version.ToString());
            Assert.Equal(HPFI_RESULT.SUCCESS, last.Result);

            // Before any installed versions are set, installed info is FAILED; passing 3 yields
            // HPFI_RESULT_IO_ERROR, the same result TransportErrorCode gives for 3.
            Assert.Equal(HPFI_RESULT.FAILED, data.Devices[0].GetInstalledFwInfo().Result);
            data.SetInstalledVersions(3, default(CyDockVersion));
            Assert.Equal(HPFI_RESULT.HPFI_RESULT_IO_ERROR, data.Devices[0].GetInstalledFwInfo().Result);
        }
    }
}
