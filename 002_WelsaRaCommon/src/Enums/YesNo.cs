/*
 * Three-valued yes or no, where unknown is zero and the default.
 */
namespace WelsaRa.Common.Enums
{
    public enum YesNo
    {
        unknown,
        yes,
        no
    }
}
