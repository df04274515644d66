/*
 * Binds the queue base to ServiceMonitoringItem messages under one fixed queue name.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class ServiceMonitoringQueue : WelsaRaQueue<ServiceMonitoringItem>
    {
        public ServiceMonitoringQueue() : base("serviceMonitoring") { }
    }
}
