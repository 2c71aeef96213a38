using System;
using System.Runtime.InteropServices;

namespace IXVEVO
{
    /// <summary>
    /// Windows calls of the core: loading helper libraries and rescanning the device tree.
    /// </summary>
    public static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "LoadLibraryA")]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("cfgmgr32.dll", SetLastError = true, EntryPoint = "CM_Locate_DevNode_ExW")]
        public static extern uint CM_Locate_DevNode_Ex(ref uint pdnDevInst, IntPtr pDeviceID, ulong ulFlags, IntPtr hMachine);

        [DllImport("cfgmgr32.dll", SetLastError = true)]
        public static extern uint CM_Reenumerate_DevNode_Ex(uint dnDevInst, ulong ulFlags, IntPtr hMachine);
    }
}
