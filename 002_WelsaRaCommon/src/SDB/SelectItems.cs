/*
 * SimpleDB work item that runs one select expression and keeps following next tokens until
 * SimpleDB reports no more pages. It folds every page into the first response that is kept,
 * appending items and summing box usage. It records how many follow-up calls were made in
 * NextTokenCount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WelsaRa.Common.AWSAccess;
using Amazon.SimpleDB.Model;
using Amazon.SimpleDB;

namespace WelsaRa.Common.SDB
{
    /// <summary>
    /// This class assigns the work of select requests which supports 
    /// the continued querying for data when SimpleDB responses are truncated.
    /// </summary>
    public class SelectItems : SimpleDBWorkItem<SelectResponse>
    {
        #region Fields
        /// <summary>
        /// The same request object is reused for every page; its NextToken is overwritten on each
        /// call.
        /// </summary>
        private SelectRequest m_request;
        #endregion

        #region Constructors
        public SelectItems(AmazonSimpleDBClient simpleDBClient, 
            SelectRequest request, string domainName)
            : base(simpleDBClient, "Select")
        {
            m_request = request;
            m_domainName = domainName;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Overridden function for executing a SimpleDB select request.
        /// </summary>
        protected override SelectResponse ExecuteRequest()
        {
            SelectResponse response = null;

            if (!string.IsNullOrEmpty(m_request.SelectExpression))
            {
                response = this.Select();
            }
            else
            {
                // An empty select expression fails before any call is made.
                throw new Exception(string.Format("No Query set"));
            }

            return response;
        }

        /// <summary>
        /// Process for continued querying of SimpleDB with next tokens.
        /// </summary>
        /// <returns>Returns unified response of multiple SimpleDB Requests.</returns>
        private SelectResponse Select()
        {
            SelectResponse responses = null;
            string nextToken = this.Select(null, ref responses);
            // This counts only the follow-up calls. For example, three pages mean one first call
            // plus two token calls, so NextTokenCount is 2.
            int tokenCount = 0;
            while (!string.IsNullOrEmpty(nextToken))
            {
                nextToken = this.Select(nextToken, ref responses);
                tokenCount++;
            }

            responses.NextTokenCount = tokenCount;

            return responses;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// A single call to SimpleDB within a series of continued calls.
        /// </summary>
        /// <returns>The next token, or null when no more results remain.</returns>
        private string Select(string nextToken, ref SelectResponse responses)
        {
            string newNextToken = null;

            // A null token on the first call also clears any token left in the request by an
            // earlier run.
            m_request.NextToken = nextToken;

            SelectResponse response = m_simpleDBClient.Select(m_request);

            #region Analysis of response for consolidation
            if (response.IsSetSelectResult())
            {
                if (response.SelectResult.IsSetNextToken())
                {
                    newNextToken = response.SelectResult.NextToken;
                }

                if (response.SelectResult.IsSetItem() &&
                    response.SelectResult.Item[0].IsSetAttribute())
                {
                    if (responses != null)
                    {
                        // Later pages are appended to the first kept response, which becomes the
                        // combined result.
                        responses.SelectResult.Item.AddRange(response.SelectResult.Item);
                    }
                    else
                    {
                        responses = response;
                    }
                }
            }

            // Box usage arrives as text and is summed across pages. For example, "0.0000219907"
            // plus "0.0000093222" gives "0.0000313129"; the invariant culture keeps the decimal
            // point readable under any thread culture.
            if (response.ResponseMetadata != null &&
                !string.IsNullOrEmpty(response.ResponseMetadata.BoxUsage))
            {
                if (responses != null)
                {
                    // When this page has just become the accumulator, its usage is already
                    // counted, so adding it again would double it.
                    if (responses != response)
                    {
                        double totalBoxUsage = double.Parse(responses.ResponseMetadata.BoxUsage, CultureInfo.InvariantCulture) +
                            double.Parse(response.ResponseMetadata.BoxUsage, CultureInfo.InvariantCulture);
                        responses.ResponseMetadata.BoxUsage = totalBoxUsage.ToString(CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // A page with no items is still kept when it carries usage, so its metadata is
                    // reported.
                    responses = response;
                }
            }
            #endregion Analysis of response for consolidation

            return newNextToken;
        }
        #endregion
    }
}
