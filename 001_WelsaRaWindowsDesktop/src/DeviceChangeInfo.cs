/*
 * Carries one device change: a single name and id, a dictionary of device names to ids, and a
 * DeviceChangeState; it holds data only.
 */
using System.Collections.Generic;


using WelsaRa.Common;
using WelsaRa.Common.Utilities;
using WelsaRa.Playlist;
using WelsaRa.Common.Enums;

namespace WelsaRa.WindowsDesktop
{
    public class DeviceChangeInfo
    {
        public string DeviceName { get; set; }
        public string DeviceId { get; set; }
        public Dictionary<string, string> DeviceNameAndId { get; set; }
        public DeviceChangeState DeviceChangeState { get; set; }
    }
}
