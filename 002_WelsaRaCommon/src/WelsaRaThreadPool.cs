/*
 * Keeps a fixed set of threads created by reflection, each given its slot index as ManagedID.
 * GetThread moves a thread from the available array to the executing array at the same index.
 * ReturnThread moves it back by ManagedID, so ManagedID must stay equal to the slot. GetThread
 * returns null when every slot is taken. RunningThreadsCount tracks how many threads are taken,
 * and Stop stops every thread.
 */
using System;
using System.Threading;

namespace WelsaRa.Common
{
    public class WelsaRaThreadPool<TThread> where TThread : WelsaRaThread
    {
        private TThread[] m_availableThreads;
        private TThread[] m_executingThreads;
        private TThread[] m_allThreads;

        private Type m_threadType;

        private int m_poolSize;

        /// <summary>
        /// Guards taking a slot in GetThread. ReturnThread writes the arrays without taking it.
        /// </summary>
        private Mutex m_availableThreadLock = new Mutex(false);
        private int m_runningThreadsCount = 0;

        public int RunningThreadsCount
        {
            get { return m_runningThreadsCount; }
		}

        /// <summary>
        /// type must have a constructor that takes a single string and must be assignable to
        /// TThread, or InitializeThreads throws.
        /// </summary>
        public WelsaRaThreadPool(int size, Type type, string poolName)
        {
            m_poolSize = size;
            m_threadType = type;

            m_availableThreads = new TThread[m_poolSize];
            m_executingThreads = new TThread[m_poolSize];

            m_allThreads = new TThread[m_poolSize];

            InitializeThreads(poolName);
        }

        /// <summary>
        /// Returns the live array, not a copy. Null entries are slots that are free.
        /// </summary>
        public TThread[] GetExecutingThreads()
        {
            return m_executingThreads;
        }

        public TThread GetThread()
        {
            TThread thread = default(TThread);

            for (int i = 0; i < m_poolSize; i++)
            {
                // Checked without the mutex first, then checked again under it because another
                // caller may take the slot in between. When that recheck fails the loop goes on
                // to the next slot.
                if (m_availableThreads[i] != null)
                {
                    m_availableThreadLock.WaitOne();

                    if (m_availableThreads[i] != null)
                    {
                        thread = m_availableThreads[i];

                        m_executingThreads[i] = thread;

                        m_availableThreads[i] = default(TThread);

                        Interlocked.Increment(ref m_runningThreadsCount);
                    }

                    m_availableThreadLock.ReleaseMutex();

                    if (thread != null)
                    {
                        break;
                    }
                }
            }

            return thread;
        }

        /// <summary>
        /// ManagedID indexes both arrays, so returning a thread that was not taken from this pool
        /// puts it into another thread's slot.
        /// </summary>
        public void ReturnThread(TThread thread)
        {
            m_executingThreads[thread.ManagedID] = default(TThread);

            m_availableThreads[thread.ManagedID] = thread;

            Interlocked.Decrement(ref m_runningThreadsCount);
        }

        public void Stop()
        {
            for (int i = 0; i < m_poolSize; i++)
            {

                m_allThreads[i].Stop();
            }
        }

        private void InitializeThreads(string poolName)
        {
            TThread thread = default(TThread);

            for (int i = 0; i < m_poolSize; i++)
            {
                // For pool "S3", slot 2 gets the name "Thread-S3-2".
                thread = (TThread)Activator.CreateInstance(m_threadType, String.Format("Thread-{0}-{1}", poolName, i));

                thread.ManagedID = i;

                m_availableThreads[i] = thread;
                m_allThreads[i] = thread;
            }
        }

        static int s_threadsInProcess = 0;       
    }
}
