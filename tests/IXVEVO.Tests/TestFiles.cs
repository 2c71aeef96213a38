using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.FirmwareInstaller;

namespace IXVEVO.Tests
{
    /// <summary>
    /// Folders, stand-in paths and the trace log text that the tests share.
    /// </summary>
    static class TestFiles
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixvevo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A stand-in built beside the test binaries.
        /// </summary>
        public static string Stub(string name) { return Path.Combine(AppContext.BaseDirectory, name); }

        public static string TraceLog() { return File.ReadAllText(Global.Log.FilePath); }

        public static FirmwareDll Dll(string path, string className = "", string pnpDeviceID = "")
        {
            return new FirmwareDll(path, false, className, "", new FirmwareVersion(), false, pnpDeviceID);
        }

        /// <summary>
        /// A copy of the native plug-in stand-in in a folder of its own, with its device state.
        /// </summary>
        public static string NativePlugin(string packaged, string installed)
        {
            string dir = NewFolder();
            File.Copy(Stub("hpfi_firmware.dll"), Path.Combine(dir, "hpfi_firmware.dll"));
            File.WriteAllText(Path.Combine(dir, "hpfi_firmware.ini"), "packaged " + packaged + "\ninstalled " + installed + "\n");
            return Path.Combine(dir, "hpfi_firmware.dll");
        }

        public static List<IFirmware> Load(params FirmwareDll[] dlls)
        {
            FirmwareCollection collection = new FirmwareCollection();
            collection.LoadCollection(new List<FirmwareDll>(dlls));
            return collection.Collection;
        }
    }
}
