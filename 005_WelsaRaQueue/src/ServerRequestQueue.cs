/*
 * Binds the queue base to ServerRequestItem, using either a fixed default name or one the caller
 * chooses.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class ServerRequestQueue : WelsaRaQueue<ServerRequestItem> 
    {
        /// <summary>
        /// Lets callers point at another queue that carries the same item type.
        /// </summary>
        public ServerRequestQueue(string name) : base(name) { }
        public ServerRequestQueue() : base("serverRequest-V3") { }
    }
}
