using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Model
{
    /// <summary>
    /// The desktop client's saved login: the Facebook ID and access token it signs in with.
    /// </summary>
    public class ClientAuthenticationItem : WelsaRaItem
    {
        public string FacebookID { get; set; }
        public string AccessToken { get; set; }
    }
}
