/*
 * Builds signed, time-limited S3 read URLs, either for a subscriber's file in a fixed bucket or
 * for any bucket and key the caller gives, with credentials taken from AwsKeys. Each call sets the
 * expiry and calling format on the one shared generator before signing, then percent-encodes the
 * resulting URL.
 */
using System.Web;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.S3
{
	public class UrlGeneratorV2
	{
		private const string BUCKET = "music-valvirio-files";
		private com.amazon.s3.QueryStringAuthGenerator m_generator;

		public UrlGeneratorV2()
		{
			AwsKeysItem awsKeysItem = AwsKeys.GetKeys();

			m_generator = new com.amazon.s3.QueryStringAuthGenerator(awsKeysItem.GetAwsKey(), awsKeysItem.GetAwsSecretKey(), false, 
                com.amazon.s3.CallingFormat.SUBDOMAIN);
		}

        public string GenerateUrlForReadAccess(long expiresIn, string subscriberGuid, string fileItemName)
		{
			string url = string.Empty;

			string itemKey = GenerateKey(subscriberGuid, fileItemName);

			// The expiry is multiplied by 1000 before being set, so 300 becomes 300000.
			m_generator.ExpiresIn = expiresIn * 1000;
			m_generator.CallingFormat = com.amazon.s3.CallingFormat.SUBDOMAIN;
			url = m_generator.get(BUCKET, itemKey, null);

			return HttpUtility.UrlEncode(url);
		}

	    /// <summary>
	    /// Unlike GenerateUrlForReadAccess, this signs the caller's bucket and key as given, with
	    /// no key built from a subscriber.
	    /// </summary>
	    public string GenerateUrlForReadAccessWithBucketAndKey(long expiresIn, string bucket, string key)
	    {
            string url = string.Empty;

            m_generator.ExpiresIn = expiresIn * 1000;
            m_generator.CallingFormat = com.amazon.s3.CallingFormat.SUBDOMAIN;
            url = m_generator.get(bucket, key, null);

            return HttpUtility.UrlEncode(url);
	    }

	    public string GenerateKey(string subscriberGuid, string fileItemName)
		{
            // For example, subscriber "s" and file "a.mp3" give the key "s/a.mp3".
            return string.Format("{0}/{1}", subscriberGuid, fileItemName);
		}
	}
}
