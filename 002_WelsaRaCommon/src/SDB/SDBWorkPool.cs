/*
 * Holds one process-wide worker pool tagged "SDB" that yields Response results; callers start it
 * once, fetch it through the singleton and stop it when done.
 */
using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;

using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;

namespace WelsaRa.Common.SDB
{
    public sealed class SDBWorkPool
    {
        private static readonly SDBWorkPool s_instance = new SDBWorkPool();

        /// <summary>
        /// Stays null until StartWorkPool runs, so GetWorkPool returns null before then.
        /// </summary>
        private WorkerPool<Response> m_sdbWorkPool = null;

        private SDBWorkPool()
        {
        }

        public static SDBWorkPool GetInstance()
        {
            return s_instance;
        }

        public WorkerPool<Response> GetWorkPool()
        {
            return m_sdbWorkPool;
        }

        public void StartWorkPool() //  This sets the SDB work pool size.
        {
            StartWorkPool(AWSConstants.THREADS_PER_SERVICE);
        }

        public void StartWorkPool(int poolSize)
        {
            // Only the first start creates the pool; later calls keep the existing pool and ignore
            // any new poolSize.
            if (m_sdbWorkPool == null)
            {
                m_sdbWorkPool = new WorkerPool<Response>(poolSize, "SDB");
            }
        }

        public void StopWorkPool()
        {
            // The field still holds the stopped pool afterwards, so a later StartWorkPool creates
            // no new one.
            if (m_sdbWorkPool != null)
            {
                m_sdbWorkPool.Stop();
            }
        }
    }
}
