/*
 * Builds time-limited, signed S3 read URLs for file chunks in one fixed bucket, with credentials
 * taken from AwsKeys and the subdomain calling format.
 */
using System.Web;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.S3
{
	public class UrlGenerator
	{
		private com.amazon.s3.QueryStringAuthGenerator m_generator;

		public UrlGenerator()
		{
			AwsKeysItem awsKeysItem = AwsKeys.GetKeys();

			m_generator = new com.amazon.s3.QueryStringAuthGenerator(awsKeysItem.GetAwsKey(), awsKeysItem.GetAwsSecretKey(), false,
				com.amazon.s3.CallingFormat.SUBDOMAIN);
		}

		public string GenerateUrlForReadAccess(long expiresIn, string subscriberGuid, string deviceID, string fileRecordID, int chunkNumber)
		{
			string url = string.Empty;

			string itemKey = GenerateKey(subscriberGuid, deviceID, fileRecordID, chunkNumber);

			// The expiry is multiplied by 1000 and set on the shared generator before each call,
			// so 60 becomes 60000 for this URL.
			m_generator.ExpiresIn = expiresIn*1000;
			m_generator.CallingFormat = com.amazon.s3.CallingFormat.SUBDOMAIN;
			url = m_generator.get("welsara-files", itemKey, null);

			// The whole signed URL, scheme and query included, is percent-encoded before it is
			// returned.
			return HttpUtility.UrlEncode(url);
		}

		public string GenerateKey(string subscriberGuid, string deviceID, string fileRecordID, int partNumber)
		{
			// For example, subscriber "g", device "d", record "r" and part 2 give the key
			// "g/d/r-2".
			return string.Format("{0}/{1}/{2}-{3}", subscriberGuid, deviceID, fileRecordID, partNumber);
		}
	}
}
