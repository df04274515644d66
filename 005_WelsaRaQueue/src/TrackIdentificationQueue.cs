/*
 * Carries iTunesPlaylistTrackMessageItem messages on a fixed queue name that does not match the
 * item type's name.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class TrackIdentificationQueue : WelsaRaQueue<iTunesPlaylistTrackMessageItem>
    {
        public TrackIdentificationQueue() : base("trackIdentification-V2") {}
    }
}
