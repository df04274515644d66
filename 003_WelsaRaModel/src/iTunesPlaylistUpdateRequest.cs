using System.Collections.Generic;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    /// <summary>
    /// One added, changed or removed iTunes playlist, sent on the iTunes update queue.
    /// </summary>
    public class iTunesPlaylistUpdateRequest : WelsaRaItem
    {
        public PlaylistUpdateType UpdateType { get; set; }
        public int DistinguishedKind { get; set; }
        public int NumberOfTracks { get; set; }
        public int PlaylistID { get; set; }
        public string PlaylistName { get; set; }
        public string PlaylistPersistentID { get; set; }
        public List<string> TrackPersistentIDs { get; set; }
        public string DeviceID { get; set; }
        public string SessionToken { get; set; }
        public string FacebookID { get; set; }
    }
}
