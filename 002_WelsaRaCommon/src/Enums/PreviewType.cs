namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Preview type of a song
    /// </summary>
	public enum PreviewType
	{
        /// <summary>
        /// unknown is the default; none means explicitly no preview.
        /// </summary>
        unknown,
        none,
		iTunes,
        full
	}
}
