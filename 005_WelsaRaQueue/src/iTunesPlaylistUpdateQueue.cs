/*
 * Binds the queue base to iTunesPlaylistUpdateRequest, with a fixed default name unless the caller
 * passes one.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class iTunesPlaylistUpdateQueue : WelsaRaQueue<iTunesPlaylistUpdateRequest>
    {
        public iTunesPlaylistUpdateQueue() : base("iTunesPlaylistUpdate-V3") { }
        /// <summary>
        /// Replaces the default name so that another queue of the same item type can be used.
        /// </summary>
        public iTunesPlaylistUpdateQueue(string queueName) : base(queueName) { }
    }
}
