namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The status of the file upload
    /// </summary>
    public enum FileRecordStatus
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        requestedFromSource,
        inProgress,
        sourceUnavailable,
        delayed,
        uploaded,
        cancelled
    }
}
