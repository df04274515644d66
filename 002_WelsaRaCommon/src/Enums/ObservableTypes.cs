namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Indicates which object is an Observable in the Observer pattern
    /// </summary>
    public enum ObservableTypes
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        messageManager,
        windowManager,
        newSubscriberWindow,
        newSubscriberSigningUp
    }
}
