/*
 * Pairs a message from the server with an AuthenticationResponseType; it holds data and has no
 * logic.
 */
using WelsaRa.Common;
using WelsaRa.Common.Utilities;
using WelsaRa.Playlist;
using WelsaRa.Common.Enums;

namespace WelsaRa.WindowsDesktop
{
    public class AuthenticationChangeInfo
    {
        public string ServerMessage { get; set; }
        public AuthenticationResponseType AuthenticationResponseType { get; set; }
    }
}
