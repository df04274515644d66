/*
 * Walks an iTunes library plist with a forward-only XmlReader, finding the "Tracks" and
 * "Playlists" sections by the text of their key nodes and turning each dict under them into a
 * track or playlist item. Public methods scan for a section key and pass the reader, sitting on
 * that key's text, to a section parser. The section parser steps into the section and calls
 * GetTrack or GetPlaylist once per inner dict. Each helper stops on the last node it used, so the
 * code relies on exact counts of Read calls and on there being no whitespace nodes between
 * elements. Key names lose their spaces and are handed with their text values to
 * WelsaRaItemConvertor.
 */
using System.Collections.Generic;
using System.Xml;
using WelsaRa.Model;
using System.Web;
using WelsaRa.Common.Utilities;
using WelsaRa.Common;

namespace WelsaRa.Playlist
{
    public class iTunesParser
    {
        /// <summary>
        /// GetTrack applies each key and value pair to a track through the first converter, and
        /// GetPlaylist uses the second for playlists.
        /// </summary>
        private readonly WelsaRaItemConvertor<iTunesPlaylistTrackItem> m_trackConvertor = new WelsaRaItemConvertor<iTunesPlaylistTrackItem>();
        private readonly WelsaRaItemConvertor<iTunesPlaylistItem> m_playlistConvertor = new WelsaRaItemConvertor<iTunesPlaylistItem>();

        /// <summary>
        /// Reads node by node until a node's Value is "Playlists". Element nodes have an empty
        /// Value, so only the key's text node can match. Returns null if the key is never found,
        /// and closes the reader in both cases, so the reader cannot be used again afterwards.
        /// </summary>
        public List<iTunesPlaylistItem> GetPlaylists(XmlReader xml)
        {
            List<iTunesPlaylistItem> playlists = null;
            bool endOfReader = false;
            while (!xml.EOF && !endOfReader)
            {
                xml.Read();
                switch (xml.Value)
                {
                    case "Playlists":
                        playlists = ParsePlaylists(xml);
                        endOfReader = true;
                        break;
                }
            }
            xml.Close();

            return playlists;
        }

        /// <summary>
        /// Uses the same scan as GetPlaylists, for the "Tracks" key, and keeps the tracks whose
        /// PersistentID is in persistentIDs. Returns null when there is no Tracks key. Closes the
        /// reader.
        /// </summary>
        public List<iTunesPlaylistTrackItem> GetTracksByPersistentID(XmlReader xml, List<string> persistentIDs)
        {
            List<iTunesPlaylistTrackItem> tracks = null;
            bool endOfReader = false;
            while (!xml.EOF && !endOfReader)
            {
                xml.Read();
                switch (xml.Value)
                {
                    case "Tracks":
                        tracks = GetTracks(xml, persistentIDs);
                        endOfReader = true;
                        break;
                }
            }
            xml.Close();

            return tracks;
        }

        /// <summary>
        /// Filters on integer TrackID instead of PersistentID. If trackIDs is null, the result is
        /// an empty list rather than null.
        /// </summary>
        public List<iTunesPlaylistTrackItem> GetTracksByTrackIDs(XmlReader xml, List<int> trackIDs)
        {
            List<iTunesPlaylistTrackItem> tracks = null;
            bool endOfReader = false;
            while (!xml.EOF && !endOfReader)
            {
                xml.Read();
                switch ( xml.Value )
                {
                    case "Tracks":
                        tracks = GetTracksByIDs(xml, trackIDs);
                        endOfReader = true;
                        break;
                }
            }
            xml.Close();

            return tracks;
        }

