namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// A device has changed its state on the server
    /// </summary>
    public enum DeviceChangeState
    {
        /// <summary>
        /// There is no unknown member, so an unset value reads as deviceList.
        /// </summary>
        deviceList,
        deviceCreated,
        authUnknownDevice
    };
}
