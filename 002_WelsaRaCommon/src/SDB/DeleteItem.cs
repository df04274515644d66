/*
 * Deletes attributes of one SimpleDB item as a work item, taking the domain name for the base
 * class from the request.
 */
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;

namespace WelsaRa.Common.SDB
{
	public class DeleteItem : SimpleDBWorkItem<DeleteAttributesResponse>
	{
		private DeleteAttributesRequest m_request;

		public DeleteItem(AmazonSimpleDBClient simpleDBClient, DeleteAttributesRequest request)
			: base(simpleDBClient, "DeleteItem")
		{
			m_domainName = request.DomainName;
			m_request = request;
		}

		protected override DeleteAttributesResponse ExecuteRequest()
		{
			DeleteAttributesResponse response = null;

			// A null or empty item name throws before any SimpleDB call, and the message carries
			// the domain name.
			if (!string.IsNullOrEmpty(m_request.ItemName))
			{
				response = m_simpleDBClient.DeleteAttributes(m_request);
			}
			else
			{
				throw new System.Exception(string.Format("Item Name is not set: {0}", m_request.DomainName));
			}

			return response;
		}
	}
}
