/*
 * Subscription kinds; values count up from zero, with unknown first.
 */
namespace WelsaRa.Common.Enums
{
    public enum SubscriptionType
    {
        unknown,
        storage,
        forward,
        trial,
        transferred,
        facebook
    }
}
