using System.Collections.Generic;

namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Notification mail types that are needed by both NS (Post Office Queue) and the email sender
    /// </summary>
    public enum MailMessageType
    {
        /// <summary>
        /// First member, so it is the default value. Values follow member order, so new types go at
        /// the end.
        /// </summary>
        unknown,
        confirmEmail,   // send confirmation code response 
        forgot,         // forgot pw response
        invite,
        welcome,
        newFreeSub,
        newSeededSub,
        serviceWarning,
        serviceAlert,
        serviceException,
        reminder,
        locks // tells users about newly locked songs
    }
}
