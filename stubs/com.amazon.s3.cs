// Stand-in for the com.amazon.s3 sample library's query-string signing, which no package registry serves.
// It holds only the members WelsaRa calls: a GET URL signed with HMAC-SHA1 of the request's string to sign.
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace com.amazon.s3
{
    public enum CallingFormat { SUBDOMAIN }

    public class QueryStringAuthGenerator
    {
        private readonly string m_awsAccessKeyId;
        private readonly string m_awsSecretAccessKey;
        private readonly bool m_isSecure;

        public QueryStringAuthGenerator(string awsAccessKeyId, string awsSecretAccessKey, bool isSecure, CallingFormat callingFormat)
        {
            m_awsAccessKeyId = awsAccessKeyId;
            m_awsSecretAccessKey = awsSecretAccessKey;
            m_isSecure = isSecure;
            CallingFormat = callingFormat;
            ExpiresIn = 60 * 1000;
        }

        /// <summary>How long the URL stays valid, in milliseconds from now.</summary>
        public long ExpiresIn { get; set; }
        public CallingFormat CallingFormat { get; set; }

        public string get(string bucket, string key, SortedList headers)
        {
            long expires = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + ExpiresIn / 1000;
            string resource = "/" + bucket + "/" + Uri.EscapeUriString(key);
            string signature;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(m_awsSecretAccessKey ?? string.Empty)))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(
                    string.Format("GET\n\n\n{0}\n{1}", expires, resource))));
            }
            string host = bucket + ".s3.amazonaws.com/" + Uri.EscapeUriString(key);
            return string.Format("{0}://{1}?Signature={2}&Expires={3}&AWSAccessKeyId={4}",
                m_isSecure ? "https" : "http", host, Uri.EscapeDataString(signature), expires, m_awsAccessKeyId);
        }
    }
}
