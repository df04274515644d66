/*
 * Enumerates preview sources, numbered from zero in declaration order, unknown first.
 */
namespace WelsaRa.Common.Enums
{
    public enum PreviewSource
    {
        unknown,
        facebookShare,
        facebookSuggest,
        facebookMail,
        email,
        tweet,
    }
}
