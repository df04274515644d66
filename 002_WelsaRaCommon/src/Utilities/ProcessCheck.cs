using System;
using System.Linq;
using System.Diagnostics;
using System.Management;

namespace WelsaRa.Common.Utilities
{
    public class ProcessCheck
    {
        public static bool ThisProcessAlreadyExistsForThisUser()
        {
            Process current = Process.GetCurrentProcess();
            string currentOwner = GetProcessOwner(current);

            foreach (Process process in Process.GetProcesses())
            {
                if (current.ProcessName == process.ProcessName && current.Id != process.Id)
                {
                    if (currentOwner == GetProcessOwner(process))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool WelsaRaProcessExists()
        {
            Process current = Process.GetCurrentProcess();

            foreach (Process process in Process.GetProcesses())
            {
                // Contains is a case-sensitive substring test, so any process whose name includes
                // WithMe matches.
                if (process.ProcessName.Contains("WithMe") && current.Id != process.Id)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool MWMUpdaterProcessExists()
        {
            Process current = Process.GetCurrentProcess();

            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName.Contains("MWMUpdater") && current.Id != process.Id)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool iTunesProcessExists()
        {
            Process current = Process.GetCurrentProcess();

            foreach (Process process in Process.GetProcesses())
            {
                // Equals is exact and case-sensitive, unlike the Contains tests above.
                if (process.ProcessName.Equals("iTunes") && current.Id != process.Id)
                {
                    return true;
                }
            }

            return false;
        }

        private static string GetProcessOwner(Process process)
        {
            // This WMI object path selects the Win32_Process instance whose Handle equals the
            // process Id.
            string pathString = "\\\\.\\root\\CIMV2:Win32_Process.Handle=\"" + process.Id + "\"";
            ManagementPath path = new ManagementPath(pathString);
            CIMV2.Process wmiProcess = new CIMV2.Process(path);

            string domain;
            string user;
            wmiProcess.GetOwner(out domain, out user);

            // For example, user name in domain DOMAIN gives "DOMAIN\name".
            return domain + "\\" + user;
        }
    }
}
