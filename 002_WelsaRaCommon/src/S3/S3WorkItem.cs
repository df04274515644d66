/*
 * Serves as the base for S3 operations run as work packages: StartWork calls the subclass's
 * ExecuteRequest and, when that throws, logs the error and retries by calling itself after a
 * random pause of up to 3999 ms. m_retries is shared by these nested calls and is only ever
 * incremented, so one instance allows at most m_maxRetries retries over its lifetime.
 */
using Affirma.ThreeSharp.Model;
using Affirma.ThreeSharp.Query;
using WelsaRa.Common.Utilities;

namespace WelsaRa.Common.S3
{
	public abstract class S3WorkItem<RType> : WorkPackage<Response> where RType : Response
	{
		protected ThreeSharpQuery m_threeSharperQuery = null;
		/// <summary>
		/// Subclasses such as AddItem also use this as their own per-call attempt limit, separate
		/// from the retries counted here.
		/// </summary>
		protected int m_maxRetries = 5;
		private int m_retries = 0;
		protected string m_operationName;
		protected string m_storeName;

		public string Bucket { get; set; }
		public string Key { get; set; }

		protected S3WorkItem(ThreeSharpQuery threeSharperQuery, string operationName, string storeName)
		{
			m_threeSharperQuery = threeSharperQuery;
			m_operationName = operationName;
			m_storeName = storeName;
		}

		protected abstract RType ExecuteRequest();

		protected override Response StartWork()
		{
			RType response = null;
			try
			{
					response = ExecuteRequest();
			}
			catch (Affirma.ThreeSharp.ThreeSharpException e)
			{
				LogException.Log(e, 
					string.Format("Exception working on S3:{0}. OperationName: {1}\nBucket:{2} and Key:{3}\nRetry {4} of {5}",
						m_storeName, m_operationName, Bucket, Key, m_retries, m_maxRetries), 
					string.Format("S3-{0}", m_storeName));

				// ThreeSharp errors whose message contains "does not exist" are not retried, so a
				// missing object leaves the response null.
				if (!e.Message.Contains("does not exist") && (m_retries < m_maxRetries))
				{
					System.Random random = new System.Random();
					System.Threading.Thread.Sleep(random.Next(4000));

					m_retries++;
					// Each retry nests one level deeper and its result becomes this call's result;
					// once retries run out, the caught exception is dropped and null is returned.
					response = (RType) StartWork();
				}
			}
			catch (System.Exception e)
			{
				LogException.Log(e, 
					string.Format("Exception working on S3:{0}. OperationName: {1}\nRetry {2} of {3}",
						m_storeName, m_operationName, m_retries, m_maxRetries),
					string.Format("S3-{0}", m_storeName));

				if (m_retries < m_maxRetries)
				{
					System.Random random = new System.Random();
					System.Threading.Thread.Sleep(random.Next(4000));

					m_retries++;
					response = (RType) StartWork();
				}
			}

			return response;
		}

	}
}
