/*
 * Builds key strings by sampling characters from a value, and hashes a password with a salt
 * appended to it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WelsaRa.Common
{
    public class PasswordAuthentication
    {
        public static string GenerateKey(string value, string password)
        {
            return GenerateKey(value, password, 3);
        }

        public static string GenerateKey(string value, string password, int offset)
        {
            StringBuilder sb = new StringBuilder();
            // The key is 32 minus the password length characters long, so a password of 32 or more
            // characters gives an empty key; for example, value "abcd", a 30-character password
            // and offset 3 pick indices 0 and 3, giving "ad".
            int strLength = 32 - password.Length;
            int index = 0;
            for (int i = 0; i < strLength; i++)
            {
                index = (i * offset) % value.Length;
                sb.Append(value[index]);
            }

            return sb.ToString();
        }

        public static byte[] SaltPassword(string salt, string password)
        {
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            // The salt goes after the password before UTF-8 encoding, and the result is a 20-byte
            // SHA-1 digest.
            return sha1.ComputeHash(Encoding.UTF8.GetBytes(password + salt));
        }
    }
}
