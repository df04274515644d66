using System;

namespace WelsaRa.Common
{
    /// <summary>
    /// Base for background jobs; any failure in StartWork comes out wrapped as a
    /// WorkPackageException.
    /// </summary>
    public abstract class WorkPackage<T>
    {
        protected abstract T StartWork();

        public T DoWork()
        {
            try
            {
                return StartWork();
            }
            catch (Exception ex)
            {
                // The original exception stays available as the inner exception.
                throw new WorkPackageException("Exception while doing Work: " + ex.Message, ex);
            }
        }
    }
}
