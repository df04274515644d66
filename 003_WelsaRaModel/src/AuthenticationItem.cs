using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    /// <summary>
    /// A sign-in, sign-up, device registration or sign-off request sent to the authentication queue.
    /// </summary>
    public class AuthenticationItem : WelsaRaItem
    {
        public string FacebookID { get; set; }
        public string AccessToken { get; set; }
        public ClientAuthenticationType ClientAuthenticationType { get; set; }
        public string DeviceID { get; set; }
        public string Version { get; set; }
        public string DeviceSignature { get; set; }
        public string IPAddress { get; set; }
        public string DeviceName { get; set; }
        public DevicePlatform DevicePlatform { get; set; }
        public DeviceOS DeviceOS { get; set; }
        public string DeviceType { get; set; }
        public string Language { get; set; }
        public YesNo OptIn { get; set; }
        public string SessionToken { get; set; }
        public string AuthenticationResponseQueueName { get; set; }
    }
}
