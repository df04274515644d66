using System;
using System.Collections.Generic;
using System.Threading;

namespace WelsaRa.Common
{
    /// <summary>
    /// Runs WorkPackage items on a fixed number of pooled WorkerThread instances. Work that finds
    /// no free thread is queued and started later by Run. Results and waits are keyed by the work
    /// ID returned when the work is added.
    /// </summary>
    public class WorkerPool<T> : WelsaRaThread
    {
        #region Private Members

        private WelsaRaThreadPool<WorkerThread<T>> m_threadPool = null;
        private Queue<WorkPackage<T>> m_workPackages = new Queue<WorkPackage<T>>();
        private Dictionary<int, T> m_results = new Dictionary<int, T>();
        //---------------------------------------------------------------------
        private Dictionary<int, Semaphore> m_syncLocks = new Dictionary<int, Semaphore>();
        private object m_workPackagesLock = new object();
        private object m_resultsLock = new object();
        private object m_syncLock = new object();
        //---------------------------------------------------------------------
        private int m_workID = 0;
        private int m_workQueueSize = 0;
        private int m_poolSize = 0;
        private bool m_returnResults = true;

        #endregion

        #region Construction

        public WorkerPool(int size,
                          string poolName)
            :
                base("WorkerPool-" + poolName,
                     30000)
        {
            // This constructor always keeps results, so each result stays in memory until
            // GetResult or GetResults takes it.
            m_returnResults = true;
            m_poolSize = size;
            m_threadPool = new WelsaRaThreadPool<WorkerThread<T>>(size,
                                                                 typeof(WorkerThread<T>),
                                                                 poolName);
        }

        public WorkerPool(int size,
                          bool returnResults,
                          string poolName)
            :
                base("WorkerPool-" + poolName,
                     30000)
        {
            // With returnResults false, no result is stored, so AddWorkAndWait returns default(T).
            // Only synchronous work then gets a semaphore to wait on.
            m_returnResults = returnResults;
            m_poolSize = size;
            m_threadPool = new WelsaRaThreadPool<WorkerThread<T>>(size,
                                                                 typeof(WorkerThread<T>),
                                                                 poolName);
        }
        #endregion

