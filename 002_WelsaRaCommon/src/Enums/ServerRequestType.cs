/*
 * Kinds of server request; unknown is zero and the default value.
 */
namespace WelsaRa.Common.Enums
{
    public enum ServerRequestType
    {
        unknown,
        updatePreferencesRequest,
        testService,
        updateMusicCatalog
    }
}
