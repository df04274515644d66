using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    /// <summary>
    /// The service's answer to an AuthenticationItem, read from the device's authentication response queue.
    /// </summary>
    public class AuthenticationResponseItem : WelsaRaItem
    {
        public AuthenticationResponseType AuthenticationResponseType { get; set; }
        public string AuthenticationFailureMessage { get; set; }
        public ClientAuthenticationType ClientAuthenticationType { get; set; }
        public string RequestedMessageID { get; set; }
        public string SessionToken { get; set; }
        public string DeviceControlQueueName { get; set; }
        public string DeviceID { get; set; }
    }
}
