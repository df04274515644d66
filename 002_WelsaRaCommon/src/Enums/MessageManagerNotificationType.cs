namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// These message types are the various messages that get sent from Message Manager to the window manager
    /// </summary>
    public enum MessageManagerNotificationType
    {
        /// <summary>
        /// There is no unknown member, so an unset value reads as authenticationResponse.
        /// </summary>
        authenticationResponse,
        deviceResponse,
        amazonSQSError,
        restartMessageManager,
        uploadFileStarted,
        uploadFileComplete,
        uploadFileFailed,
        downloadFileStarted,
        downloadFileComplete,
        libraryUpdated,
        noiTunesLibrary,
        authTimeOut,
        networkError,
        serviceConnectionFailed
    }
}
