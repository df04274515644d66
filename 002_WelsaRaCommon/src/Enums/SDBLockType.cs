namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Locks on SDB items. This is used to implement various timeout based functions in the notification server
    /// </summary>
    public enum SDBLockType
    {
        /// <summary>
        /// First member, so it is the default value. Each member names one timeout-based lock.
        /// </summary>
        unknown,
        serverResponsePlaylistChange,
        serverRequestPlaylistChange,
        playlistUpdate,
        delayedUpload,
        delayedDownload
    }
}
