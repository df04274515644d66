namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The types of playlists in the apps
    /// </summary>
    public enum PlaylistType
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        iTunesPlaylist,
        artist,
        album,
        free,
    }
}
