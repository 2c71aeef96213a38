/*
 * Tests the host side of the installer. It covers loading a collection of plug-in DLLs, the
 * controller that checks and installs a list of display rows, and the rules FirmwareCSharp applies
 * to a managed plug-in's results. Native plug-ins come from TestFiles.NativePlugin with a packaged
 * and an installed version. The rule tests use an in-memory Plugin whose answers the test swaps
 * between reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.FirmwareInstaller;
using Xunit;

namespace IXVEVO.Tests
{
    public class FirmwareCollectionTests
    {
        [Fact]
        public void LoadCollection_WrapsNativePluginsAndSkipsBadFiles()
        {
            string missing = Path.Combine(TestFiles.NewFolder(), "missing.dll");
            string missingFolder = Path.Combine(TestFiles.NewFolder(), "x64", "Dock.dll");
            // Only the two native plug-ins end up in the collection. The missing file, the stub
            // without an HPFI_ export and the path under a folder that does not exist are each
            // skipped and traced, and the load does not fail.
            List<IFirmware> collection = TestFiles.Load(
                TestFiles.Dll(TestFiles.NativePlugin("2.0.0.0", "1.0.0.0")),
                TestFiles.Dll(missing),
                TestFiles.Dll(TestFiles.Stub("hpfi_device.dll")),
                TestFiles.Dll(missingFolder),
                TestFiles.Dll(TestFiles.NativePlugin("2.0.0.0", "1.0.0.0")));

            Assert.Equal(2, collection.Count);
            Assert.All(collection, firmware => Assert.IsType<FirmwareC>(firmware));
            Assert.Contains("File not found: " + missing, TestFiles.TraceLog());
            Assert.Contains("File not found: " + missingFolder, TestFiles.TraceLog());
            Assert.Contains(TestFiles.Stub("hpfi_device.dll") + " lacks an HPFI_ export", TestFiles.TraceLog());
        }
    }

    public class FirmwareControllerTests
    {
        /// <summary>
        /// Each row wraps the single firmware loaded from a fresh native plug-in with the given
        /// versions.
        /// </summary>
        private static FirmwareDisplay Row(string packaged, string installed)
        {
            return new FirmwareDisplay(TestFiles.Load(TestFiles.Dll(TestFiles.NativePlugin(packaged, installed)))[0]);
        }

        [Fact]
        public void CheckAndInstall_InstallOnlyTheOutOfDateRows()
        {
            FirmwareController controller = new FirmwareController();
            controller.DisplayList.Add(Row("2.0.0.0", "1.0.0.0"));
            controller.DisplayList.Add(Row("1.0.0.0", "1.0.0.0"));
            List<string> statuses = new List<string>();
            // Status is overwritten as the install proceeds, so the intermediate text is caught
            // through PropertyChanged.
            controller.PropertyChanged += (sender, e) => { if (e.PropertyName == "Status") statuses.Add(controller.Status); };

            controller.CheckFirmware();
            Assert.True(controller.CanInstall);
            Assert.Equal("Press 'Install' to continue.", controller.Status);
            Assert.Equal(Strings.OutOfDate, controller.DisplayList[0].Status);
            Assert.Equal(Strings.UpToDate, controller.DisplayList[1].Status);

            // Only the first row is out of date, so the install counts 1 of 1 and the up-to-date
            // row never gets an install result.
            controller.Install();
            Assert.Contains("Installing 1 of 1...", statuses);
            Assert.Equal("Install complete. You may close this window.", controller.Status);
            Assert.Equal(Strings.Installed, controller.DisplayList[0].Status);
            Assert.Null(controller.DisplayList[1].InstallResultFirmwareInfo);

            controller.CheckFirmware();
            Assert.False(controller.CanInstall);
            Assert.Equal("No firmware is out-of-date.", controller.Status);
            Assert.Equal("2.0.0.0", controller.DisplayList[0].InstalledVersion);
        }
    }

    public class FirmwareRuleTests
    {
        /// <summary>
        /// A C# plug-in that answers what the test gives it and records how it was called.
        /// </summary>
        private class Plugin : IFirmwareInstall22
        {
            public FirmwareInfo Packaged, Installed;
            public FirmwareOption LastOption;
            public FirmwareInfo PackagedFirmwareInfo() { return Packaged; }
            public FirmwareInfo InstalledFirmwareInfo() { return Installed; }
            public FirmwareInfo Install() { return Install(new FirmwareOption()); }
            public FirmwareInfo Install(bool bForce = false) { return Install(new FirmwareOption { force = bForce }); }
            public FirmwareInfo Stage(bool bForce = false) { return Install(new FirmwareOption { force = bForce, stage = true }); }
            public FirmwareInfo PackagedFirmwareInfo(FirmwareOption option) { return Packaged; }
            public FirmwareInfo InstalledFirmwareInfo(FirmwareOption option) { return Installed; }
            /// <summary>
            /// Every install overload funnels here, so LastOption shows what the wrapper passed; a
            /// PNPDeviceID of gone makes it throw.
            /// </summary>
            public FirmwareInfo Install(FirmwareOption option)
            {
                LastOption = option;
                if (option.PNPDeviceID == "gone") throw new InvalidOperationException("device gone");
                return new FirmwareInfo { Result = HPFI_RESULT.SUCCESS };
            }
        }

        private static FirmwareInfo Info(HPFI_RESULT result, string version)
        {
            return new FirmwareInfo { Result = result, Version = new FirmwareVersion(version) };
        }

        [Fact]
        public void CanInstallAndOutOfDate_FollowTheResultsAndVersions()
        {
            Plugin plugin = new Plugin { Packaged = Info(HPFI_RESULT.SUCCESS, "1.10"), Installed = Info(HPFI_RESULT.HPFI_RESULT_NOT_UPDATABLE, "1.9") };
            FirmwareCSharp firmware = new FirmwareCSharp(plugin, TestFiles.Dll("plugin.dll"));
            // Before any read the wrapper holds no info, so CanInstall is false.
            Assert.False(firmware.CanInstall());

            firmware.ReadPackagedFirmwareInfo();
            firmware.ReadInstalledFirmwareInfo();
            // After reading, CanInstall is true here even though the installed result is
            // HPFI_RESULT_NOT_UPDATABLE, and OutOfDate stays false while that result is not
            // SUCCESS.
            Assert.True(firmware.CanInstall());
            Assert.False(firmware.OutOfDate());

            // Versions compare by number: 1.10 is newer than 1.9; equal or newer installed is current.
            foreach (var (installed, outOfDate) in new[] { ("1.9", true), ("1.10", false), ("2.0", false) })
            {
                plugin.Installed = Info(HPFI_RESULT.SUCCESS, installed);
                firmware.ReadInstalledFirmwareInfo();
                Assert.Equal(outOfDate, firmware.OutOfDate());
            }

            // A failed packaged result makes CanInstall false again, and a version with a
            // non-numeric part cannot be built.
            plugin.Packaged = Info(HPFI_RESULT.PACKAGED_FIRMWARE_MISSING, "1.0");
            firmware.ReadPackagedFirmwareInfo();
            Assert.False(firmware.CanInstall());
            Assert.ThrowsAny<Exception>(() => new FirmwareVersion("1.x"));
        }

        [Fact]
        public void FirmwareCSharp_CallsTheNewestContractAndReportsAThrowingPlugin()
        {
            Plugin plugin = new Plugin();
            // The third Dll argument reaches the plug-in as PNPDeviceID; Stage(true) must pass
            // both stage and force through Install(FirmwareOption).
            FirmwareCSharp firmware = new FirmwareCSharp(plugin, TestFiles.Dll("plugin.dll", "", @"\\?\usb#vid_03f0&pid_0baf#1#"));
            firmware.Stage(true);
            Assert.True(plugin.LastOption.stage && plugin.LastOption.force);
            Assert.Equal(@"\\?\usb#vid_03f0&pid_0baf#1#", plugin.LastOption.PNPDeviceID);
            Assert.Equal(HPFI_RESULT.SUCCESS, firmware.InstallResultFirmwareInfo.Result);

            // When the plug-in throws, the wrapper records FAILED with the exception's message
            // instead of letting it escape.
            firmware = new FirmwareCSharp(plugin, TestFiles.Dll("plugin.dll", "", "gone"));
            firmware.Install(false);
            Assert.Equal(HPFI_RESULT.FAILED, firmware.InstallResultFirmwareInfo.Result);
            Assert.Equal("device gone", firmware.InstallResultFirmwareInfo.ErrorMsg);
        }
    }
}
