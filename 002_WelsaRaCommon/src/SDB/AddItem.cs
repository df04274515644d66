/*
 * Wraps one SimpleDB PutAttributes request as a work item for SimpleDBWorkItem's timing and retry
 * handling. The constructor records the request's domain for that accounting.
 */
using System;

using WelsaRa.Common.Enums;
using WelsaRa.Common.Utilities;

using Amazon.SimpleDB.Model;
using Amazon.SimpleDB;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SDB
{
	public class AddItem : SimpleDBWorkItem<PutAttributesResponse>
	{
		private Amazon.SimpleDB.Model.PutAttributesRequest m_request;

		public AddItem(AmazonSimpleDBClient simpleDBClient, PutAttributesRequest request)
			: base(simpleDBClient, "AddItem")
		{
			m_domainName = request.DomainName;

			m_request = request;
		}

		protected override PutAttributesResponse ExecuteRequest()
		{
			PutAttributesResponse response = null;

			// A null or empty ItemName throws a plain Exception. The base StartWork logs it and
			// returns null without a retry, because it is not a WebException.
			if (!String.IsNullOrEmpty(m_request.ItemName))
			{

				response = m_simpleDBClient.PutAttributes(m_request);
			}
			else
			{
                throw new Exception(String.Format("Item Name is not set {0}", m_request.DomainName));
			}


			return response;
		}
	}
}
