/*
 * Compares two byte arrays element by element, returning false on a length mismatch or at the
 * first differing byte.
 */
namespace WelsaRa.Common.Utilities
{
    public class Comparisons
    {
        public static bool CompareByteArrays(byte[] lhs, byte[] rhs)
        {
            if (lhs.Length != rhs.Length)
            {
                return false;
            }

            for (int i = 0; i < lhs.Length; i++)
            {
                if (lhs[i] != rhs[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
