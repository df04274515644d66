namespace WelsaRa.Common.Enums
{
    public enum ServerResponseType
    {
        /// <summary>
        /// First member, so it is the default value. Values follow member order.
        /// </summary>
        unknown,
        fileUploadResponse,
        uploadResponse,
        fileDownloadResponse,
        downloadResponse,
        deleteResponse,   // From NS response to Desktop for delete file request
        receiptOK,
        testService
    }
}
