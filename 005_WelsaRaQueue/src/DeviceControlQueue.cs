/*
 * Binds the queue base to DeviceControlItem and takes the queue name only from the caller.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class DeviceControlQueue : WelsaRaQueue<DeviceControlItem>
    {
        public DeviceControlQueue(string deviceControlQueue) : base(deviceControlQueue) { }
    }
}
