using System;
using System.Management;
using IXVEVO.FirmwareInstaller;
using System.Collections.Generic;
using System.Threading;

namespace IXVEVO.FirmwareInstaller
{
    public class DeviceConnection
    {
        public class USBDeviceInfo
        {
            public USBDeviceInfo(string deviceID, string pnpDeviceID, string caption)
            {
                DeviceID = deviceID;
                PnpDeviceID = pnpDeviceID;
                Caption = caption;
            }

            public string DeviceID { get; private set; }
            public string PnpDeviceID { get; private set; }
            public string Caption { get; private set; }
        }

        /// <summary>
        /// Determine if the device with this VID/PID is connected.  Optional:  retry
        /// every second for some number of seconds.
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <param name="timeoutSeconds"></param>
        /// <returns></returns>
        public static bool IsUSBDeviceConnected(string vid, string pid, int timeoutSeconds = 0)
        {
            Global.Log.TraceIn();

            string query = string.Format("SELECT * FROM Win32_USBHub where PnPDeviceId LIKE '%VID_{0}%' AND PnpDeviceId LIKE '%PID_{1}%' ", EscapeWql(vid), EscapeWql(pid));

            using ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2",query);            
            for (int i = 0; i < timeoutSeconds + 1; i++)
            {
                // sleep if we are going to be looping.
                if (i != 0)
                    Thread.Sleep(1000);

                // Reuses one searcher for every poll; each Get runs the query again.
                using var ret = mos.Get();
                if ((ret != null) && (ret.Count > 0))
                {
                    Global.Log.TraceOut();
                    return true;
                }
            }
            Global.Log.TraceOut();
            return false;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted WQL string literal.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
                return null;

            // Backslashes are escaped before quotes so the backslash added for a quote is not
            // doubled again.
            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// Determine if the device based on this WMI query is present
        /// every second for some number of seconds.
        /// </summary>
        /// <param name="query">WMI query string. Should be formed around Win32_USBHub</param>
        /// <param name="timeoutSeconds"></param>
        /// <returns></returns>
        public static bool IsUSBDeviceConnected(string query, int timeoutSeconds = 0)
        {
            Global.Log.TraceIn();

            using ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2", query);
            for (int i = 0; i < timeoutSeconds + 1; i++)
            {
                // sleep if we are going to be looping.
                if (i != 0)
                    Thread.Sleep(1000);

                using var ret = mos.Get();
                if ((ret != null) && (ret.Count > 0))
                {
                    Global.Log.TraceOut();
                    return true;
                }
            }
            Global.Log.TraceOut();
            return false;
        }


        /// <summary>
        /// Get the list of USB Devices attached to the system
        /// </summary>
        /// <returns></returns>
        public static List<USBDeviceInfo> GetUSBDevices(bool listhub = false)
        {
            List<USBDeviceInfo> usbDevices = new List<USBDeviceInfo>();

            // If we want the hub information
            if(listhub)
            {
                using (var searcher = new ManagementObjectSearcher("Select * From Win32_USBHub"))
                {
                    using (var collection = searcher.Get())
                    {
                        foreach (var device in collection)
                        {
                            usbDevices.Add(new USBDeviceInfo(
                            (string)device.GetPropertyValue("DeviceID"),
                            (string)device.GetPropertyValue("PNPDeviceID"),
                            (string)device.GetPropertyValue("Caption")));
                        }
                        collection.Dispose();
                    }
                }
            }
            else
            {
                using (var searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity"))
                {
                    using (var collection = searcher.Get())
                    {
                        foreach (var device in collection)
                        {
                            usbDevices.Add(new USBDeviceInfo(
                            (string)device.GetPropertyValue("DeviceID"),
                            (string)device.GetPropertyValue("PNPDeviceID"),
                            (string)device.GetPropertyValue("Caption")));
                        }
                        collection.Dispose();
                    }
                }
            }

            return usbDevices;
        }
    }

}
