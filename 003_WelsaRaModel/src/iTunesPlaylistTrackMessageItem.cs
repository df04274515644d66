using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Model
{
    /// <summary>
    /// The message of its queue; no member of it is read or written here.
    /// </summary>
    public class iTunesPlaylistTrackMessageItem : WelsaRaItem
    {
    }
}
