using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using IXVEVO.FirmwareInstaller;

namespace IXVEVO {
    /// <summary>
    /// A collection of installable firmware components.
    /// </summary>
    public class FirmwareCollection {
        /// <summary>
        /// List of all firmware component loaded into memory
        /// </summary>
        public List<IFirmware> Collection { get; private set; }

        /// <summary>
        /// Load a list of DLLs into memory
        /// </summary>
        /// <param name="dlls">The package's firmware components, each with the path of its DLL</param>
        public void LoadCollection(List<FirmwareDll> dlls) {
            Global.Log.TraceIn();

            // Each call replaces the list, so plug-ins from an earlier call are discarded rather
            // than merged.
            Collection = new List<IFirmware>();

            // for each DLL
            foreach (FirmwareDll dll in dlls) {
                Global.Log.Verbose("Loading dll: {0}", dll.Path);

                // get the absolute path
                string path = Path.GetFullPath(dll.Path);
                Global.Log.Verbose("Absolute path: {0}", path);

                try {
                    // check if it is a C# dll
                    Global.Log.Verbose("Attempting to load as C#");
                    // Reads only the assembly manifest without loading the file; a native DLL
                    // throws BadImageFormatException here, which routes it to LoadCDll below.
                    AssemblyName.GetAssemblyName(path);

                    // load the dll as C#
                    LoadCSharpDll(path, dll);
                }
                catch (IOException e) when (e is FileNotFoundException || e is DirectoryNotFoundException) {
                    // Failures are logged per file so that one bad path does not stop the
                    // remaining paths from loading.
                    Global.Log.Error("File not found: {0}", path);
                }
                catch (FileLoadException) {
                    Global.Log.Error("Cannot load: {0}", path);
                }
                catch (BadImageFormatException) {
                    // if it is not a c# dll, load it as unmanaged
                    Global.Log.Verbose("DLL is not .NET. Attempt to load a C/C++.");
                    // Only this catch leads to the native path; a missing or unloadable file is
                    // logged and skipped without a second attempt.
                    LoadCDll(path, dll);
                }
            }

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Load a C# dll into memory
        /// </summary>
        /// <param name="path">Path of DLL to load</param>
        private void LoadCSharpDll(string path, FirmwareDll dll) {
            Global.Log.TraceIn();

            // A file that fails here is not retried as native, because only the manifest check
            // above decides the route.
            Assembly assembly = null;
            try {
                // load the DLL into memory
                assembly = Assembly.LoadFile(path);
            }
            catch (Exception e) {
                Global.Log.Error("Could not load assembly: {0}", path);
                Global.LogException(e);
                Global.Log.TraceOut();
                return;
            }

            // in case assembly load was successful, but assembly is still null
            if (assembly == null) {
                Global.Log.Error("Loaded assembly was null: {0}", path);
                Global.Log.TraceOut();
                return;
            }

            // Any failure while scanning or instantiating drops the rest of this assembly, but
            // instances already added to Collection stay there.
            try {
                // loop thru all types in the assembly
                foreach (Type ty in assembly.GetTypes()) {
                    // Only a class that can be created, and the one the config's Class names when it names one.
                    if (ty.IsAbstract || (!string.IsNullOrEmpty(dll.ClassName) && !ty.Name.Equals(dll.ClassName, StringComparison.OrdinalIgnoreCase))) {
                        continue;
                    }
                    // loop thru all interfaces implemented by the class
                    foreach (Type inf in ty.GetInterfaces()) {
                        // check that the class implements IFirmwareInstall
                        if (inf.Name.Equals("IFirmwareInstall") && inf.GetCustomAttributes(typeof(VersionAttribute), false).Length > 0) {
                            // The match is by interface name only and also requires
                            // VersionAttribute on the interface itself, so an interface of that
                            // name from another assembly also qualifies.
                            Global.Log.Verbose(@"Loading interface from {0}", path);
                            // create instance of the class
                            IFirmwareInstall install = Activator.CreateInstance(ty) as IFirmwareInstall;
                            // add the instance to our list
                            Collection.Add(new FirmwareCSharp(install, dll));
                            // found the interface, no need to check any more
                            break;
                        }
                    }
                }
            }
            catch (Exception e) {
                Global.Log.Error("Exception caught");
                Global.LogException(e);
                Global.Log.TraceOut();
                return;
            }

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Load a C/C++ dll into memory
        /// </summary>
        /// <param name="path">Path of the DLL to load</param>
        private void LoadCDll(string path, FirmwareDll dll) {
            Global.Log.TraceIn();

            // create new C firmware object
            FirmwareC fc = new FirmwareC(dll);
            // A native DLL joins the collection only when Load returns true; a false result adds
            // nothing and logs nothing here.
            if (fc.Load(path)) {         // load the firmware
                Global.Log.Verbose("Successfully loaded DLL. Adding to collection.");
                Collection.Add(fc);     // add to the collection
            }

            Global.Log.TraceOut();
        }
    }
}
