/*
 * Runs a SimpleDB Select expression page by page and gathers the pages into one NextTokenResponse.
 * The response holds the merged items, the summed box usage, each distinct next token, the number
 * of follow-up requests and the domain name. ExecuteRequest refuses an empty expression. Select()
 * drives the loop, and the two-argument Select sends one request of the saved expression plus
 * "limit count" and merges that page into the response passed by ref. The same SelectRequest
 * object is changed and reused on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Amazon.SimpleDB.Model;
using Amazon.SimpleDB;

namespace WelsaRa.Common.SDB
{
    public class GetNextTokens : SimpleDBWorkItem<NextTokenResponse>
    {
        SelectRequest m_request;
        int m_count;
        string m_expression;

        public GetNextTokens(AmazonSimpleDBClient simpleDBClient, SelectRequest request, string domainName, int count)
            : base(simpleDBClient, "Select")
        {
            m_request = request;
            m_domainName = domainName;
            m_count = count;
            // The original expression is kept because each request overwrites SelectExpression;
            // building from the overwritten value would add the limit again each time.
            m_expression = request.SelectExpression;
        }

        protected override NextTokenResponse ExecuteRequest()
        {
            NextTokenResponse response = null;

            if (!string.IsNullOrEmpty(m_request.SelectExpression))
            {
                response = Select(); 
            }
            else
            {
                throw new Exception(String.Format("No Query set"));
            }

            return response;
        }


        private NextTokenResponse Select()
        {
            NextTokenResponse responses = null;
            string nextToken = Select(null, ref responses);

            //
            // Check for count only
            //
            if ((responses.SelectResult != null) &&
                responses.SelectResult.IsSetItem() &&
                (responses.SelectResult.Item[0].Attribute != null) &&
                (Int32.Parse(responses.SelectResult.Item[0].Attribute[0].Value) > 0))
            {
                //
                // At least one item, make sure we have at least one token
                //
                responses.NextTokens = new List<string>();
                // An empty string stands for the first page. This entry is added only when the
                // first attribute of the first item parses as a whole number above 0, and
                // Int32.Parse throws if that value is not a whole number.
                responses.NextTokens.Add(string.Empty);
            }

            Int32 requestCount = 0;

            // Example: the first page returns token A, the second returns B, and the third returns
            // none. Tokens A and B are added, three requests are made, and requestCount ends at 2.
            while (!string.IsNullOrEmpty(nextToken))
            {
                // Each token is added only once, even if the service repeats it.
                if (!responses.NextTokens.Contains(nextToken))
                {
                    responses.NextTokens.Add(nextToken);
                }

                nextToken = Select(nextToken, ref responses);
                requestCount++;
            }

            responses.NextTokenCount = requestCount;
            responses.DomainName = m_domainName;

            return responses;
        }

        private string Select(string nextToken, ref NextTokenResponse responses)
        {
            string nextTokenReturned = null;

            m_request.NextToken = nextToken;

            // Example: "select count(*) from D" with a count of 100 is sent as "select count(*)
            // from D limit 100".
            m_request.SelectExpression = String.Format("{0} limit {1}", m_expression, m_count);
            SelectResponse response = m_simpleDBClient.Select(m_request);

            bool addBoxUsageFromResponse = false;
            if (response.IsSetSelectResult())
            {
                if (response.SelectResult.IsSetNextToken())
                {
                    nextTokenReturned = response.SelectResult.NextToken;
                }

                // A page is merged only when its first item has attributes; other pages still pass
                // on their next token.
                if (response.SelectResult.IsSetItem() && response.SelectResult.Item[0].IsSetAttribute())
                {
                    if (responses != null)
                    {
                        responses.SelectResult.Item.AddRange(response.SelectResult.Item);
                    }
                    else
                    {
                        responses = new NextTokenResponse();
                        responses.ResponseMetadata = response.ResponseMetadata;
                        responses.SelectResult = response.SelectResult;
                        // Marks that responses was just built from this page's metadata, so the
                        // box usage below is not added a second time.
                        addBoxUsageFromResponse = true;
                    }
                }
            }

            if(response.ResponseMetadata != null &&
                !string.IsNullOrEmpty(response.ResponseMetadata.BoxUsage))
            {
                if (responses != null)
                {
                    //
                    // If responses is the same object as response, don't add
                    //
                    if (!addBoxUsageFromResponse && (responses != response))
                    {
                        // Parsing and printing with the invariant culture keeps the dot as the
                        // decimal separator whatever the machine's culture; for example, 0.0000219
                        // plus 0.0000137 gives 0.0000356.
                        double usageSum = double.Parse(responses.ResponseMetadata.BoxUsage, CultureInfo.InvariantCulture) + double.Parse(response.ResponseMetadata.BoxUsage, CultureInfo.InvariantCulture);
                        responses.ResponseMetadata.BoxUsage = usageSum.ToString(CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // A page that reports box usage but has no merged items still creates the
                    // response.
                    responses = new NextTokenResponse();
                    responses.ResponseMetadata = response.ResponseMetadata;
                    responses.SelectResult = response.SelectResult;
                }
            }

            // Null when the page had no NextToken, which ends the loop in Select().
            return nextTokenReturned;
        }
    }
}
