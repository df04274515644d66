/*
 * Keeps a snapshot of the iTunes library's playlists and tracks in playlists.txt and tracks.txt,
 * and compares the live library against it. Each public method opens the library with its own
 * XmlReader. Whitespace is ignored because iTunesParser counts Read calls. DTD handling is set to
 * Ignore so that a DOCTYPE is skipped rather than rejected, as the default Prohibit setting would
 * do. HavePlaylistsChanged returns both playlist lists through its refs, and GetPlaylistChanges
 * sorts them into new, changed and removed playlists. The track lookups turn a playlist's track
 * IDs into persistent IDs and then into full tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelsaRa.Model;
using System.Xml;
using System.IO;
using WelsaRa.Common;

namespace WelsaRa.Playlist
{
    public class iTunesPlaylistManager
    {
        private iTunesParser m_iTunesParser = new iTunesParser();
        private WelsaRaFileOperations<iTunesPlaylistTrackItem> m_iTunesTracksFileOperations =
            new WelsaRaFileOperations<iTunesPlaylistTrackItem>();
        private WelsaRaFileOperations<iTunesPlaylistItem> m_iTunesPlaylistFileOperations =
            new WelsaRaFileOperations<iTunesPlaylistItem>();

        /// <summary>
        /// Writes a fresh snapshot: the library is parsed once, tracks then playlists, and both
        /// lists are written under filePath. A section missing from the library is written as an
        /// empty list, since ParseiTunes leaves the starting lists unchanged.
        /// </summary>
        public void StorePlaylistToFile(string filePath, string iTunesLibrary)
        {
            var  playLists = new List<iTunesPlaylistItem>() ;
            var tracks = new List<iTunesPlaylistTrackItem>();
            var readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreWhitespace = true;
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            using ( var xml = XmlReader.Create(iTunesLibrary,readerSettings) )
            {
                m_iTunesParser.ParseiTunes(xml, ref playLists, ref tracks);
                xml.Close();                
            }

            string playListPath = Path.Combine(filePath, "playlists.txt");
            string tracksPath = Path.Combine(filePath, "tracks.txt");
            m_iTunesPlaylistFileOperations.WriteToFile(playLists, playListPath);
            m_iTunesTracksFileOperations.WriteToFile(tracks, tracksPath);
        }

        /// <summary>
        /// Returns true only when ReadItemsFromFile gives a list and ArePlaylistsDifferent finds a
        /// difference, and the refs are set only in that branch. When the read gives null, a
        /// snapshot is written from the library and false is returned. If the library has no
        /// Playlists key, nothing is read or written and the result is false.
        /// </summary>
        public bool HavePlaylistsChanged( string iTunesLibraryFilePath,
            string controlledFilePath,
            ref List<iTunesPlaylistItem> iTunesPlaylist,
            ref List<iTunesPlaylistItem> controlPlaylist)
        {
            var playlistsChanged = false;

            var iTunesPlaylists = new List<iTunesPlaylistItem>();
            var readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreWhitespace = true;
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            using ( var xml = XmlReader.Create(iTunesLibraryFilePath, readerSettings))
            {
                iTunesPlaylists = m_iTunesParser.GetPlaylists(xml);
                xml.Close();
            }
            if (iTunesPlaylists != null)
            {
                string playListPath = Path.Combine(controlledFilePath, "playlists.txt");
                var playlists = m_iTunesPlaylistFileOperations.ReadItemsFromFile(playListPath);
                if (playlists != null)
                {
                    playlistsChanged = ArePlaylistsDifferent(iTunesPlaylists, playlists);
                    iTunesPlaylist = iTunesPlaylists;
                    controlPlaylist = playlists;
                }
                else
                {
                    StorePlaylistToFile(controlledFilePath, iTunesLibraryFilePath);
                }
            }

            return playlistsChanged;
        }

        /// <summary>
        /// Index 0 holds playlists found only in the library. Index 1 holds library playlists whose
        /// count, name or track IDs differ from the snapshot. Index 2 holds snapshot playlists no
        /// longer in the library. Playlists named Library or Music are never reported as new, and
        /// snapshot playlists with those names are not compared. A duplicate PlaylistPersistentID
        /// in either list makes Dictionary.Add throw.
        /// </summary>
        public List<iTunesPlaylistItem>[] GetPlaylistChanges(List<iTunesPlaylistItem> iTunesPlaylist, List<iTunesPlaylistItem> controlledPlaylist)
        {
            var itemChanges = new List<iTunesPlaylistItem>[3];
            var newPlaylists = new List<iTunesPlaylistItem>();
            var changedPlaylists = new List<iTunesPlaylistItem>();
            var removedPlaylists = new List<iTunesPlaylistItem>();
            itemChanges[0] = newPlaylists;
            itemChanges[1] = changedPlaylists;
            itemChanges[2] = removedPlaylists;

            var iTunesPlaylistByPersistentID = new Dictionary<string, iTunesPlaylistItem>();
            var controlledPlaylistByPersistentID = new Dictionary<string, iTunesPlaylistItem>();

            iTunesPlaylist.ForEach(
                item =>
                {
                    if (!item.PlaylistName.Equals("Library"))
                    {
                        iTunesPlaylistByPersistentID.Add(item.PlaylistPersistentID, item);
                    }
                });

            controlledPlaylist.ForEach(
                item =>
                {
                    if ( !item.PlaylistName.Equals("Library") && 
                        !item.PlaylistName.Equals("Music"))
                    {
                        controlledPlaylistByPersistentID.Add( item.PlaylistPersistentID, item );
                        iTunesPlaylistItem libraryPlaylist = null;
                        if (iTunesPlaylistByPersistentID.TryGetValue(item.PlaylistPersistentID, out libraryPlaylist))
                        {
                            if (libraryPlaylist.NumberOfTracks != item.NumberOfTracks)
                            {
                                changedPlaylists.Add(libraryPlaylist);
                            }
                            else if (!libraryPlaylist.PlaylistName.Equals(item.PlaylistName))
                            {
                                changedPlaylists.Add(libraryPlaylist);
                            }
                            else
                            {
                                // Count and name match, so the track IDs are checked in one
                                // direction only. For library [1,2,3] and snapshot [1,2,4], ID 3
                                // is missing and the playlist counts as changed. The snapshot's
                                // TrackID must be non-null whenever the library's is.
                                if (libraryPlaylist.TrackID != null)
                                {
                                    libraryPlaylist.TrackID.ForEach(
                                        trackID =>
                                            {
                                                if (!item.TrackID.Contains(trackID))
                                                {
                                                    // Keeps a playlist from being added once for every
                                                    // missing track.
                                                    if (!changedPlaylists.Contains(libraryPlaylist))
                                                    {
                                                        changedPlaylists.Add(libraryPlaylist);
                                                    }
                                                }
                                            });
                                }
                            }
                        }
                        else
                        {
                            removedPlaylists.Add(item);
                        }
                    }
                });

            // Must run after the control loop, which fills controlledPlaylistByPersistentID.
            iTunesPlaylist.ForEach(
                item =>
                {
                    if (!item.PlaylistName.Equals("Library") && 
                        !item.PlaylistName.Equals("Music") &&
                        !controlledPlaylistByPersistentID.ContainsKey(item.PlaylistPersistentID))
                    {
                        newPlaylists.Add(item);
                    }
                });

            return itemChanges;
        }

        /// <summary>
        /// Maps a playlist's TrackID list to the PersistentIDs of those tracks, in library file
        /// order rather than playlist order. The library must have a Tracks key, or the parser
        /// returns null and ForEach cannot run.
        /// </summary>
        public List<string> GetTrackPersistentIDs( string iTunesLibraryFilePath, iTunesPlaylistItem playlist )
        {
            var trackPersistentIDs = new List<string>();

            var readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreWhitespace = true;
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            using ( var xml = XmlReader.Create(iTunesLibraryFilePath, readerSettings) )
            {
                var tracks = m_iTunesParser.GetTracksByTrackIDs(xml, playlist.TrackID);
                xml.Close();
                tracks.ForEach( track => trackPersistentIDs.Add(track.PersistentID) );
            }
            return trackPersistentIDs;
        }

        /// <summary>
        /// Returns null if the library has no Tracks key, replacing the empty list made above.
        /// </summary>
        public List<iTunesPlaylistTrackItem> GetTracksByPersistentID(string iTunesLibraryFilePath, List<string> persistentIDs)
        {
            var tracks = new List<iTunesPlaylistTrackItem>();

            var readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreWhitespace = true;
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            using ( var xml = XmlReader.Create(iTunesLibraryFilePath, readerSettings) )
            {
                tracks = m_iTunesParser.GetTracksByPersistentID(xml, persistentIDs);
                xml.Close();
            }

            return tracks;
        }

        /// <summary>
        /// Only ever sets the flag to true and never stops early. Lists of unequal length differ at
        /// once. Otherwise, a non-Library playlist in playlist2 that is missing from playlist1, or
        /// that has a different name, is a difference. The Music playlists' track counts are
        /// compared next. Only if they are equal is every other non-Library playlist of playlist1
        /// checked in playlist2 for presence, track count and track IDs.
        /// </summary>
        private bool ArePlaylistsDifferent(List<iTunesPlaylistItem> playlist1, List<iTunesPlaylistItem> playlist2)
        {
            bool playlistsDifferent = false;
            string pl1MusicPersistentID = string.Empty;
            string pl2MusicPersistentID = string.Empty;
            if ( playlist1.Count == playlist2.Count )
            {
                var playlist1ByPersistentID = new Dictionary<string, iTunesPlaylistItem>();
                var playlist2ByPersistentID = new Dictionary<string, iTunesPlaylistItem>();
                playlist1.ForEach(
                    item =>
                    {
                        if (!item.PlaylistName.Equals("Library"))
                        {
                            playlist1ByPersistentID.Add(item.PlaylistPersistentID, item);
                        }
                        if (item.PlaylistName.Equals("Music"))
                        {
                            pl1MusicPersistentID = item.PlaylistPersistentID;
                        }
                    });

                playlist2.ForEach(
                    item =>
                    {
                        if (!item.PlaylistName.Equals("Library"))
                        {
                            playlist2ByPersistentID.Add(item.PlaylistPersistentID, item);
                            iTunesPlaylistItem plItem = null;
                            if (playlist1ByPersistentID.TryGetValue(item.PlaylistPersistentID, out plItem))
                            {
                                if (!item.PlaylistName.Equals(plItem.PlaylistName))
                                {
                                    playlistsDifferent = true;
                                }
                            }
                            else
                            {
                                playlistsDifferent = true;
                            }
                        }
                        if (item.PlaylistName.Equals("Music"))
                        {
                            pl2MusicPersistentID = item.PlaylistPersistentID;
                        }
                    });

                // Both lists need a playlist named Music, or the indexer can throw
                // KeyNotFoundException. Music is compared by count only, and its track IDs are
                // never checked.
                if (playlist1ByPersistentID[pl1MusicPersistentID].NumberOfTracks == playlist2ByPersistentID[pl2MusicPersistentID].NumberOfTracks)
                {
                    playlist1.ForEach(
                        item =>
                            {
                                if (!item.PlaylistPersistentID.Equals(pl1MusicPersistentID))
                                {
                                    if (!item.PlaylistName.Equals("Library"))
                                    {
                                        if (!playlist2ByPersistentID.ContainsKey(item.PlaylistPersistentID))
                                        {
                                            playlistsDifferent = true;
                                        }
                                        else
                                        {
                                            if ((item.NumberOfTracks != playlist2ByPersistentID[item.PlaylistPersistentID].NumberOfTracks) ||
                                                    AreTracksDifferent(item.TrackID, playlist2ByPersistentID[item.PlaylistPersistentID].TrackID))
                                            {
                                                playlistsDifferent = true;
                                            }
                                        }
                                    }
                                }
                            });
                }
                else
                {
                    playlistsDifferent = true;
                }
            }
            else
            {
                playlistsDifferent = true;
            }

            return playlistsDifferent;
        }

        /// <summary>
        /// Two null lists are equal, and one null list differs from a non-null one. Equal-length
        /// lists are equal when every ID of trackIDs1 occurs in trackIDs2, so order is ignored:
        /// [5,7] and [7,5] match, while [5,7] and [5,8] differ. Lists of different lengths always
        /// differ.
        /// </summary>
        private bool AreTracksDifferent( List<int> trackIDs1, List<int> trackIDs2 )
        {
            bool different = false;
            if (trackIDs1 != null || trackIDs2 != null)
            {
                if ((trackIDs2 == null && trackIDs1 != null) || (trackIDs1 == null && trackIDs2 != null))
                {
                    different = true;
                }
                else if (trackIDs1.Count == trackIDs2.Count)
                {
                    trackIDs1.ForEach(
                        trackID =>
                            {
                                if ( !trackIDs2.Contains( trackID ) )
                                {
                                    different = true;
                                }
                            });
                }
                else
                {
                    different = true;
                }
            }

            return different;
        }
    }
}
