namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Result of a file delete from the PC
    /// </summary>
    public enum DeleteStatus
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        OK,
        failed,
        inprogress
    }
}
