/*
 * Sort direction, ascending or descending, with unknown as the zero default.
 */
namespace WelsaRa.Common.Enums
{
    public enum SortDirection
    {
        unknown,
        asc,
        desc

    };
}
