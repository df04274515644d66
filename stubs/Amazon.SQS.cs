// Stand-in for the Amazon SQS client library, which no package registry serves. It holds only the
// members WelsaRa calls and keeps every queue in memory, one store per process shared by all clients.
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.SQS.Model;

namespace Amazon.SQS
{
    public class AmazonSQSConfig
    {
        public int MaxErrorRetry { get; set; }
        public int MaxSleepTime { get; set; }
        public string ServiceURL { get; set; } = "http://localhost/sqs";
    }

    public class AmazonSQSException : Exception
    {
        public AmazonSQSException(string message) : base(message) { }
    }

    public class AmazonSQSClient
    {
        private class StoredMessage
        {
            public string MessageId;
            public string Body;
            public string ReceiptHandle;
            public DateTime VisibleAt;
        }

        private class StoredQueue
        {
            public decimal DefaultVisibilityTimeout;
            public List<StoredMessage> Messages = new List<StoredMessage>();
        }

        private static readonly Dictionary<string, StoredQueue> s_queues = new Dictionary<string, StoredQueue>();

        /// <summary>
        /// Both keys are ignored, so any credentials work here. SQS rejects requests signed with
        /// keys it does not know.
        /// </summary>
        public AmazonSQSClient(string awsAccessKey, string awsSecretKey)
        {
        }

        public ListQueuesResponse ListQueues(ListQueuesRequest request)
        {
            lock (s_queues)
            {
                var result = new ListQueuesResult();
                result.QueueUrl.AddRange(s_queues.Keys.Where(n => n.StartsWith(request.QueueNamePrefix ?? string.Empty, StringComparison.Ordinal)).Select(Url));
                return new ListQueuesResponse { ListQueuesResult = result, ResponseMetadata = new ResponseMetadata() };
            }
        }

        public CreateQueueResponse CreateQueue(CreateQueueRequest request)
        {
            lock (s_queues)
            {
                if (!s_queues.ContainsKey(request.QueueName))
                    s_queues[request.QueueName] = new StoredQueue { DefaultVisibilityTimeout = request.DefaultVisibilityTimeout };
                return new CreateQueueResponse { CreateQueueResult = new CreateQueueResult { QueueUrl = Url(request.QueueName) }, ResponseMetadata = new ResponseMetadata() };
            }
        }

        public DeleteQueueResponse DeleteQueue(DeleteQueueRequest request)
        {
            lock (s_queues)
            {
                Queue(request.QueueName);
                s_queues.Remove(request.QueueName);
                return new DeleteQueueResponse { ResponseMetadata = new ResponseMetadata() };
            }
        }

        public GetQueueAttributesResponse GetQueueAttributes(GetQueueAttributesRequest request)
        {
            lock (s_queues)
            {
                StoredQueue queue = Queue(request.QueueName);
                var result = new GetQueueAttributesResult();
                // Only this attribute is answered, so "All" or any other name gives an empty list.
                // SQS returns every attribute for "All".
                if (request.AttributeName.Contains("ApproximateNumberOfMessages"))
                    result.Attribute.Add(new Model.Attribute { Name = "ApproximateNumberOfMessages", Value = queue.Messages.Count(m => m.VisibleAt <= DateTime.UtcNow).ToString() });
                return new GetQueueAttributesResponse { GetQueueAttributesResult = result, ResponseMetadata = new ResponseMetadata() };
            }
        }

        public SendMessageResponse SendMessage(SendMessageRequest request)
        {
            lock (s_queues)
            {
                var message = new StoredMessage { MessageId = Guid.NewGuid().ToString(), Body = request.MessageBody, VisibleAt = DateTime.MinValue };
                Queue(request.QueueName).Messages.Add(message);
                return new SendMessageResponse { SendMessageResult = new SendMessageResult { MessageId = message.MessageId }, ResponseMetadata = new ResponseMetadata() };
            }
        }

