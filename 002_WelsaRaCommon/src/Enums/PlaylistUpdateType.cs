/*
 * Kinds of playlist update; unknown equals zero, the enum's default value.
 */
namespace WelsaRa.Common.Enums
{
	public enum PlaylistUpdateType
	{
		unknown,
		newPlaylist,
		changedPlaylist,
		removePlaylist,
        testService
	}
}
