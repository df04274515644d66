namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// What kind of change is being made a pushed playlist. This may be used in a device-specific song book concept
    /// </summary>
	public enum PushPlaylistChangeType
	{
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        add,
        remove,
        update
	}
}
