/*
 * Enumerates receive modes: unknown, which is zero, then none, file or link.
 */
namespace WelsaRa.Common.Enums
{
    public enum ReceiveType
    {
        unknown,
        none,
        file,
        link
    }
}