        /// <summary>
        /// Parses both sections in one pass: Tracks into a list, then Playlists, after which it
        /// stops without closing the reader. Tracks has to come first in the file, because the loop
        /// ends once Playlists is parsed. A missing section leaves its ref argument unchanged.
        /// </summary>
        public void ParseiTunes(XmlReader xml, 
            ref List<iTunesPlaylistItem> playlists, 
            ref List<iTunesPlaylistTrackItem> tracks)
        {
            bool endOfReader = false;
            while (!xml.EOF && !endOfReader)
            {
                xml.Read();
                switch (xml.Value)
                {
                    case "Tracks":
                        tracks = ParseTracksToList( xml );
                        break;
                    case "Playlists":
                        playlists = ParsePlaylists(xml);
                        endOfReader = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Stores tracks keyed by TrackID. The loop always runs to EOF. endOfReader only records
        /// the result: true if Playlists was parsed or a closing plist element was met, false
        /// otherwise.
        /// </summary>
        public bool ParseiTunes(XmlReader xml, 
            ref Dictionary<int, iTunesPlaylistTrackItem> tracks,
            ref List<iTunesPlaylistItem> playlists)
        {
            bool endOfReader = false;
            while (!xml.EOF)
            {
                xml.Read();
                switch (xml.Value)
                {
                    case "Tracks":
                        tracks = ParseTracks(xml);
                        break;
                    case "Playlists":
                        playlists = ParsePlaylists(xml);
                        endOfReader = true;
                        break;
                }
                if ((xml.NodeType == XmlNodeType.EndElement) && (xml.Name.Equals("plist")))
                {
                    endOfReader = true;
                }
            }
            return endOfReader;
        }

        /// <summary>
        /// Entered on the "Playlists" key text. The first loop passes the key's end tag and stops
        /// on the array. GetPlaylist returns on each playlist's own &lt;/dict&gt;, so the next Read
        /// lands on the following dict or on &lt;/array&gt;. The first &lt;/dict&gt; seen here is
        /// therefore the one closing the root dict, and it ends the scan.
        /// </summary>
        private List<iTunesPlaylistItem> ParsePlaylists(XmlReader xml)
        {
            var playlists = new List<iTunesPlaylistItem>();
            while ( xml.NodeType != XmlNodeType.Element && !xml.EOF )
            {
                xml.Read();
            }

            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.Element && xml.Name.Equals("dict"))
                {
                    iTunesPlaylistItem playlist = GetPlaylist(xml);
                    if (playlist != null && playlist.PlaylistName != null)
                    {
                        // The name is URL-decoded first, which also turns '+' into a space. Then
                        // runs of dots are collapsed. For "A...B" the first Replace gives "A B",
                        // whereas replacing ".." first would give "A .B".
                        playlist.PlaylistName = HttpUtility.UrlDecode( playlist.PlaylistName );
                        if (playlist.PlaylistName.Contains("..."))
                        {
                            playlist.PlaylistName = playlist.PlaylistName.Replace("...", " ");
                        }
                        if (playlist.PlaylistName.Contains(".."))
                        {
                            playlist.PlaylistName = playlist.PlaylistName.Replace("..", " ");
                        }
                    }
                    // Playlists without a name, or with an empty one, are dropped. NumberOfTracks
                    // is set from the parsed track IDs; a playlist with no items keeps whatever
                    // GetPlaylist left there.
                    if( playlist != null && !string.IsNullOrEmpty(playlist.PlaylistName) )
                    {
                        if (playlist.TrackID != null)
                        {
                            playlist.NumberOfTracks = playlist.TrackID.Count;
                        }
                        playlists.Add(playlist);
                    }
                }
                else if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("dict"))
                {
                    break; // go out of the loop, this will prevent the reader to take dicts outside the arrays
                }

                xml.Read();
            }

            return playlists;
        }

        /// <summary>
        /// Reads one playlist dict, from its &lt;dict&gt; to its matching &lt;/dict&gt;. depthLevel
        /// goes up for each dict, key and array and down for each key end tag and each counted end
        /// element. A scalar value element is read through to its end tag and is never counted.
        /// Dicts inside an array value are walked by the same loop, so their keys, such as Track
        /// ID, also reach the converter. Returns null if no key had a non-empty scalar value.
        /// </summary>
        private iTunesPlaylistItem GetPlaylist(XmlReader xml)
        {
            // For <dict><key>Name</key><string>Mix</string></dict> the depth goes 1, 2, 1, and the
            // final </dict> brings it to 0, which ends the loop.
            int depthLevel = 0;
            iTunesPlaylistItem playlist = null;
            while (!xml.EOF)
            {
                if ((xml.NodeType == XmlNodeType.Element))
                {
                    depthLevel++;
                    if (xml.Name.Equals("key"))
                    {
                        xml.Read();
                        // Removing spaces turns "Playlist Persistent ID" into
                        // "PlaylistPersistentID" and "Track ID" into "TrackID".
                        string attribute = xml.Value.Replace(" ", string.Empty);

                        xml.Read();
                        depthLevel--;

                        xml.Read();
                        if (!xml.IsEmptyElement)
                        {
                            if (!xml.Name.Equals("array"))
                            {
                                xml.Read();
                                string value = xml.Value;
                                // An element such as <string></string> has no text node. The Read
                                // above then lands on its end tag, and the key is skipped.
                                if (!(xml.NodeType == XmlNodeType.EndElement))
                                {
                                    xml.Read();

                                    if (playlist == null)
                                    {
                                        playlist = new iTunesPlaylistItem {PlaylistType = Common.Enums.PlaylistType.iTunesPlaylist};
                                    }

                                    if (attribute.Equals("Name"))
                                    {
                                        attribute = "PlaylistName";
                                    }

                                    m_playlistConvertor.PopulateWelsaRaItemFromStrings(playlist, attribute, value);
                                }
                            }
                            else
                            {
                                depthLevel++;
                            }
                        }
                    }
                }
                else if ((xml.NodeType == XmlNodeType.EndElement))
                {
                    depthLevel--;
                    if (depthLevel == 0)
                    {
                        break;
                    }
                }
                xml.Read();
            }
            return playlist;
        }