        /// <summary>Hands out visible messages and hides each for the visibility timeout under a new receipt handle.</summary>
        public ReceiveMessageResponse ReceiveMessage(ReceiveMessageRequest request)
        {
            lock (s_queues)
            {
                StoredQueue queue = Queue(request.QueueName);
                DateTime now = DateTime.UtcNow;
                // An explicit timeout of 0 falls back to the queue default here. In SQS, 0 leaves
                // received messages visible at once.
                decimal hide = request.VisibilityTimeout > 0 ? request.VisibilityTimeout : queue.DefaultVisibilityTimeout;
                // Any count above zero is honoured here. SQS rejects a MaxNumberOfMessages above
                // 10.
                int max = request.MaxNumberOfMessages > 0 ? (int)request.MaxNumberOfMessages : 1;
                var result = new ReceiveMessageResult();
                foreach (StoredMessage message in queue.Messages.Where(m => m.VisibleAt <= now).Take(max))
                {
                    message.ReceiptHandle = Guid.NewGuid().ToString("N");
                    message.VisibleAt = now.AddSeconds((double)hide);
                    result.Message.Add(new Message { MessageId = message.MessageId, Body = message.Body, ReceiptHandle = message.ReceiptHandle });
                }
                return new ReceiveMessageResponse { ReceiveMessageResult = result, ResponseMetadata = new ResponseMetadata() };
            }
        }

        public DeleteMessageResponse DeleteMessage(DeleteMessageRequest request)
        {
            lock (s_queues)
            {
                Queue(request.QueueName).Messages.RemoveAll(m => m.ReceiptHandle != null && m.ReceiptHandle == request.ReceiptHandle);
                return new DeleteMessageResponse { ResponseMetadata = new ResponseMetadata() };
            }
        }

        private static StoredQueue Queue(string name)
        {
            StoredQueue queue;
            if (name == null || !s_queues.TryGetValue(name, out queue))
                throw new AmazonSQSException("The specified queue does not exist: " + name);
            return queue;
        }

        private static string Url(string name)
        {
            return new AmazonSQSConfig().ServiceURL + "/" + name;
        }
    }
}

namespace Amazon.SQS.Model
{
    public class ResponseMetadata
    {
        public string RequestId { get; set; } = Guid.NewGuid().ToString();
    }

    public class Response
    {
        public ResponseMetadata ResponseMetadata { get; set; }
        public bool IsSetResponseMetadata() { return ResponseMetadata != null; }
    }

    public class Attribute
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Message
    {
        public string MessageId { get; set; }
        public string ReceiptHandle { get; set; }
        public string Body { get; set; }
    }

    public class ListQueuesRequest { public string QueueNamePrefix { get; set; } }
    public class CreateQueueRequest { public string QueueName { get; set; } public decimal DefaultVisibilityTimeout { get; set; } }
    public class DeleteQueueRequest { public string QueueName { get; set; } }
    public class SendMessageRequest { public string QueueName { get; set; } public string MessageBody { get; set; } }
    public class DeleteMessageRequest { public string QueueName { get; set; } public string ReceiptHandle { get; set; } }

    public class GetQueueAttributesRequest
    {
        public string QueueName { get; set; }
        public List<string> AttributeName { get; set; } = new List<string>();
    }

    public class ReceiveMessageRequest
    {
        public string QueueName { get; set; }
        public decimal MaxNumberOfMessages { get; set; }
        public decimal VisibilityTimeout { get; set; }
    }

    public class ListQueuesResult { public List<string> QueueUrl { get; set; } = new List<string>(); }

    public class ListQueuesResponse : Response
    {
        public ListQueuesResult ListQueuesResult { get; set; }
        public bool IsSetListQueuesResult() { return ListQueuesResult != null; }
    }

    public class CreateQueueResult
    {
        public string QueueUrl { get; set; }
        public bool IsSetQueueUrl() { return !string.IsNullOrEmpty(QueueUrl); }
    }

    public class CreateQueueResponse : Response
    {
        public CreateQueueResult CreateQueueResult { get; set; }
        public bool IsSetCreateQueueResult() { return CreateQueueResult != null; }
    }

    public class DeleteQueueResponse : Response { }
    public class DeleteMessageResponse : Response { }

    public class GetQueueAttributesResult { public List<Attribute> Attribute { get; set; } = new List<Attribute>(); }

    public class GetQueueAttributesResponse : Response
    {
        public GetQueueAttributesResult GetQueueAttributesResult { get; set; }
        public bool IsSetGetQueueAttributesResult() { return GetQueueAttributesResult != null; }
    }

    public class SendMessageResult { public string MessageId { get; set; } }

    public class SendMessageResponse : Response
    {
        public SendMessageResult SendMessageResult { get; set; }
        public bool IsSetSendMessageResult() { return SendMessageResult != null; }
    }

    public class ReceiveMessageResult
    {
        public List<Message> Message { get; set; } = new List<Message>();
        public bool IsSetMessage() { return Message != null && Message.Count > 0; }
    }

    public class ReceiveMessageResponse : Response
    {
        public ReceiveMessageResult ReceiveMessageResult { get; set; }
        public bool IsSetReceiveMessageResult() { return ReceiveMessageResult != null; }
    }
}
