/*
 * Base for a unit of work run by a WorkerThread. Start records the worker as parent and returns
 * the subclass's StartWork result. WorkAdded stamps the time reported by GetTimeWhenAdded.
 */
using System;
using WelsaRa.Common.Utilities;

namespace WelsaRa.Common
{
    public abstract partial class WorkPackage<T>
    {
        private DateTime m_addedTime;

        public int WorkID { get; internal set; }

        public WorkerThread<T> ParentThread { get; private set; }
  
        protected abstract T StartWork();

        public DateTime GetTimeWhenAdded()
        {
            return m_addedTime;
        }

        internal T Start(WorkerThread<T> parentThread)
        {
            ParentThread = parentThread;

            return StartWork();
        }

        internal void WorkAdded()
        {
            m_addedTime = DateTime.Now;
        }

        public virtual void Stop()
        {

        }

        /// <summary>
        /// Valid only after Start sets ParentThread.
        /// </summary>
        protected bool IsStop()
        {
            return ParentThread.IsStop;
        }
    }
}
