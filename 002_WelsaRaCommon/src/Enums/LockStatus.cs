/*
 * Enumerates lock states; unknown is zero, the default for unset values.
 */
namespace WelsaRa.Common.Enums
{
    public enum LockStatus
    {
        unknown,
        locked,
        pending
    };
}
