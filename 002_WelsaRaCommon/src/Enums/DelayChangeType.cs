namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Denotes a change of delay status in the playlist
    /// </summary>
	public enum DelayChangeType
	{
		/// <summary>
		/// First member, so it is the default value of an unset field.
		/// </summary>
		unknown,
		add,
		remove
	}
}
