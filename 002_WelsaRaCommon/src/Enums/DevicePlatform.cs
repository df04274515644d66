namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The form factor of a device
    /// </summary>
    public enum DevicePlatform
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        desktop,
        phone,
        facebook
    }
}
