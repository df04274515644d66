/*
 * Request status values; unknown is zero, so unset fields read as unknown.
 */
namespace WelsaRa.Common.Enums
{
    public enum RequestStatusType
    {
        unknown,
        failed,
        sentToDevice,
        resent,
        deprecated,
        completed,
        policyFailed
    }
}
