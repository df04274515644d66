/*
 * Track sort keys, play count or date; unknown is zero and the default.
 */
namespace WelsaRa.Common.Enums
{
    public enum TrackSortType
    {
        unknown,
        playCount,
        date
    }
}
