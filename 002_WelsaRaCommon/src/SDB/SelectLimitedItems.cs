/*
 * Runs one SimpleDB Select as a work item, so the base class handles retries and machine-time
 * accounting. The domain name is passed in separately because the request does not supply it for
 * that record. An empty select expression throws instead of calling the service.
 */
using System;
using System.Linq;

using WelsaRa.Common.Enums;
using WelsaRa.Common.Utilities;

using Amazon.SimpleDB.Model;
using Amazon.SimpleDB;

namespace WelsaRa.Common.SDB
{
    public class SelectLimitedItems : SimpleDBWorkItem<Amazon.SimpleDB.Model.SelectResponse>
    {
        private SelectRequest m_request;

        public SelectLimitedItems(AmazonSimpleDBClient simpleDBClient, SelectRequest request, string domainName) : base(simpleDBClient, "Select")
        {
            m_request = request;
            m_domainName = domainName;
        }

        protected override SelectResponse ExecuteRequest()
        {
            SelectResponse response = null;

            if (!String.IsNullOrEmpty(m_request.SelectExpression))
            {
                response = this.Select();
            }
            else
            {
                throw new Exception(String.Format("No Query set"));
            }

            return response;
        }

        private SelectResponse Select()
        {
            SelectResponse response = m_simpleDBClient.Select(m_request);

            // No NextToken page is followed here, so the count passed on to the base class's
            // machine-time record is 0.
            response.NextTokenCount = 0;

            return response;
        }
    }
}
