namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The status of a file download
    /// </summary>
    public enum DownloadStatus
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        complete,
        partial,
        malaNachos, // meaning complete but won't create a link
        failed
    }
}
