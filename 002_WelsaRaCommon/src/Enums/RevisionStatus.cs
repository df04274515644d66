/*
 * Marks a revision as old or latest; unknown is the zero default.
 */
namespace WelsaRa.Common.Enums
{
    public enum RevisionStatus
    {
        unknown,
        old,
        latest
    }
}
