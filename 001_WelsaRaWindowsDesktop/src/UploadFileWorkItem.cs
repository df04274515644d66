using WelsaRa.Common;
using WelsaRa.Model;
using Affirma.ThreeSharp;
using Affirma.ThreeSharp.Model;
using Affirma.ThreeSharp.Query;
using System.IO;
using WelsaRa.Common.Enums;
using System.Security.Policy;
using WelsaRa.Common.Utilities;
using System.Security;


namespace WelsaRa.WindowsDesktop
{
    public class UploadFileWorkItem : WelsaRa.Common.WorkPackage<ServerResponseItem> // null is valid response
    {
        //This is the upload object request used to upload the file so that we can update it with delays
        //and also so that we can cancel any interrupted uploads if we choose to
        private ObjectAddRequest m_request;
        
        public ThreeSharpQuery ThreeSharpQuery { get; set; }
        public DeviceControlItem DeviceControlItem { get; set; }

        public void UpdateUploadDelay(int delay)
        {
            if (m_request != null)
            {
                m_request.Delay = delay;
            }
        }

        protected override ServerResponseItem StartWork()
        {
            ServerResponseItem serverResponseItem = null;
            string filePath = Utility.DecodeFilePath(DeviceControlItem.FilePath.ToString());
            FileInfo file = new FileInfo(filePath);
            if (file.Exists)
            {
                m_request = new ObjectAddRequest(DeviceControlItem.S3Bucket, DeviceControlItem.S3Key);
                m_request.LoadStreamWithFile(file.FullName, true);

                try
                {
                    ThreeSharpQuery.ObjectAdd(m_request);

                    serverResponseItem = new ServerResponseItem();
                    serverResponseItem.FileSize = m_request.BytesTransferred;
                    serverResponseItem.UploadStatus = UploadStatus.OK;
                    serverResponseItem.ServerResponseType = ServerResponseType.uploadResponse;
                    serverResponseItem.TransactionID = DeviceControlItem.TransactionID;
                    serverResponseItem.FilePath = DeviceControlItem.FilePath;
                }
                catch
                {
                    serverResponseItem = new ServerResponseItem();
                    serverResponseItem.FileSize = 0;
                    serverResponseItem.ServerResponseType = ServerResponseType.uploadResponse;
                    serverResponseItem.UploadStatus = UploadStatus.failed;
                    serverResponseItem.TransactionID = DeviceControlItem.TransactionID;
                    serverResponseItem.FilePath = DeviceControlItem.FilePath;
                }

            }

            return serverResponseItem;
        }
        public override void Stop()
        {
            if (m_request != null)
            {
                m_request.StopRequest = true;
            }
            base.Stop();
        }
    }
}
