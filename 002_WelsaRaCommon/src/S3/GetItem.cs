/*
 * S3 work item that downloads one object, addressed by the Bucket and Key set on it before it
 * runs, and hands the response back to the worker pool.
 */
using Affirma.ThreeSharp.Query;
using Affirma.ThreeSharp.Model;

namespace WelsaRa.Common.S3
{
    public class GetItem : S3WorkItem<ObjectGetResponse>
    {
        public GetItem(ThreeSharpQuery threeSharperQuery, string storeName)
            : base(threeSharperQuery, "GetItem", storeName)
        {
        }

        protected override ObjectGetResponse ExecuteRequest()
        {
            ObjectGetRequest request = new ObjectGetRequest(Bucket, Key);
            ObjectGetResponse response = m_threeSharperQuery.ObjectGet(request);
            // Turns the body into the string form that WelsaRaS3 later parses through
            // StringResponse.
            response.SetStringResponse();

            return response;
        }
    }
}
