namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The type of authentication request made to the server
    /// </summary>
	public enum ClientAuthenticationType
	{
		/// <summary>
		/// First member, so it is the default value of an unset field.
		/// </summary>
		unknown,
        login,
		logoff,
		newUser,
		newDevice,
        testService
	}
}
