/*
 * Binds the queue base to ServerResponseItem; its three constructors either change the queue name
 * or pass retry settings.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class ServerResponseQueue : WelsaRaQueue<ServerResponseItem>
    {
        public ServerResponseQueue() : base ("serverResponse-V3") { }
        public ServerResponseQueue(string queueName) : base(queueName) { }
        /// <summary>
        /// Keeps the default name and hands both numbers to the base constructor unchanged.
        /// </summary>
        public ServerResponseQueue(int retries, int maxSleepTime) : base("serverResponse-V3", retries, maxSleepTime) { }
    }
}
