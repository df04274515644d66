namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The person that the file had been uploaded from
    /// </summary>
    public enum FileRecipeint
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        device,
        subscriber
    }
}
