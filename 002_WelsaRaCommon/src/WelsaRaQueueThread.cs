/*
 * Polls a queue on a background thread and hands each message to a worker pool as a work package.
 * The base WelsaRaThread calls Run repeatedly. Each call fetches a batch, builds one package per
 * message, lets the subclass fill it through ProcessMessage, and queues it. It then deletes the
 * message unless DeleteMessage is off. Between batches it logs throughput counters on a timer, and
 * it blocks while the pool backlog is at or over the configured limit. Initialize starts the
 * shared SDB and S3 pools, and EndRun stops them after the worker pool drains.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Utilities;
using WelsaRa.Common.SQS;
using WelsaRa.Common.Enums;
using WelsaRa.Common.SDB;
using WelsaRa.Common.S3;
using System.Net;

namespace WelsaRa.Common
{
    public abstract class WelsaRaQueueThread<TItem, TQueue, TWorkPackage> : WelsaRaThread
        where TItem : WelsaRaItem, new()
        where TQueue : WelsaRaQueue<TItem>, new()
        where TWorkPackage : QueueWorkPackage<TItem, TQueue>, new()
    {
        #region Public Fields

        public DateTime NextLogTime { get; set; }
        public int MessagesProcessed { get; set; }
        public int BusyCount { get; set; }

        public int ActiveThreads { get { return m_workerPool.WorkingThreadsCount; } }
        
        #endregion

        #region Protected Fields

        /// <summary>
        /// Set to true in Initialize. It is read after ProcessMessage for each item, so a subclass
        /// that clears it there keeps that message and every later one on the queue until the flag
        /// is set again.
        /// </summary>
        protected bool DeleteMessage { get; set; }

        protected WorkerPool<object>        m_workerPool    = null;
        protected ServiceConfig        m_serviceConfig = null;
        protected TQueue                    m_queue         = null;

        #endregion

        #region Private Fields

        private string m_serviceName;
        private string m_eventLogName;
        
        /// <summary>
        /// Minutes between throughput log entries.
        /// </summary>
        private int m_logInterval = 10;
        private bool m_constructed = false;

        #endregion

        #region Constructors

        public WelsaRaQueueThread(string name, int sleepTime)
            : base(name, sleepTime)
        {
            this.Initialize(name);
            // The base thread may wake before this is set; Run does nothing until then.
            m_constructed = true;
            this.Start();
        }

        public WelsaRaQueueThread(string name)
            : base(name, 100)
        {
            this.Initialize(name);
            m_constructed = true;
            this.Start();
        }
        #endregion

        #region Protected methods

        protected override void Run()
        {
            TItem currentItem = default(TItem);

            if (m_constructed)
            {
                try
                {
                    // If GetMessages throws, currentItem is still null, so the catch deletes
                    // nothing.
                    List<TItem> items = m_queue.GetMessages();

                    if (items.Count > 0)
                    {
                        items.ForEach(delegate(TItem item)
                        {
                            // Remembers the message being handled, so the catch block can delete
                            // it if an exception escapes.
                            currentItem = item;

                            MessagesProcessed++;

                            TWorkPackage workPackage = new TWorkPackage();

                            workPackage.OriginatingQueue = m_queue;

                            workPackage.Message = item;

                            workPackage.LoggingName = m_serviceName;

                            // Runs before AddWork so that the package is complete before any
                            // worker can pick it up.
                            ProcessMessage(item, workPackage);

                            m_workerPool.AddWork(workPackage);

                            // The message is deleted as soon as its package is queued, not when
                            // the work finishes.
                            if (DeleteMessage)
                            {
                                m_queue.DeleteMessage(item);
                            }
                        });
                    }
                    else
                    {
                        // An empty batch adds a two-second pause on top of the base thread's wait.
                        Thread.Sleep(2000);
                    }

                    // NextLogTime starts at the construction time, so the first batch logs at once
                    // when logging is enabled. After that, counters reset every m_logInterval
                    // minutes.
                    if (NextLogTime <= DateTime.Now && (m_serviceConfig.LogNumberOfMessages == YesNo.yes))
                    {
                        LogException.Log(string.Format("Messages Processed: {0} \nToo Busy: {1}\nBacklog: {2}", MessagesProcessed, BusyCount, m_workerPool.WorkQueueSize), m_eventLogName);
                        MessagesProcessed = 0;
                        BusyCount = 0;
                        NextLogTime = DateTime.Now.AddMinutes(m_logInterval);
                    }

                    // Holds this thread, fetching nothing new, while the pool backlog is at or
                    // above the limit. For example, with a limit of 50 and a backlog of 53, it
                    // waits in one-second steps until workers drain it to 49. A limit of zero or
                    // less never lets it leave.
                    while (m_workerPool.WorkQueueSize >= m_serviceConfig.MaxMessageQueueSize)
                    {
                        BusyCount++;

                        Thread.Sleep(1000);

                        if (NextLogTime <= DateTime.Now && (m_serviceConfig.LogNumberOfMessages == YesNo.yes))
                        {
                            LogException.Log(string.Format("Messages Processed: {0} \nToo Busy: {1}\nBacklog: {2}", MessagesProcessed, BusyCount, m_workerPool.WorkQueueSize), m_eventLogName);
                            MessagesProcessed = 0;
                            BusyCount = 0;
                            NextLogTime = DateTime.Now.AddMinutes(m_logInterval);
                        }

                    }

                }
                catch (Exception e)
                {
                    LogException.Log(e, "Top Level", m_eventLogName);

                    if (currentItem != null)
                    {
                        m_queue.DeleteMessage(currentItem);
                    }
                }
            }
        }//Run

        protected override void EndRun()
        {
            // Waits for queued packages to finish before stopping the pool.
            m_workerPool.WaitToFinish();

            m_workerPool.Stop();

            MachineTimeCalculator.GetInstance().Stop();

            SDBWorkPool.GetInstance().StopWorkPool();
            S3WorkPool.GetInstance().StopWorkPool();
        }

        #endregion
        
        #region Private Methods

        private void Initialize(string name)
        {
            DeleteMessage = true;

            NextLogTime = DateTime.Now;
            m_serviceName = name;
            // Event log source used for every log entry this class writes.
            m_eventLogName = "PV-" + m_serviceName;
            m_queue = new TQueue();

            m_serviceConfig = ServiceConfig.GetServiceSettings(name);

            // Sets the process-wide default limit on concurrent HTTP connections.
            ServicePointManager.DefaultConnectionLimit = m_serviceConfig.ProcessMaxTCPConnections;

            SDBWorkPool.GetInstance().StartWorkPool(m_serviceConfig.SDBWorkPoolSize);
            S3WorkPool.GetInstance().StartWorkPool();

            m_workerPool = new WorkerPool<object>(m_serviceConfig.MessageWorkPoolSize, false, name);

            if (m_serviceConfig.LogSDBMetrics == YesNo.yes)
            {
                MachineTimeCalculator.GetInstance().CollectStats = true;                
            }
            else
            {
                MachineTimeCalculator.GetInstance().CollectStats = false;   
            }
        }
        #endregion

        /// <summary>
        /// Does nothing by default. Subclasses add their own data to the package here, beyond the
        /// queue, the message and the logging name.
        /// </summary>
        protected virtual void ProcessMessage(TItem message, TWorkPackage workPackage)
        {
            
        }

    }
}
