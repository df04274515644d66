/*
 * Acts as a work package that adds each message in Messages to Queue in list order and returns
 * null as its result.
 */
using System.Collections.Generic;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SQS
{
	public class AddMessage<TItem> : WorkPackage<TItem>  where TItem : WelsaRaItem, new()
	{
		public WelsaRaQueue<TItem> Queue { get; set; }
		public List<TItem> Messages { get; set; }

		protected override TItem StartWork()
		{
			Messages.ForEach(delegate(TItem message)
			{
				Queue.AddMessage(message);
			});

			return null;
		}
	}
}
