/*
 * Owns a dedicated thread that repeatedly calls the subclass's Run. The thread wakes when Start,
 * Stop or KickThread signal the shared event, or after the sleep time in milliseconds if that time
 * is positive. The thread is started inside the constructor, so it can wake before a subclass
 * constructor finishes. Stop ends the loop and calls EndRun on that thread. A prior call to
 * Restart makes the same object build and start a fresh thread.
 */
using System;
using System.Threading;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Utilities;
using WelsaRa.Common.SQS;

namespace WelsaRa.Common
{
    public abstract class WelsaRaThread
    {
        #region Public Fields

        public bool IsStop { get { return m_stop; } }
        public bool IsStopped { get { return m_stopped; } }
        public Thread CurrentThread { get { return m_thread; } }
        public int ManagedID { get; internal set; }

        #endregion

        #region Private Fields

        private Thread m_thread = null;
        /// <summary>
        /// Auto-reset means each Set releases one wait, then the event closes again.
        /// </summary>
        private AutoResetEvent m_threadRun = new AutoResetEvent(false);

        private string m_name;

        /// <summary>
        /// This default makes the one-argument constructor wait only for a signal, never for a
        /// timeout.
        /// </summary>
        private int m_sleepTime = Int32.MinValue;
        private bool m_stop = false;
        private bool m_stopped = false;
        private bool m_restart = false;
        private bool m_isAlive = false;
        #endregion

        #region Constructors
        
        public WelsaRaThread(string name)
        {
            m_name = name;
            this.Initialize();
        }

        public WelsaRaThread(string name, int sleepTime)
        {
            m_name = name;
            m_sleepTime = sleepTime;
            this.Initialize();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Takes effect only when the loop ends after Stop. Initialize clears the flag again.
        /// </summary>
        public void Restart()
        {
            m_restart = true;
        }

        public virtual void Start()
        {
            m_stop = false;
            m_threadRun.Set();
        }

        public virtual void Stop()
        {
            m_stop = true;
            m_threadRun.Set();
        }

        public bool IsAlive()
        {
            return m_isAlive;
        }

        #endregion

        #region Protected methods

        protected abstract void Run();
        protected abstract void EndRun();

        protected void KickThread()
        {
            m_threadRun.Set();
        }

        #endregion

        #region Private Methods

        private void Initialize()
        {
            m_restart = false;
            m_stop = false;

            m_thread = new Thread(new ThreadStart(RunThread));
            m_thread.Name = m_name;
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
        }
        
        private void RunThread()
        {
            while (!m_stop)
            {
                if (m_sleepTime > 0)
                {
                    m_threadRun.WaitOne(m_sleepTime);
                }
                else
                {
                    m_threadRun.WaitOne();
                }

                // Checked again after waking, so a Stop signal does not trigger one more Run.
                if (!m_stop)
                {
                    m_isAlive = true;
                    try
                    {
                        Run();
                    }
                    catch (Exception e)
                    {
                        // Exceptions from Run are logged and the loop continues.
                        LogException.Log(e, "Unhandeled Thread Exception", "PV-Thread");  
                    }
                    m_isAlive = false;
                }
            }

            EndRun();
           
            if (m_restart)
            {
                // A new thread is created from the exiting one, and IsStopped stays false.
                Initialize();
                Start();
            }
            else
            {
                m_stopped = true;
            }
        }
        #endregion
    }
}
