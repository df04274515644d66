namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// This is what is reported back to the Subscriber so they know the current state of the system
    /// </summary>
    public enum LibraryStatus
    {
        /// <summary>
        /// First member, so it is the default value. The members are listed in setup order.
        /// </summary>
        unknown,
        resetNewDevice,
        desktopClientInstalled,
        locatingiTunesLibrary,
        iTunesLibraryFound,
        uploadingLibrary,
        libraryReady,
    }
}
