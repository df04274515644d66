/*
 * Carries six string values as event data, derived from EventArgs so standard .NET event handlers
 * can receive it; each property reads or writes only its own private field.
 */
using System;

namespace WelsaRa.Common
{
    public class SharedFileEvent : EventArgs
    {
        /// <summary>
        /// Every field stays null until set, and no setter checks its value, so empty or null text
        /// is kept as given.
        /// </summary>
        private string sourceProvider;
        private string fileName;
        private string senderEmail;
        private string destination;
        private string path;
        /// <summary>
        /// Kept as plain string text rather than System.Guid, so no format is enforced.
        /// </summary>
        private string guid;
        public string SourceProvider
        {
            get { return sourceProvider; }
            set { sourceProvider = value; }
        }
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        public string SenderEmail
        {
            get { return senderEmail; }
            set { senderEmail = value; }
        }
        public string Destination
        {
            get { return destination; }
            set { destination = value; }
        }
        public string Path
        {
            get { return path; }
            set { path = value; }
        }
        public string Guid
        {
            get { return guid; }
            set { guid = value; }
        }
    }
}
