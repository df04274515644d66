using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Model
{
    /// <summary>
    /// The device's saved profile: its name, signature and iTunes library path.
    /// </summary>
    public class DeviceProfileItem : WelsaRaItem
    {
        public string DeviceName { get; set; }
        public string DeviceSignature { get; set; }
        public WelsaRaString iTunesPath { get; set; }
    }
}
