using System.Collections.Generic;
using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    /// <summary>
    /// A request from the device to the service, sent on the server request queue.
    /// </summary>
    public class ServerRequestItem : WelsaRaItem
    {
        public ServerRequestType ServerRequestType { get; set; }
        public List<KeyValuePair<string, string>> PlaylistIDAndNames { get; set; }
        public WelsaRaString iTunesPath { get; set; }
        public string DeviceID { get; set; }
        public string SessionToken { get; set; }
        public string FacebookID { get; set; }
    }
}
