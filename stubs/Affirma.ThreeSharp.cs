// Stand-in for the Affirma.ThreeSharp S3 client library, which no package registry serves. It holds only
// the members WelsaRa calls and keeps every object in memory, one store per process shared by all queries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Affirma.ThreeSharp.Model;

namespace Affirma.ThreeSharp
{
    public enum ThreeSharpServiceType { S3, AmazonS3 }

    public class ThreeSharpConfig
    {
        public string AwsAccessKeyID { get; set; }
        public string AwsSecretAccessKey { get; set; }
        public bool IsSecure { get; set; }
        public ThreeSharpServiceType ServiceType { get; set; }
        public int ConnectionLimit { get; set; }
    }

    public class ThreeSharpException : Exception
    {
        public ThreeSharpException(string message, HttpStatusCode statusCode, string errorCode) : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
            RequestId = Guid.NewGuid().ToString();
        }

        public HttpStatusCode StatusCode { get; private set; }
        public string RequestId { get; private set; }
        public string ErrorCode { get; private set; }
    }
}

namespace Affirma.ThreeSharp.Model
{
    public class Request
    {
        public Request(string bucketName, string key)
        {
            BucketName = bucketName;
            Key = key;
        }

        public string BucketName { get; private set; }
        public string Key { get; private set; }
    }

    public class ObjectAddRequest : Request
    {
        internal Stream DataStream;

        public ObjectAddRequest(string bucketName, string key) : base(bucketName, key) { }

        /// <summary>Milliseconds to wait between the chunks of the upload.</summary>
        public int Delay { get; set; }
        /// <summary>Set while uploading to stop the upload before its next chunk.</summary>
        public bool StopRequest { get; set; }
        public long BytesTransferred { get; internal set; }

        public void LoadStreamWithString(string data)
        {
            DataStream = new MemoryStream(Encoding.UTF8.GetBytes(data ?? string.Empty));
        }

        public void LoadStreamWithFile(string path, bool shareRead)
        {
            DataStream = new FileStream(path, FileMode.Open, FileAccess.Read, shareRead ? FileShare.ReadWrite : FileShare.None);
        }
    }

    public class ObjectGetRequest : Request
    {
        public ObjectGetRequest(string bucketName, string key) : base(bucketName, key) { }
    }

    public class Response
    {
        internal byte[] Data;

        public HttpStatusCode StatusCode { get; internal set; }
        public string StringResponse { get; protected set; }
    }

    public class ObjectAddResponse : Response { }

    public class ObjectGetResponse : Response
    {
        public void SetStringResponse()
        {
            StringResponse = Encoding.UTF8.GetString(Data);
        }
    }
}

namespace Affirma.ThreeSharp.Query
{
    public class ThreeSharpQuery
    {
        private const int ChunkSize = 64 * 1024;
        private static readonly Dictionary<string, byte[]> s_objects = new Dictionary<string, byte[]>();
        private long m_totalBytesUploaded;

        /// <summary>
        /// The config is ignored, so no credentials are checked. S3 refuses requests signed with
        /// keys it does not know.
        /// </summary>
        public ThreeSharpQuery(ThreeSharpConfig config)
        {
        }

        /// <summary>Copies the request's stream chunk by chunk, honouring Delay and StopRequest, then stores it.</summary>
        public ObjectAddResponse ObjectAdd(ObjectAddRequest request)
        {
            // Only the form of the name is checked, so any well-formed bucket is accepted. S3
            // answers NoSuchBucket for a bucket that does not exist.
            CheckBucketName(request.BucketName);
            var data = new MemoryStream();
            var buffer = new byte[ChunkSize];
            using (Stream source = request.DataStream)
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (request.StopRequest)
                        throw new ThreeSharpException("The upload was stopped.", HttpStatusCode.RequestTimeout, "RequestStopped");
                    data.Write(buffer, 0, read);
                    request.BytesTransferred += read;
                    Interlocked.Add(ref m_totalBytesUploaded, read);
                    if (request.Delay > 0) Thread.Sleep(request.Delay);
                }
            }
            lock (s_objects)
            {
                s_objects[request.BucketName + "/" + request.Key] = data.ToArray();
            }
            return new ObjectAddResponse { StatusCode = HttpStatusCode.OK };
        }

        public ObjectGetResponse ObjectGet(ObjectGetRequest request)
        {
            byte[] data;
            lock (s_objects)
            {
                if (!s_objects.TryGetValue(request.BucketName + "/" + request.Key, out data))
                    throw new ThreeSharpException("The specified key does not exist.", HttpStatusCode.NotFound, "NoSuchKey");
            }
            return new ObjectGetResponse { StatusCode = HttpStatusCode.OK, Data = data };
        }

        /// <summary>S3's rule: 3 to 63 lower-case letters, digits, dots and hyphens, starting and ending with a letter or digit.</summary>
        private static void CheckBucketName(string bucketName)
        {
            if (bucketName == null || !Regex.IsMatch(bucketName, "^[a-z0-9][a-z0-9.-]{1,61}[a-z0-9]$"))
                throw new ThreeSharpException("The specified bucket is not valid.", HttpStatusCode.BadRequest, "InvalidBucketName");
        }

        public long GetTotalBytesUploaded()
        {
            return Interlocked.Read(ref m_totalBytesUploaded);
        }
    }
}
