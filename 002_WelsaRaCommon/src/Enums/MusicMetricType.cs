namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// The type of music activity (or metric) for logging
    /// </summary>
    public enum MusicMetricType
    {
        /// <summary>
        /// First member, so it is the default value. Values follow member order.
        /// </summary>
        unknown,
        playMWM,        // on device play using mobray player
        playNative,     // on device play outside mbray
        playiTunes,     // on computer play
        preview,
        purchase,
        skip,
        testService,
        suggestion,
        tweet,
        like,
        directMail,
        email
    }
}