        #region Public API
        /// <summary>
        /// Waits until the work at the list of ids all finish
        /// </summary>
        /// <param name="workIDs"></param>
        public void WaitToFinish(List<int> workIDs)
        {
            workIDs.ForEach(workID =>
                        {
                            WaitForWork(workID);
                        });
        }
        /// <summary>
        /// Waits for all of the threads to finish
        /// </summary>
        public void WaitToFinish()
        {
            // Polls every 200 ms until nothing is queued and no pooled thread is running.
            while (IsWorkDone == false)
            {
                Thread.Sleep(200);
            }

            // clean out the sync locks
            lock(m_syncLock)
            {
                // Once the map is replaced, later WaitForWork calls for these IDs return at once.
                m_syncLocks = new Dictionary<int, Semaphore>();
            }
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Used to wait for work that was added with AddWork
        /// </summary>
        /// <param name="workID"></param>
        public void WaitForWork(int workID)
        {
            Semaphore sync = null;
            // find the sync lock for the work
            lock(m_syncLock)
            {
                // A missing entry means the work has already finished, was added without a
                // semaphore, or the map was cleared. In each case the call returns without
                // blocking.
                m_syncLocks.TryGetValue(workID, out sync);
            }

            if(sync != null)
            {
                // The semaphore starts at 0 with a maximum of 1 and is released once, so only one
                // caller can wait on a given work ID.
                sync.WaitOne();
            }
        }
        /// <summary>
        /// Used to add some work to the thread pool.  This method is asyncronous, to get the results
        /// work that returns results use the GetResults method
        /// </summary>
        /// <param name="workPackage"></param>
        /// <returns></returns>
        public int AddWork(WorkPackage<T> workPackage)
        {
            int newID;

            // Interlocked keeps IDs unique across concurrent callers, and the first ID is 1.
            newID = Interlocked.Increment(ref m_workID);
            AddWork(workPackage,
                    newID,
                    false);

            return newID;
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Used to add a work package that will return a result.  Using this method
        /// the GetResults method does not need to be used to release unused memory.
        /// </summary>
        /// <param name="workPackage"></param>
        /// <returns></returns>
        public T AddWorkAndWait(WorkPackage<T> workPackage)
        {
            int newID;

            newID = Interlocked.Increment(ref m_workID);
            AddWork(workPackage,
                    newID,
                    true);

            // AddWork blocks until the work is done. default(T) comes back when the pool was
            // already stopped or the pool drops results.
            return GetResult(newID);
        }
        //---------------------------------------------------------------------
        public WorkerThread<T>[] GetExecutingThreads()
        {
            return m_threadPool.GetExecutingThreads();
        }
        //---------------------------------------------------------------------
        public Dictionary<int, T> GetResults(List<int> workIDs)
        {
            Dictionary<int, T> results = new Dictionary<int, T>();
            T result;

            // get results
            lock (m_resultsLock)
            {
                workIDs.ForEach(workID =>
                {
                    // IDs with no stored result, either not finished or already taken, are left
                    // out of the returned map.
                    if (m_results.TryGetValue(workID,
                                              out result))
                    {
                        results.Add(workID, result);
                        m_results.Remove(workID);
                    }
                });
            }

            return results;
        }
        //---------------------------------------------------------------------
        public Dictionary<int, T> GetResults()
        {
            Dictionary<int, T> results = null;

            // get results
            lock(m_resultsLock)
            {
                // The caller receives the live dictionary, and a fresh one takes later results.
                results = m_results;
                m_results = new Dictionary<int, T>();
            }
            // clean out the sync locks of the work whose results were retrieved here, that work
            // is done and its waiters are released; the locks of work still running stay, so
            // their waiters are released when it finishes.
            lock(m_syncLock)
            {
                foreach (int workID in results.Keys)
                {
                    Semaphore sync;
                    if (m_syncLocks.TryGetValue(workID, out sync))
                    {
                        m_syncLocks.Remove(workID);
                        sync.Release();
                    }
                }
            }

            return results;
        }
        //---------------------------------------------------------------------
        public T GetResult(int workID)
        {
            T result = default(T);

            // get results
            lock (m_resultsLock)
            {
                if (m_results.TryGetValue(workID,
                                          out result))
                {
                    m_results.Remove(workID);
                }
            }

            return result;
        }
        #endregion

        #region Private Methods

        //---------------------------------------------------------------------
        private void AddResult(int workID, T result)
        {
            lock(m_resultsLock)
            {
                // Dictionary.Add throws on a repeated key. IDs from m_workID are unique, so each
                // ID is added once.
                m_results.Add(workID, result);
            }
        }
        //---------------------------------------------------------------------
        private void AddWork(WorkPackage<T> workPackage,
                             int workID,
                             bool synchronous)
        {
            // The ID must be set before the package reaches a thread, because thread_WorksDone
            // keys both results and semaphores by it.
            workPackage.WorkID = workID;
            Semaphore sync = null;
            workPackage.WorkAdded();
            // queue work
            lock(m_workPackagesLock)
            {
                // Once the pool has stopped, work is neither queued nor started, and no semaphore
                // is registered.
                if(this.IsStop == false)
                {
                    if(synchronous == true
                       ||
                       m_returnResults == true)
                    {
                        // The semaphore is registered before the package is handed to a thread, so
                        // a fast finish in thread_WorksDone still finds and releases it.
                        sync = new Semaphore(0,
                                             1);
                        lock(m_syncLock)
                        {
                            m_syncLocks.Add(workID,
                                            sync);
                        }
                    }
                    AddWorkOrEnqueue(workPackage);
                }
            }

            // if this is synchronous we need to wait for an event
            // to know that the work was completed
            if (this.IsStop == false)
            {
                if(synchronous)
                {
                    sync.WaitOne();
                }
            }
        }
        //---------------------------------------------------------------------
        private void AddWorkOrEnqueue(WorkPackage<T> workPackage)
        {
            // get a worker thread
            WorkerThread<T> wt = m_threadPool.GetThread();

            // Callers hold m_workPackagesLock, which guards the queue and m_workQueueSize. The
            // handler is attached on every start and detached in thread_WorksDone, so a reused
            // thread reports once per package.
            if (wt != null)
            {
                // if a thread was retrieved, start it
                wt.WorksDone += new EventHandler(thread_WorksDone);
                wt.WorkPackage = workPackage;
                wt.Start();
            }
            else
            {
                // if no threads are free, queue the work
                m_workPackages.Enqueue(workPackage);
                m_workQueueSize++;
            }
        }
        //---------------------------------------------------------------------
        private void thread_WorksDone(object sender, EventArgs e)
        {
            WorkerThread<T> wt = sender as WorkerThread<T>;

            // add results
            if(m_returnResults)
            {
                AddResult(wt.WorkPackage.WorkID,
                          wt.Results);
            }

            // release sync lock if synchronous execution, this needs to be done
            // after the result is added so we don't have a race condition
            Semaphore sync = null;
            lock(m_syncLock)
            {
                if(m_syncLocks.TryGetValue(wt.WorkPackage.WorkID,
                                           out sync))
                {
                    // Removing the entry makes later WaitForWork calls for this ID return at once.
                    m_syncLocks.Remove(wt.WorkPackage.WorkID);
                }
            }
            if(sync != null)
            {
                sync.Release();
            }

            // unsubscribe the thread and remove the work package
            wt.WorksDone -= thread_WorksDone;
            // The package is cleared before the thread goes back to the pool, so a reused thread
            // never starts with the old package.
            wt.WorkPackage = null;

            // return the thread to the pool
            m_threadPool.ReturnThread(wt);

            // kick off the next thread in the worker queue, if one exists
            KickThread();
        }
        //---------------------------------------------------------------------
        public int WorkingThreadsCount
        {
            get
            {
                return m_threadPool.RunningThreadsCount;
            }
        }
        //---------------------------------------------------------------------
        public int WorkQueueSize
        {
            get
            {
                return m_workQueueSize;
            }
        }
        //---------------------------------------------------------------------
        public bool IsWorkDone
        {
            get
            {
                bool result;

                result = true;
                // Work counts as done only when nothing is queued and no pooled thread is running.
                // Run hands queued work on under the same lock, so none is missed in between.
                lock(m_workPackagesLock)
                {
                    if(m_workPackages.Count > 0
                        || 
                       m_threadPool.RunningThreadsCount > 0)
                    {
                        result = false;
                    }
                }

                return result;
            }
        }
        //---------------------------------------------------------------------
        protected override void Run()
        {
            // Swaps out the queue under the lock and dispatches each package in order. Packages
            // that still find no thread go back into the new queue.
            Queue<WorkPackage<T>> packages = null;

            // check to see if any threads are free
            if (m_poolSize > m_threadPool.RunningThreadsCount)
            {
                lock(m_workPackagesLock)
                {
                    // if there are work packages queued and we have threads, start the work
                    // m_workQueueSize is used so we do not have to lock the queue each time we
                    // wake up the thread.
                    if (m_workQueueSize > 0)
                    {
                        packages = m_workPackages;
                        m_workPackages = new Queue<WorkPackage<T>>();
                        m_workQueueSize = 0;

                        // play catchup on the work
                        foreach (WorkPackage<T> workPackage in packages)
                        {
                            AddWorkOrEnqueue(workPackage);
                        }
                    }
                }
            }
        }
        //---------------------------------------------------------------------
        protected override void EndRun()
        {
            // Stops the pooled threads when this pool thread ends.
            m_threadPool.Stop();
        }

        #endregion
    }
}
