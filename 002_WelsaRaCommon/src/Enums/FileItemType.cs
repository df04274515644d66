namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Defines the type of music file upload
    /// </summary>
    public enum FileItemType
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        musicCatalog,
        song,
        m3u,
        iTunesLibrary
    }
}
