namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Types of activities that a user can do in regard to music
    /// </summary>
	public enum MusicActivityType
	{
		/// <summary>
		/// First member, so it is the default value of an unset field.
		/// </summary>
		unknown,
		play,
        preview,
		purchase,
        share
	}
}
