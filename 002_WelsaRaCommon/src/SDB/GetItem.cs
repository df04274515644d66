/*
 * Reads attributes of one SimpleDB item as a work item; the item is chosen by the request's
 * ItemName.
 */
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;

namespace WelsaRa.Common.SDB
{
	public class GetItem : SimpleDBWorkItem<GetAttributesResponse>
	{
		private GetAttributesRequest m_request;
		public string ItemName { get; set; }


		public GetItem(AmazonSimpleDBClient simpleDBClient, GetAttributesRequest request)
			: base(simpleDBClient, "GetItem")
		{
			m_request = request;
			m_domainName = request.DomainName;
		}

		protected override GetAttributesResponse ExecuteRequest()
		{
			GetAttributesResponse response = null;

			// A null or empty item name throws instead of calling SimpleDB, and the message
			// carries the domain name.
			if (!string.IsNullOrEmpty(m_request.ItemName))
			{
				response = m_simpleDBClient.GetAttributes(m_request);
			}
			else
			{
				throw new System.Exception(string.Format("Item Name is not set: {0}", m_request.DomainName));
			}

			return response;
		}
	}
}
