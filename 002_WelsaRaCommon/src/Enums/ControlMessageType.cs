/*
 * Lists the kinds of control message; unknown comes first, so it has the value zero and is what a
 * default-initialized field of this type holds.
 */
namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Message types for control messages
    /// </summary>
    public enum ControlMessageType
    {
        unknown,
        fileUploadRequest,
        queueNames,
        uploadRequest,
        fileDownloadRequest,
        downloadRequest,
        deleteFile,
        updatePlaylists,
        updateSoftware,
        sendiTunesTrack,
        updatePlaylistInfo,
        playlistChange,
        testService,
        libraryStatus
    }
}
