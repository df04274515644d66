using System.Collections.Generic;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    /// <summary>
    /// A playlist of the iTunes library; the parser fills it from the plist keys with their spaces removed.
    /// </summary>
    public class iTunesPlaylistItem : WelsaRaItem
    {
        public PlaylistType PlaylistType { get; set; }
        public string PlaylistName { get; set; }
        public string PlaylistPersistentID { get; set; }
        public int NumberOfTracks { get; set; }
        public List<int> TrackID { get; set; }
        public int DistinguishedKind { get; set; }
        public int PlaylistID { get; set; }
    }
}
