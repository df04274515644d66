/*
 * Binds the queue base to AuthenticationResponseItem; there is no default name, so every caller
 * must supply it.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class AuthenticationResponseQueue : WelsaRaQueue<AuthenticationResponseItem>
    {
        public AuthenticationResponseQueue(string responseQueueName) : base(responseQueueName) {}
    }
}
