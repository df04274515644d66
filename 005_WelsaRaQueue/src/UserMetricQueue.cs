/*
 * Binds the queue base to UserMetricMessageItem under one fixed queue name.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class UserMetricQueue : WelsaRaQueue<UserMetricMessageItem>
    {
        public UserMetricQueue() : base("userMetrics") { }
    }
}
