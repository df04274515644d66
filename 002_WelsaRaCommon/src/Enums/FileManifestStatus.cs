namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The status of the file
    /// </summary>
    public enum FileManifestStatus
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        requestedFromSource,
        downloaded,
        deleted,
        sourceUnavailable,
        delayed
    }
}
