/*
 * SimpleDB work item that runs one PutAttributes request and treats a failed write condition as
 * "nothing written" rather than as an error. It returns a null response both when the item name is
 * empty and when the condition check fails, so callers cannot tell these two cases apart.
 */
using System;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SDB
{
    public class ConditionalAddItem : SimpleDBWorkItem<PutAttributesResponse>
    {
        private PutAttributesRequest m_request;

        public ConditionalAddItem(AmazonSimpleDBClient simpleDBClient,
            PutAttributesRequest request)
            : base(simpleDBClient, "ConditionalAddItem")
        {
            m_request = request;
            // The base class reads the domain from m_domainName, so it is copied from the request.
            m_domainName = request.DomainName;
        }

        protected override PutAttributesResponse ExecuteRequest()
        {
            PutAttributesResponse response = null;

            // An empty item name sends no request at all.
            if (!string.IsNullOrEmpty(m_request.ItemName))
            {
                try
                {
                    response = m_simpleDBClient.PutAttributes(m_request);
                }
                catch (AmazonSimpleDBException e)
                {
                    // Only the "ConditionalCheckFailed" code is swallowed, leaving the response
                    // null; any other SimpleDB error is rethrown.
                    if (string.IsNullOrEmpty(e.ErrorCode) ||
                        !e.ErrorCode.Equals("ConditionalCheckFailed"))
                    {
                        throw e;
                    }
                }
            }
            
            return response;
        }
    }
}
