namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The status of a download request that we get back from the desktop client
    /// </summary>
    public enum DownloadRequestStatus
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        delivered,
        inprogress,
        deprecated,
        failed
    }
}
