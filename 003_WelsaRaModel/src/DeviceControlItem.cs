using System.Collections.Generic;
using System.Reflection;
using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
    /// <summary>
    /// A command from the service to one device, read from the device's control queue.
    /// </summary>
    public class DeviceControlItem : WelsaRaItem
    {
        public WelsaRaString FilePath { get; set; }
        public string FileMD5 { get; set; }
        public string TransactionID { get; set; }
        public long DownloadSize { get; set; }
        public long DownloadOffset { get; set; }
        public List<KeyValuePair<string, string>> PlaylistAndID { get; set; }
        public string SessionToken { get; set; }
        public ControlMessageType ControlMessageType { get; set; }
        public Dictionary<QueueType, string> QueueNames { get; set; }
        public string S3Bucket { get; set; }
        public string S3Key { get; set; }
        public string URL { get; set; }

        /// <summary>
        /// Each queue name travels as one "queueType|queueName" value.
        /// </summary>
        public override bool ConvertPropertyToString(PropertyInfo propertyInfo, out List<string> outValue)
        {
            // outValue is always set. It is empty for every property but QueueNames, and for a
            // null QueueNames, where true is still returned.
            outValue = new List<string>();
            if (propertyInfo.Name != "QueueNames")
            {
                return false;
            }

            if (QueueNames != null)
            {
                foreach (KeyValuePair<QueueType, string> queueName in QueueNames)
                {
                    // The key is written as its enum text, so key K with name "q1" gives "K|q1".
                    // Names must not contain '|', or reading them back cuts them short.
                    outValue.Add(queueName.Key + "|" + queueName.Value);
                }
            }

            return true;
        }

        public override bool ConvertStringToProperty(PropertyInfo propertyInfo, string value)
        {
            if (propertyInfo.Name != "QueueNames")
            {
                return false;
            }

            // Each call reads one value, so entries build up across calls and are added to an
            // existing dictionary rather than replacing it.
            if (QueueNames == null)
            {
                QueueNames = new Dictionary<QueueType, string>();
            }

            // Only the first two parts count, so "K|a|b" keeps "a" and a value with no bar gives
            // an empty name. A key seen twice keeps its later name.
            string[] pair = value.Split('|');
            QueueNames[(QueueType)EnumConversion.ConvertEnum(typeof(QueueType), pair[0])] = pair.Length > 1 ? pair[1] : string.Empty;

            return true;
        }
    }
}
