namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// This is status that comes back in a file upload request
    /// </summary>
    public enum FileUploadStatus
    {
        /// <summary>
        /// First member, so it is the default value. exists and inprogress are refusals, not
        /// failures.
        /// </summary>
        unknown,
        exists,     // Client already has the file
        inprogress, // Client is already working on adding the file and doesn't want a new one
        failed,
        busy        // Client shouldn't get one of these - it has more control priority and should be able to accept the file
    }
}
