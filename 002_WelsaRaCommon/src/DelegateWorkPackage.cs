/*
 * Runs whatever handler is attached to DelegateWork as the package's work and returns its list, or
 * null when no handler is attached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace WelsaRa.Common
{
    public class DelegateWorkPackage : WorkPackage<List<String>>
    {
        public delegate List<string> WorkDelegate(Object sender, EventArgs args);

        [method: MethodImpl(MethodImplOptions.Synchronized)]
        public event WorkDelegate DelegateWork;

        protected override List<string> StartWork()
        {
            WorkDelegate delegateWork = DelegateWork;
            if (delegateWork != null)
            {
                // The handler gets a null sender and null args. If several handlers are attached,
                // the last one's list is returned.
                return delegateWork(null, null);
            }

            return null;
        }
    }
}
