namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The application stores that are in use
    /// </summary>
    public enum AppStore
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        rim,
        mobihand,
        google
    }
}
