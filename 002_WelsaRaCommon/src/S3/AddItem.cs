/*
 * Uploads a string to an S3 bucket under Key, retrying until a response has an OK status or until
 * m_maxRetries attempts have failed.
 */
using System.Net;
using Affirma.ThreeSharp.Model;
using Affirma.ThreeSharp.Query;
using WelsaRa.Common.Utilities;

namespace WelsaRa.Common.S3
{
	public class AddItem : S3WorkItem<ObjectAddResponse>
	{
		public string StringToStore { get; set; }

		public AddItem(ThreeSharpQuery threeSharpQuery, string storeName)
			: base(threeSharpQuery, "AddItem", storeName)
		{}

		protected override ObjectAddResponse ExecuteRequest()
		{
			ObjectAddResponse response = null;
			int retries = 0;

			bool success = false;

			ObjectAddRequest request = new ObjectAddRequest(Bucket, Key);
			// One request object is built and then sent on each attempt.
			request.LoadStreamWithString(StringToStore);

			while (!success && retries < m_maxRetries)
			{
				try
				{
					response = m_threeSharperQuery.ObjectAdd(request);
					// A non-OK status counts as a failed attempt and is retried at once, with no
					// log entry and no pause.
					if (response.StatusCode == HttpStatusCode.OK)
					{
						success = true;
					}
					else
					{
						retries++;
					}
				}
				catch (System.Exception e)
				{
					retries++;
					LogException.Log(e, string.Format("Problem writing to S3(internal). Bucket:{0}, Key: {1}", Bucket, Key), "UploadingToS3");
					System.Random random = new System.Random();
					// After an exception, waits a random 0 to 4999 ms before the next attempt.
					System.Threading.Thread.Sleep(random.Next(5000));
				}
			}

			// Returns the last response, which may be non-OK after all retries, or null if every
			// attempt threw.
			return response;
		}
	}
}
