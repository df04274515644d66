namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Desktop client requests an update of their preferences related to devices
    /// </summary>
    public enum ClientPreferencesType
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        newDevice,
        newDeviceEmailPolicy,
        getDeviceProfile
    }
}
