namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Device operating systems. Valid device pairs are defined in ws_valid_devices
    /// </summary>
    public enum DeviceOS
    {
        /// <summary>
        /// First member, so it is the default value. Values follow member order.
        /// </summary>
        unknown,
        android,
        blackberry,
        mac,
        windows,
        maemo,
        symbian,
        symbian3,
        meego,
        facebook
    }
}
