namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The response from the PC to a file download task request
    /// </summary>
    public enum FileDownloadResponse
    {
        /// <summary>
        /// First member, so it is the default value. Only OK and exists say the file can be
        /// downloaded; busy asks the server to retry.
        /// </summary>
        unknown,
        OK,         // File is able to be downloaded
        inprogress, // File transfer is in progress - we received a new research task, but were already working on one
        exists,     // File is able to be downloaded, but we already have it
        notEnoughSpace, // File wont fit
        busy,       // Not idle: we are busy with something else, server needs to try again
        fileException // A file exception prevented the file from being added
    }
}
