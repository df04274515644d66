using WelsaRa.Common.Enums;

namespace WelsaRa.Forms
{
    /// <summary>
    /// What the sign-up window hands on: the Facebook ID and access token to sign up with, and
    /// whether the subscriber opted in.
    /// </summary>
    public class NewSubscriberWindowInfo
    {
        public string FacebookID { get; set; }
        public string AccessToken { get; set; }
        public YesNo OptIn { get; set; }
    }
}
