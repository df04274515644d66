/*
 * Runs one WorkPackage on a named WelsaRaThread, stores its result in Results and raises WorksDone
 * when the work ends, whether it returned or threw. Stop halts the package before the thread, and
 * EndRun clears the package once the run is over.
 */
using System;

namespace WelsaRa.Common
{
	public class WorkerThread<T> : WelsaRaThread
    {
		public event EventHandler WorksDone;
		public WorkPackage<T> WorkPackage { get; set; }
        public T Results { get; private set; }

		public WorkerThread(string name) : base(name) {}

        public override void Stop()
        {
            // Read once, since the thread may clear it when its work ends.
            WorkPackage<T> workPackage = WorkPackage;
            if (workPackage != null)
            {
                workPackage.Stop();
            }

            base.Stop();
        }

        protected override void Run()
        {
            // With no package set, Run does nothing and WorksDone is not raised.
            if (WorkPackage != null)
            {
                try
                {
                    // The package receives this thread, and its return value becomes Results only
                    // when Start completes normally.
                    Results = WorkPackage.Start(this);

                    if (WorksDone != null)
                    {
                        WorksDone(this, null);
                    }
                }
                catch (Exception)
                {
                    // WorksDone is raised before the exception is rethrown, so listeners learn of
                    // the end even on failure, while Results keeps its earlier value.
                    if (WorksDone != null)
                    {
                        WorksDone(this, null);
                    }

                    throw;
                }
            }
        }

        protected override void EndRun()
        {
            WorkPackage = null;
        }
    }
}
