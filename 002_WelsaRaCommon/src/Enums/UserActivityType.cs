/*
 * User activity kinds; unknown takes the value zero, the default.
 */
namespace WelsaRa.Common.Enums
{
    public enum UserActivityType
    {
        unknown,
        auth,
        serverRequest,
        serverResponse,
        messageToUser,
        libraryStatus
    }
}
