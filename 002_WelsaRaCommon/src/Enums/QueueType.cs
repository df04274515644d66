/*
 * Names the queue kinds; values run from zero in declared order, so reordering members changes
 * their integer values.
 */
namespace WelsaRa.Common.Enums
{
    public enum QueueType
    {
        unknown,
        authentication,
        authenticationResponse,
        deviceControl,
        deviceResponse,
        serverRequest,
        serverResponse,
        iTunesUpdate,
        musicMetrics
    }
}
