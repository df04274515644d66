/*
 * Wraps one SQS queue for items of TItem. Items become message bodies through the base convertor,
 * and only their WelsaRaString properties are carried. The constructor builds a client from
 * AwsKeys, prefixes the name with "wm-", cuts it to 80 characters and creates the queue if it is
 * not listed. GetMessages copies each MessageId into Name and keeps the ReceiptHandle, which
 * DeleteMessage needs later. Bodies that do not convert are deleted at once. Sends and deletes
 * retry on AmazonSQSException with a linear back-off, and other failures are logged and reported
 * as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;

using Amazon.SQS;
using Amazon.SQS.Model;

using WelsaRa.Common;
using WelsaRa.Common.Enums;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SQS
{
	public abstract class WelsaRaQueue<TItem> : WelsaRaItemConvertor<TItem> where TItem : WelsaRaItem, new()
	{
		private AmazonSQSClient m_sqsClient = null;
		private string m_queueName = null;
		private string m_eventSourceName = null;
        /// <summary>
        /// Limits for this class's own retries in AddMessage, DeleteMessage and BackOff. The
        /// one-argument constructor keeps these defaults.
        /// </summary>
        private int m_maxRetries = 5;
        private int m_maxSleepTime = 2000;

		public WelsaRaQueue(string queueName)
		{
			// int.MinValue for both makes InitializeQueue fall back to 3 retries and 2000 ms for
			// the SQS config.
			this.InitializeQueue(queueName, int.MinValue, int.MinValue);
		}

        public WelsaRaQueue(string queueName, int retries, int maxSleepTime)
        {
            this.InitializeQueue(queueName, retries, maxSleepTime);

            // Here the same values also replace the manual retry limits. A retries of 1 or less
            // leaves AddMessage and DeleteMessage with a single attempt.
            m_maxRetries = retries;
            m_maxSleepTime = maxSleepTime;
        }

		/// <summary>
		/// Calls the service on every read; the service lists queues by name prefix, so only a
		/// listed queue whose name is this one's counts.
		/// </summary>
		public bool IsQueueCreated
		{
			get
			{
				bool returnValue = false;

				ListQueuesRequest request = new ListQueuesRequest();
				request.QueueNamePrefix = m_queueName;
				ListQueuesResponse response = m_sqsClient.ListQueues(request);

				if (response.IsSetListQueuesResult())
				{
					// A prefix search for "wm-jobs" can also list "wm-jobs-old". Only a URL ending
					// in "/wm-jobs" counts.
					returnValue = response.ListQueuesResult.QueueUrl.Exists(url => url.EndsWith("/" + m_queueName));
				}

				return returnValue;
			}
		}

		/// <summary>
		/// Only ApproximateNumberOfMessages is requested. The loop keeps the last value returned,
		/// and the result is 0 when the response has no result.
		/// </summary>
		public int GetNumberOfMessages()
		{
			int messages = 0;

			GetQueueAttributesRequest request = new GetQueueAttributesRequest();
			request.QueueName = m_queueName;
			request.AttributeName = new List<string>();
			request.AttributeName.Add("ApproximateNumberOfMessages");

			GetQueueAttributesResponse response = m_sqsClient.GetQueueAttributes(request);

			if (response.IsSetGetQueueAttributesResult())
			{
				response.GetQueueAttributesResult.Attribute.ForEach(delegate(Amazon.SQS.Model.Attribute attribute)
				{
					messages = int.Parse(attribute.Value);
				});
			}

			return messages;
		}

		/// <summary>
		/// Receives up to MaxMessages messages, 10 by default, and hides them for twice Visibility,
		/// 7200 seconds by default. Any exception is logged, with the body of the message being
		/// converted if there is one, and the items converted so far are returned.
		/// </summary>
		public List<TItem> GetMessages()
		{
			List<TItem> messages = new List<TItem>();
			ReceiveMessageRequest sqsRequest = new ReceiveMessageRequest();
			sqsRequest.QueueName = m_queueName;
			sqsRequest.MaxNumberOfMessages = MaxMessages;
			sqsRequest.VisibilityTimeout = Visibility * 2;
			Message currentMessage = null;

			try
			{
				ReceiveMessageResponse sqsResponse = m_sqsClient.ReceiveMessage(sqsRequest);

				if (sqsResponse != null)
				{

					if (sqsResponse.IsSetReceiveMessageResult() && sqsResponse.ReceiveMessageResult.IsSetMessage())
					{
						sqsResponse.ReceiveMessageResult.Message.ForEach(delegate(Message message)
						{
							currentMessage = message;
							TItem item = CreateWelsaRaItemFromMessage(message);

							// A message that fails to convert has already been deleted by
							// CreateWelsaRaItemFromMessage and is left out of the list.
							if (item != null)
							{
								messages.Add(item);
							}
						});
					}
				}
			}
			catch (Exception e)
			{
				if (currentMessage != null)
				{
					this.LogException(e, 0, "GetMessage", string.Format("QueueName: {0}, MessageBody {1}", m_queueName, currentMessage.Body));
				}
				else
				{
					this.LogException(e, 0, "GetMessage", string.Format("QueueName: {0}", m_queueName));
				}
			}

			return messages;
		}

		public Type GetChildObject(TItem item)
		{
			return null;
		}

		public bool AddMessage(TItem item)
		{
			return this.AddMessage(item, 0);
		}

		public bool DeleteMessage(TItem item)
		{
			// Uses the ReceiptHandle stored when GetMessages received the item.
			return this.DeleteMessage(item.ReceiptHandle);
		}

		public bool DeleteMessage(string receiptHandle)
		{
			return this.DeleteMessage(receiptHandle, 0);
		}

		/// <summary>
		/// On success the item's Name becomes the new MessageId. With m_maxRetries at 5, an
		/// AmazonSQSException allows 5 attempts, with back-off sleeps of 500, 1000, 1500 and 2000
		/// ms between them. Any other exception, or a response without a result, returns false with
		/// no retry.
		/// </summary>
		private bool AddMessage(TItem item, int retries)
		{
			SendMessageRequest sqsRequest = new SendMessageRequest();
            try
            {

                sqsRequest.MessageBody = CreateContentFromWelsaRaItem(item);

                sqsRequest.QueueName = m_queueName;

                SendMessageResponse sqsResponse = m_sqsClient.SendMessage(sqsRequest);

                if (sqsResponse.IsSetSendMessageResult())
                {
                    item.Name = sqsResponse.SendMessageResult.MessageId;

                    return true;
                }
            }
            catch (AmazonSQSException ex)
            {
                LogException(ex, retries, "AddMessage", sqsRequest.MessageBody);

                retries++;

                if (retries < m_maxRetries)
                {
                    this.BackOff(retries);

                    return this.AddMessage(item, retries);
                }
            }
            catch (Exception e)
            {
                LogException(e, retries, "AddMessage", sqsRequest.MessageBody);
            }

			return false;
		}

		/// <summary>
		/// Counts as deleted when the response carries metadata. Retries follow the same pattern as
		/// AddMessage.
		/// </summary>
		private bool DeleteMessage(string receiptHandle, int retries)
		{
			bool deleted = false;
            try
            {
                DeleteMessageRequest sqsRequest = new DeleteMessageRequest();

                sqsRequest.QueueName = m_queueName;
                sqsRequest.ReceiptHandle = receiptHandle;

                DeleteMessageResponse sqsResponse = m_sqsClient.DeleteMessage(sqsRequest);

	            deleted = sqsResponse.IsSetResponseMetadata();
            }
            catch (AmazonSQSException ex)
            {
                LogException(ex, retries, "DeleteMessage", m_queueName);

                retries++;

                if (retries < m_maxRetries)
                {
                    this.BackOff(retries);

                    deleted = this.DeleteMessage(receiptHandle, retries);
                }
            }
            catch (Exception e)
            {
                LogException(e, retries, "DeleteMessage", m_queueName);
            }

			return deleted;
		}

		/// <summary>
		/// Only WelsaRaString properties are written out. Any other type, or a value whose
		/// IsNullOrEmpty reports true, yields null.
		/// </summary>
		protected override List<string> ConvertWelsaRaItemPropertyToString(PropertyInfo info, TItem item)
		{
			List<string> returnValue = null;

			if (info.PropertyType == m_welsaRaString)
			{
				WelsaRaString value = (WelsaRaString)info.GetValue(item, null);

				if (!value.IsNullOrEmpty())
				{
					returnValue = new List<string>();
					returnValue.Add(value.ToString());
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Sets a value only when name matches a property of m_type typed WelsaRaString, and
		/// returns false for any other name.
		/// </summary>
		protected override bool PopulateWelsaRaItemMemberFromString(TItem item, string name, string value)
		{
			bool returnValue = false;

			PropertyInfo info = m_type.GetProperty(name);

			if (info != null)
			{
				if (info.PropertyType == m_welsaRaString)
				{
					info.SetValue(item, new WelsaRaString(value), null);
					returnValue = true;
				}
			}

			return returnValue;
		}

		/// <summary>
		/// A body that does not convert is deleted from the queue so it is not received again, and
		/// null is returned.
		/// </summary>
		private TItem CreateWelsaRaItemFromMessage(Message message)
		{
			TItem item = this.CreateWelsaRaItemFromContent(message.Body);

			if (item != null)
			{
				item.Name = message.MessageId;
				item.ReceiptHandle = message.ReceiptHandle;

				return item;
			}
			else
			{
				this.DeleteMessage(message.ReceiptHandle);

				return default(TItem);
			}
		}

		private void InitializeQueue(string queueName, int retries, int maxSleepTime)
		{
			AwsKeysItem keys = AwsKeys.GetKeys();

			m_sqsClient = new AmazonSQSClient(keys.GetAwsKey(), keys.GetAwsSecretKey());

			m_queueName = "wm-" + queueName;

			// Names starting with the marker keep only the marker: "deviceControl-42" keeps its
			// first 14 characters, giving "queue-deviceControl-". All such queues therefore share
			// one event source.
			if (queueName.Contains("deviceControl-") == true)
			{
				m_eventSourceName = "queue-" + queueName.Substring(0, "deviceControl-".Length);
			}
			else if (queueName.Contains("authenticationResponse") == true)
			{
				m_eventSourceName = "queue-" + queueName.Substring(0, "authenticationResponse".Length);
			}
			else
			{
				m_eventSourceName = "queue-" + queueName;
			}

			// The cut is made after the "wm-" prefix, so a 90-character queueName keeps only its
			// first 77 characters.
			if (m_queueName.Length > 80)
			{
				m_queueName = m_queueName.Substring(0, 80);
			}
			
			// Both are set before CreateQueue runs, which uses Visibility as the queue's default
			// visibility timeout.
			MaxMessages = 10;
			Visibility = 3600;

			AmazonSQSConfig config = new AmazonSQSConfig();

			if (retries > 0)
			{
				config.MaxErrorRetry = retries;
			}
			else
			{
				config.MaxErrorRetry = 3;
			}

			if (maxSleepTime > 0)
			{
				config.MaxSleepTime = maxSleepTime;
			}
			else
			{
				config.MaxSleepTime = 2000;
			}

			// This is a first URL built from the config. CreateQueue replaces it with the
			// service's URL on success, or with an empty string.
			QueueUrl = config.ServiceURL + "/" + m_queueName;

            // The constructor therefore makes network calls: ListQueues, then up to two
            // CreateQueue attempts with a 2-second pause between them. A second failure is only
            // logged inside CreateQueue.
            if (IsQueueCreated == false)
            {
                if (!CreateQueue())
                {
                    Thread.Sleep(2000);
                    CreateQueue();
                }
            }
		}

        /// <summary>
        /// Sleeps 500 ms times retries, capped at m_maxSleepTime. With the default 2000 ms, retries
        /// 1 to 4 sleep 500, 1000, 1500 and 2000 ms. A retries of zero or less sleeps 500 ms.
        /// </summary>
        private void BackOff(int retries)
        {
            int sleepTime = 500 * retries;

            if (sleepTime < m_maxSleepTime && sleepTime > 0)
            {
                Thread.Sleep(sleepTime);
            }
            else if (sleepTime > 0)
            {
                Thread.Sleep(m_maxSleepTime);
            }
            else
            {
                Thread.Sleep(500);
            }
        }

		public int Visibility { get; set; }
		public int MaxMessages { get; set; }
		public string QueueUrl { private get; set; }

		/// <summary>
		/// Returns true only when the service returns a queue URL. Otherwise QueueUrl is cleared,
		/// and any exception is logged and gives false.
		/// </summary>
		public bool CreateQueue()
		{
			try
			{
				CreateQueueRequest request = new CreateQueueRequest();
				request.QueueName = m_queueName;
				request.DefaultVisibilityTimeout = Visibility;

				CreateQueueResponse createQueueResponse = m_sqsClient.CreateQueue(request);

				if (createQueueResponse.IsSetCreateQueueResult())
				{
					if (createQueueResponse.CreateQueueResult.IsSetQueueUrl())
					{
						this.QueueUrl = createQueueResponse.CreateQueueResult.QueueUrl;

						return true;
					}
				}

				this.QueueUrl = string.Empty;
			}
			catch (Exception e)
			{
				this.LogException(e, 0, "CreateQueue", m_queueName);
			}

			return false;
		}

		/// <summary>
		/// Clears QueueUrl once the call returns and reports whether the response carried metadata.
		/// Exceptions are logged and give false.
		/// </summary>
		public bool DeleteQueue()
		{
			bool isDeleted = false;
			try
			{
				DeleteQueueRequest request = new DeleteQueueRequest();

				request.QueueName = m_queueName;

				DeleteQueueResponse response = m_sqsClient.DeleteQueue(request);

				this.QueueUrl = string.Empty;

				isDeleted = response.IsSetResponseMetadata();
			}
			catch (Exception e)
			{
				this.LogException(e, 0, "DeleteQueue", m_queueName);
			}

			return isDeleted;
		}

		private void LogException(Exception e, int retries, string message, string body)
		{
			// A null body is logged as an empty string.
			if (body == null)
			{
				body = string.Empty;
			}
            
            Utilities.LogException.Log(e, retries, m_maxRetries, message, m_eventSourceName, body);
		}

	}
}