        /// <summary>
        /// Entered on the "Tracks" key text, whose value is a dict keyed by track ID. GetTrack
        /// returns on each track's &lt;/dict&gt;, so the next Read reaches the next track-ID key.
        /// The &lt;/dict&gt; that closes the Tracks section ends the loop. Tracks with an empty
        /// PersistentID are dropped, and so is every track when trackIDs is null.
        /// </summary>
        private List<iTunesPlaylistTrackItem> GetTracksByIDs(XmlReader xml, List<int> trackIDs)
        {
            var trackItems = new List<iTunesPlaylistTrackItem>();
            while (xml.NodeType != XmlNodeType.Element && !xml.EOF)
            {
                xml.Read();
            }
            // These three reads move from the Tracks <dict> past the first track-ID <key> and its
            // text, ending on that key's end tag. Without them, the Tracks dict itself would be
            // handed to GetTrack as if it were a track.
            xml.Read();
            xml.Read();
            xml.Read();

            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.Element && xml.Name.Equals("dict"))
                {
                    iTunesPlaylistTrackItem itemTrack = GetTrack(xml);
                    if (itemTrack != null && itemTrack.PersistentID != string.Empty)
                    {
                        if (trackIDs != null && trackIDs.Contains(itemTrack.TrackID))
                        {
                            trackItems.Add( itemTrack );
                        }
                    }
                }
                else if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("dict"))
                {
                    break; // go out of the loop, this will prevent the reader to take dicts outside the arrays
                }
                xml.Read();
            }
            return trackItems;
        }

        /// <summary>
        /// Follows the same walk as GetTracksByIDs, matching on PersistentID instead.
        /// </summary>
        private List<iTunesPlaylistTrackItem> GetTracks(XmlReader xml, List<string> persistentIDs)
        {
            var trackItems = new List<iTunesPlaylistTrackItem>();
            while (xml.NodeType != XmlNodeType.Element && !xml.EOF)
            {
                xml.Read();
            }
            xml.Read();
            xml.Read();
            xml.Read();

            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.Element && xml.Name.Equals("dict"))
                {
                    iTunesPlaylistTrackItem itemTrack = GetTrack(xml);
                    if (itemTrack != null && itemTrack.PersistentID != string.Empty)
                    {
                        // persistentIDs must not be null here.
                        if (persistentIDs.Contains(itemTrack.PersistentID))
                        {
                            trackItems.Add(itemTrack);
                        }
                    }
                }
                else if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("dict"))
                {
                    break; // go out of the loop, this will prevent the reader to take dicts outside the arrays
                }
                xml.Read();
            }
            return trackItems;
        }

        /// <summary>
        /// Follows the same walk, keeping every track with a non-empty PersistentID, in file order.
        /// </summary>
        private List<iTunesPlaylistTrackItem> ParseTracksToList(XmlReader xml)
        {
            var itemsTrack = new List<iTunesPlaylistTrackItem>();
            while (xml.NodeType != XmlNodeType.Element && !xml.EOF)
            {
                xml.Read();
            }
            xml.Read();
            xml.Read();
            xml.Read();

            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.Element && xml.Name.Equals("dict"))
                {
                    iTunesPlaylistTrackItem itemTrack = GetTrack(xml);                    
                    if (itemTrack != null && itemTrack.PersistentID != string.Empty)
                    {
                        itemsTrack.Add(itemTrack);
                    }
                }
                else if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("dict"))
                {
                    break; // go out of the loop, this will prevent the reader to take dicts outside the arrays
                }
                xml.Read();
            }
            return itemsTrack;
        }

        /// <summary>
        /// Follows the same walk, storing tracks by TrackID. Dictionary.Add throws
        /// ArgumentException if two tracks share a TrackID.
        /// </summary>
        private Dictionary<int, iTunesPlaylistTrackItem> ParseTracks(XmlReader xml)
        {
            var itemsTrack = new Dictionary<int, iTunesPlaylistTrackItem>();
            while (xml.NodeType != XmlNodeType.Element && !xml.EOF)
            {
                xml.Read();
            }
            xml.Read();
            xml.Read();
            xml.Read();

            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.Element && xml.Name.Equals("dict"))
                {
                    iTunesPlaylistTrackItem itemTrack = GetTrack(xml);
                    if (itemTrack != null && itemTrack.PersistentID != string.Empty)
                    {
                        // TrackName must be non-null here, or Contains throws. Dots are collapsed
                        // in the same order as for playlist names.
                        if (itemTrack.TrackName.Contains("..."))
                        {
                            itemTrack.TrackName = itemTrack.TrackName.Replace("...", " ");
                        }

                        if (itemTrack.TrackName.Contains(".."))
                        {
                            itemTrack.TrackName = itemTrack.TrackName.Replace("..", " ");
                        }
                        itemsTrack.Add(itemTrack.TrackID, itemTrack);
                    }
                }
                else if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("dict"))
                {
                    break; // go out of the loop, this will prevent the reader to take dicts outside the arrays
                }
                xml.Read();
            }
            return itemsTrack;
        }

        /// <summary>
        /// Reads one track dict, pairing each key with the text of the element that follows it. It
        /// returns on the track's &lt;/dict&gt; and gives null if no key had a text value.
        /// </summary>
        private iTunesPlaylistTrackItem GetTrack(XmlReader xml)
        {
            iTunesPlaylistTrackItem itemTrack = null;
            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.Element && xml.Name.Equals("key"))
                {
                    xml.Read();
                    string attribute = xml.Value.Replace(" ", string.Empty);

                    xml.Read();
                    xml.Read();
                    string value;
                    if (!xml.IsEmptyElement)
                    {
                        xml.Read();
                        value = xml.Value;
                        if (!(xml.NodeType == XmlNodeType.EndElement))
                        {
                            xml.Read();

                            if (itemTrack == null)
                            {
                                itemTrack = new iTunesPlaylistTrackItem {ItemType = Common.Enums.FileItemType.iTunesLibrary};
                            }

                            if (attribute.Equals("Name"))
                            {
                                attribute = "TrackName";
                            }
                            else if (attribute.Equals("Location"))
                            {
                                if (value.Contains("file://localhost//"))
                                {
                                    value = System.Uri.UnescapeDataString(value);
                                    value = Utility.EncodeFilePath(value.Replace("file://localhost", string.Empty));
                                }
                                else if (value.Contains("file://localhost/"))
                                {
                                    value = System.Uri.UnescapeDataString(value);
                                    value = Utility.EncodeFilePath(value.Replace("file://localhost/", string.Empty));
                                }
                                else if (value.Contains("file://localhost"))
                                {
                                    value = System.Uri.UnescapeDataString(value);
                                    value = Utility.EncodeFilePath(value.Replace("file://localhost", string.Empty));
                                }
                            }

                            m_trackConvertor.PopulateWelsaRaItemFromStrings(itemTrack, attribute, value);
                        }
                    }
                    else
                    {
                        value = string.Empty;
                        // A self-closing value such as <true/> has no text. Only Compilation is
                        // taken from one: an element named true gives "yes", and any other name
                        // gives "no". Other keys with such values are ignored.
                        if (attribute.Equals("Compilation"))
                        {
                            if (xml.Name.Equals("true"))
                            {
                                value = "yes";
                            }
                            else
                            {
                                value = "no";
                            }
                        }
                        if (!string.IsNullOrEmpty(value))
                        {
                            m_trackConvertor.PopulateWelsaRaItemFromStrings(itemTrack, attribute, value);
                        }
                    }
                }
                xml.Read();
                // The check comes after the Read, so the loop ends on the track's own </dict>, and
                // the caller's next Read moves past it.
                if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("dict"))
                {
                    break; // go out of the loop, this will prevent the reader to take dicts outside the arrays
                }
            }
            return itemTrack;
        }
    }
}
