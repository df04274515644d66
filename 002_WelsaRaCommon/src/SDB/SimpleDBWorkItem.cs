/*
 * Base for SimpleDB work items run by a work pool. StartWork calls the subclass's ExecuteRequest
 * and reports box usage and timings to MachineTimeCalculator. It retries service errors and
 * WebExceptions up to m_maxRetries times, sleeping a random 0 to 1999 ms before each retry. Box
 * usage charged on failed attempts builds up in m_totalMachineTime and is added to the final
 * record. A failed call returns null instead of throwing.
 */
using System;
using System.Globalization;
using System.Threading;

using System.Net;
using WelsaRa.Common.Utilities;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;


namespace WelsaRa.Common.SDB
{
    public abstract class SimpleDBWorkItem<RType> : WorkPackage<Amazon.SimpleDB.Model.Response>  where RType : Amazon.SimpleDB.Model.Response
    {
        protected AmazonSimpleDBClient m_simpleDBClient;

        protected string m_domainName = String.Empty;
        protected string m_operationName;
        protected DateTime m_queryStartTime;

        /// <summary>
        /// Box usage summed from failed attempts. It is reset only when a new work item is
        /// constructed.
        /// </summary>
        private double m_totalMachineTime = 0;
        private int m_retries;
        private int m_maxRetries = 5;

        public SimpleDBWorkItem(AmazonSimpleDBClient simpleDBClient, string operationName)
        {
            m_simpleDBClient = simpleDBClient;
            m_operationName = operationName;
            m_retries = 0;
        }

		/// <summary>
		/// Each retry calls StartWork again, which resets m_queryStartTime. The query time
		/// therefore covers the last attempt only, while the time since GetTimeWhenAdded covers
		/// queueing and all attempts.
		/// </summary>
		protected override Amazon.SimpleDB.Model.Response StartWork()
		{
            try
            {
                m_queryStartTime = DateTime.Now;

                RType response = ExecuteRequest();

                if (response != null)
                {
                    // A response without BoxUsage is returned but not recorded. The invariant
                    // culture makes a "." decimal separator parse the same under any locale.
                    if (!String.IsNullOrEmpty(response.ResponseMetadata.BoxUsage))
                    {
                        DateTime endTime = DateTime.Now;

                        MachineTimeCalculator.GetInstance().AddMachineTime(m_domainName, m_operationName, m_totalMachineTime + Double.Parse(response.ResponseMetadata.BoxUsage, CultureInfo.InvariantCulture), (int)((endTime - m_queryStartTime).TotalMilliseconds), (int)((endTime - GetTimeWhenAdded()).TotalMilliseconds), m_retries, response.NextTokenCount);
                    }
                }

                return response; 
            }
            catch (AmazonSimpleDBException ex)
            {
                // LogException adds ex.BoxUsage to m_totalMachineTime.
                LogException(ex, m_retries);

                // With m_maxRetries at 5, a service error allows 6 calls in all. After the last
                // one, the box usage summed so far is recorded with a next-token count of 0, and
                // null is returned.
                if (m_retries < m_maxRetries)
                {
                    m_retries++;

                    Random random = new Random();
                    int sleep = random.Next(2000);

                    Thread.Sleep(sleep);

                    return this.StartWork();
                }
                else
                {
                    DateTime endTime = DateTime.Now;

                    MachineTimeCalculator.GetInstance().AddMachineTime(m_domainName, m_operationName, m_totalMachineTime, (int)((endTime - m_queryStartTime).TotalMilliseconds), (int)((endTime - GetTimeWhenAdded()).TotalMilliseconds), m_retries, 0);
                }
            }
            catch (Exception e)
            {
                LogException(e, m_retries);

                // Only a WebException is retried here. Any other exception, including one thrown
                // by ExecuteRequest, is logged and gives null with no machine-time record.
                if (e is WebException)
                {
                    if (m_retries < m_maxRetries)
                    {
                        m_retries++;

                        Random random = new Random();
                        int sleep = random.Next(2000);

                        Thread.Sleep(sleep);

                        return this.StartWork();
                    }
                }
            }

            return null;
		}

        protected abstract RType ExecuteRequest();

        /// <summary>
        /// Adds the exception's box usage to the running total before logging it.
        /// </summary>
        private void LogException(Exception e, int retries)
        {
            string eventSource = "SimpleDBWorkItem";
            string body = String.Empty;

            if (e is AmazonSimpleDBException)
            {
                AmazonSimpleDBException sdbe = e as AmazonSimpleDBException;

                if (!String.IsNullOrEmpty(sdbe.BoxUsage))
                {
                    m_totalMachineTime = m_totalMachineTime + Double.Parse(sdbe.BoxUsage, CultureInfo.InvariantCulture);
                }
            }
            Utilities.LogException.Log(e, retries, m_maxRetries, eventSource, m_operationName, m_domainName);
        }
	}
}
