/*
 * Wraps a SimpleDB batch put request as a work item under the label "BatchAdd". The constructor
 * keeps the request and copies its domain name into the inherited domain field. ExecuteRequest
 * sends the stored request through the inherited client and returns the response.
 */
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SDB
{
    public class BatchItem : SimpleDBWorkItem<BatchPutAttributesResponse>
    {
        private BatchPutAttributesRequest m_request = null;
        //---------------------------------------------------------------------
        public BatchItem(AmazonSimpleDBClient simpleDBClient,
                         BatchPutAttributesRequest request)
                :
                    base(simpleDBClient,
                         "BatchAdd")
        {
            m_request = request;
            m_domainName = request.DomainName;
        }
        protected override BatchPutAttributesResponse ExecuteRequest()
        {
            BatchPutAttributesResponse response;
            
            response = m_simpleDBClient.BatchPutAttributes(m_request);
            response = m_simpleDBClient.BatchPutAttributes(m_request);

            return response;
        }

    }
}
