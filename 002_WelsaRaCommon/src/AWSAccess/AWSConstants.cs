/*
 * Defines two integer constants for AWS access code: a result set size and a per-service thread
 * count.
 */
namespace WelsaRa.Common.AWSAccess
{
    /// <summary>
    /// Shared constants
    /// </summary>
    public static class AWSConstants
    {
        public const int RESULT_SET_SIZE = 50;
        public const int THREADS_PER_SERVICE = 20;

    }
}
