/*
 * User metric kinds, numbered from zero in order, with unknown first.
 */
namespace WelsaRa.Common.Enums
{
    public enum UserMetricType
    {
        unknown,
        newUserMessage,
        newUserMessageExistingUser,
        newDeviceMessage,
        signIn,
        signOff
    }
}
