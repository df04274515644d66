/*
 * Enumerates monitor states: unknown, which is zero and the default, then sent or received.
 */
namespace WelsaRa.Common.Enums
{
    public enum MonitorStatus
    {
        unknown,
        sent,
        received
    }
}
