namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// A response from the Notification Server about an Authentication request
    /// </summary>
    public enum AuthenticationResponseType
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        authOK,
        requestFailed,
        deviceList
    };
}
