using System;

namespace WelsaRa.Common
{
    /// <summary>
    /// Base for background jobs; any failure in StartWork comes out wrapped as a
    /// WorkPackageException.
    /// </summary>
    public abstract partial class WorkPackage<T>
    {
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

    /// <summary>
    /// Thrown by DoWork when StartWork fails; the failure is the inner exception.
    /// </summary>
    public class WorkPackageException : Exception
    {
        public WorkPackageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
