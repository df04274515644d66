using System.Management;

namespace CIMV2
{
    /// <summary>
    /// A Win32_Process instance in WMI's root\CIMV2 namespace, read through System.Management.
    /// </summary>
    public class Process
    {
        private readonly ManagementObject m_process;

        public Process(ManagementPath path)
        {
            m_process = new ManagementObject(path);
        }

        /// <summary>
        /// Calls Win32_Process.GetOwner; domain and user are null when WMI gives no owner.
        /// </summary>
        public uint GetOwner(out string domain, out string user)
        {
            ManagementBaseObject result = m_process.InvokeMethod("GetOwner", null, null);

            domain = (string)result["Domain"];
            user = (string)result["User"];

            return (uint)result["ReturnValue"];
        }
    }
}
