/*
 * Holds the details of one shared item and splits its Location at the last backslash into a folder
 * part and a file name. Both parts are computed on first read and cached until Location is set
 * again.
 */
using System.Net.Mail;
namespace WelsaRa.Common
{
    public class SharingInformation
    {
        public string Destination { get; set; }
        public string SenderEmail { get; set; }
        public string Size { get; set; }
        public string ReceiverRootPath { get; set; }
        public string SourceProvider { get; set; }
        public string Guid { get; set; }
        private string m_location;
        private string m_fileName = null;
        private string m_path = null;

        public string Location
        {
            get
            {
                return m_location;
            }
            set
            {
                // Clearing both cached parts makes the next Path or FileName read split the new
                // Location.
                m_location = value;
                m_path = null;
                m_fileName = null;
            }
        }

        public string FileName
        {
            get
            {
                if (m_fileName == null)
                {
                    SetPathAndFile();
                }
                return m_fileName;
            }

            set
            {
                // A value set here lasts only until Path is first computed, because that split
                // overwrites both fields.
                m_fileName = value;
            }
        }

        public string Path
        {
            get
            {
                if (m_path == null)
                {
                    SetPathAndFile();
                }
                return m_path;
            }
        }

        private void SetPathAndFile()
        {
            // Example: "dir\a.txt" gives path "dir\" and file "a.txt". With no backslash, pos is
            // -1, so path is empty and the file is the whole string. A leading or trailing
            // backslash gives both empty. A null Location throws here.
            var pos = Location.LastIndexOf('\\');
            if (pos != 0 && pos < Location.Length - 1)
            {
                m_path = Location.Substring(0, pos + 1);
                m_fileName = Location.Substring(pos + 1);
            }
            else
            {
                m_path = string.Empty;
                m_fileName = string.Empty;
            }
        }
    }
}
