/*
 * Queries WMI network adapter configurations to read MAC addresses and to report whether any
 * IP-enabled adapter is present. Each method enumerates every adapter and disposes each management
 * object; none of them contacts a remote host.
 */
using System;
using System.Net.Cache;
using System.Collections.Generic;
using System.Management;
using System.Linq;


namespace WelsaRa.Common.Utilities
{
    public class Network
    {
        public static string GetMACAddress()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            string MACAddress = String.Empty;
            foreach (ManagementObject mo in moc)
            {
                // Only the first IP-enabled adapter in WMI enumeration order counts; if there is
                // none, the result is the empty string.
                if (MACAddress == String.Empty)  // only return MAC Address from first card
                {
                    if ((bool)mo["IPEnabled"]) MACAddress = mo["MacAddress"].ToString();
                }
                mo.Dispose();
            }

            return MACAddress;
        }

        public static bool HasInternetConnection()
        {
            bool isConnected = false;

            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                if (!isConnected)
                {
                // IsConnected reports whether the WMI scope is connected, so the result is true as
                // soon as one IP-enabled adapter is seen.
                if ((bool)mo["IPEnabled"] && mo.Scope.IsConnected)
                    {
                        isConnected = true;
                    }
                }
                mo.Dispose();
            }

            return isConnected;
        }

        public static List<string> GetAllMACAddress()
        {
            List<string> result = new List<string>();

            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                if ((bool)mo["IPEnabled"] && mo.Scope.IsConnected)
                {
                    // Two entries are added per adapter, so even indexes hold MAC addresses and
                    // odd indexes hold the matching captions.
                    result.Add(mo["MacAddress"].ToString());
                    result.Add(mo["Caption"].ToString());
                }
                mo.Dispose();
            }

            return result;
        }
    }
}
