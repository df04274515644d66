/*
 * Keeps one process-wide WorkerPool of Response items, labelled "S3", reached through
 * GetInstance().GetWorkPool(). StartWorkPool creates the pool on first use, so GetWorkPool returns
 * null until then. StopWorkPool calls Stop on that pool, so it needs a start before it.
 */
using Affirma.ThreeSharp.Model;

namespace WelsaRa.Common.S3
{
    public class S3WorkPool
    {
        private static S3WorkPool s_instance = new S3WorkPool();

        private WorkerPool<Response> m_s3WorkPool = null;
        private int m_poolSize = 10;

        private S3WorkPool()
        {
        }

        public static S3WorkPool GetInstance()
        {
            return s_instance;
        }

        public WorkerPool<Response> GetWorkPool()
        {
            return m_s3WorkPool;
        }

        public void StartWorkPool()
        {
            StartWorkPool(10);
        }

        public void StartWorkPool(int poolSize)
        {
            // Only the first start creates the pool. A later call, even with another size, leaves
            // both the pool and m_poolSize as they were.
            if (m_s3WorkPool == null)
            {
                m_poolSize = poolSize;
                m_s3WorkPool = new WorkerPool<Response>(poolSize, "S3");
            }
        }

        public void StopWorkPool()
        {
            m_s3WorkPool.Stop();
        }

        public int GetPoolSize()
        {
            return m_poolSize;
        }
        
    }
}
