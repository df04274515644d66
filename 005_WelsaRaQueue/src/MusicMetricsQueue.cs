/*
 * Binds the queue base to MusicMetricMessageItem under one fixed queue name.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class MusicMetricsQueue : WelsaRaQueue<MusicMetricMessageItem>
    {
        public MusicMetricsQueue() : base("musicMetrics") { }
    }
}
