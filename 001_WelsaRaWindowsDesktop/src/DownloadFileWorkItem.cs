/*
 * Downloads one byte range from a device control item's URL into a dot-prefixed temporary file
 * beside the target, writing from the item's download offset. StartWork copies the response in 4
 * KB chunks until the requested size is reached, the stream ends or a stop is requested. It then
 * returns a download response with the byte count, marked complete or partial.
 */
using System;
using System.Net;
using System.IO;

using WelsaRa.Common.Interfaces;
using WelsaRa.Common;

using WelsaRa.Model;
using WelsaRa.Common.Enums;
using WelsaRa.Common.Utilities;

namespace WelsaRa.WindowsDesktop
{
    public class DownloadFileWorkItem : WorkPackage<ServerResponseItem>
    {
        public DeviceControlItem DeviceControlItem { get; set; }

        public Int64 BytesDownloaded { get; set; }

        protected override ServerResponseItem StartWork()
        {
            WebRequest getFileDataWebRequest = WebRequest.Create(DeviceControlItem.URL);
            WebResponse getFileDataWebResponse = getFileDataWebRequest.GetResponse();
            string filePath = Utility.DecodeFilePath(DeviceControlItem.FilePath.ToString());
            // For C:\data\report.pdf the data goes to C:\data\.report.pdf.
            string tempFileName = "." + Path.GetFileName(filePath);

            string tempFilePath = Path.Combine(Path.GetDirectoryName(filePath), tempFileName);

            // FileMode.Open requires the temporary file to exist already; it is not created here
            // and the open throws if it is missing.
            using(FileStream fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.ReadWrite))
            {
                // Writing resumes at the offset, so earlier parts of the file are left in place.
                fileStream.Position = DeviceControlItem.DownloadOffset;

                using(Stream responseStream = getFileDataWebResponse.GetResponseStream())
                {
                    int bytesRead = 0;
                    Byte[] buffer = new Byte[4096];

                    while((IsStop() == false) && (BytesDownloaded < DeviceControlItem.DownloadSize))
                    {
                        // Never asks for more than remains: with DownloadSize 10000 and 8192
                        // already downloaded, at most 1808 bytes are read.
                        bytesRead = responseStream.Read(buffer, 0, (int)Math.Min(buffer.Length, DeviceControlItem.DownloadSize - BytesDownloaded));

                        // Zero means the server closed the stream early; the result is then marked
                        // partial.
                        if(bytesRead == 0)
                        {
                            break;
                        }

                        fileStream.Write(buffer, 0, bytesRead);

                        BytesDownloaded += bytesRead;
                    }
                }
            }

            ServerResponseItem responseItem = new ServerResponseItem();

            responseItem.TransactionID = DeviceControlItem.TransactionID;
            responseItem.ServerResponseType = ServerResponseType.downloadResponse;
            responseItem.FileSize = BytesDownloaded;
            responseItem.FilePath = DeviceControlItem.FilePath;

            if(BytesDownloaded == DeviceControlItem.DownloadSize)
            {
                responseItem.DownloadStatus = DownloadStatus.complete;
            }
            else
            {
                responseItem.DownloadStatus = DownloadStatus.partial;
            }

            return responseItem;
        }
    }
}
