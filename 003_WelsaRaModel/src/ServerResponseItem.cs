using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    /// <summary>
    /// The device's answer to a device control message, sent on the server response queue.
    /// </summary>
    public class ServerResponseItem : WelsaRaItem
    {
        public FileUploadStatus FileUploadStatus { get; set; }
        public string FileMD5 { get; set; }
        public ServerResponseType ServerResponseType { get; set; }
        public string TransactionID { get; set; }
        public long FileSize { get; set; }
        public FileDownloadResponse FileDownloadResponse { get; set; }
        public DeleteStatus DeleteStatus { get; set; }
        public WelsaRaString FilePath { get; set; }
        public UploadStatus UploadStatus { get; set; }
        public DownloadStatus DownloadStatus { get; set; }
        public string DeviceID { get; set; }
        public string FacebookID { get; set; }
        public string SessionToken { get; set; }
    }
}
