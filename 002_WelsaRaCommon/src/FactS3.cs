/*
 * Fixes the bucket used by WelsaRaS3 item storage, so each fact type becomes both the store name
 * and the key prefix inside that bucket.
 */
using WelsaRa.Common.S3;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common
{
    public class FactS3<TItem> : WelsaRaS3<TItem> where TItem : WelsaRaItem, new()
    {
        #region Constructors
        public FactS3(string factType)
            : base("stats.factstore.example", factType)
        {
        }
        #endregion
    }
}
