namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// This is the user type as determined by the NS when a user signs in. This type will determine what features the client application exposes
    /// </summary>
    public enum UserType
    {
        /// <summary>
        /// First member, so it is the default value. A subscriber can still be downgraded after
        /// sign-in.
        /// </summary>
        unknown,
        trial,
        subscriber,     // Recognized as a subscriber, but they may fail a signal strength test and get downgraded
        expired       // Trial has expired
    }
}
