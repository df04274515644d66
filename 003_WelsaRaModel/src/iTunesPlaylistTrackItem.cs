using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    /// <summary>
    /// A track of the iTunes library; the parser fills it from the plist keys with their spaces removed.
    /// </summary>
    public class iTunesPlaylistTrackItem : WelsaRaItem
    {
        public FileItemType ItemType { get; set; }
        public string PersistentID { get; set; }
        public int TrackID { get; set; }
        public string TrackName { get; set; }
        public string Location { get; set; }
        public string Compilation { get; set; }
    }
}
