namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Different ways to view time in graphs
    /// </summary>
    public enum TimeFrame
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unkown,
        day,
        week,
        month,
        year,
        all
    }
}
