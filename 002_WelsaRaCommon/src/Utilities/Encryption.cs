using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace WelsaRa.Common.Utilities
{
    public class Encryption
    {
        /// <summary>
        /// Returns the hash as 32 uppercase hex digits and closes the caller's stream, so the
        /// stream cannot be read again afterwards.
        /// </summary>
        public static string CalculateMD5Hash(Stream input)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(input);
            input.Close();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" gives two uppercase hex digits per byte, keeping leading zeros so every
                // hash has the same length.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text, so the same string gives the same 32-digit uppercase
        /// hex result as any other UTF-8 MD5.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Key and IV must be sizes Rijndael accepts; with the default 128-bit block the IV must be
        /// 16 bytes or setting it throws.
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            // Create a MemoryStream to accept the encrypted bytes 
            MemoryStream ms = new MemoryStream();
            // Create a symmetric algorithm. 
            // We are going to use Rijndael because it is strong and
            // available on all platforms. 
            Rijndael alg = Rijndael.Create();

            // Now set the key and the IV. 
            // We need the IV (Initialization Vector) because
            // the algorithm is operating in its default 
            // mode called CBC (Cipher Block Chaining).
            // The IV is XORed with the first block (8 byte) 
            // of the data before it is encrypted, and then each
            // encrypted block is XORed with the 
            // following block of plaintext.
            // This is done to make encryption more secure.

            // There is also a mode called ECB which does not need an IV,
            // but it is much less secure. 
            alg.Key = Key;
            // The same Key and IV must be passed to Decrypt to get the data back.
            alg.IV = IV;
            // Create a CryptoStream through which we are going to be
            // pumping our data. 
            // CryptoStreamMode.Write means that we are going to be 
            // writing data to the stream and the output will be written
            // in the MemoryStream we have provided. 
            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);

            // Write the data and make it do the encryption 
            cs.Write(clearData, 0, clearData.Length);

            // Close the crypto stream (or do FlushFinalBlock). 
            // This will tell it that we have done our encryption and
            // there is no more data coming in, 
            // and it is now a good time to apply the padding and
            // finalize the encryption process. 
            cs.Close();

            // Now get the encrypted data from the MemoryStream.
            // Some people make a mistake of using GetBuffer() here,
            // which is not the right way. 
            byte[] encryptedData = ms.ToArray();

            // Output length is the input rounded up to the next whole 16-byte block, with a full
            // extra block when the input is already a multiple of 16.
            return encryptedData;
        }

        /// <summary>
        /// Key and IV both come from the password and salt, so equal text, password and salt always
        /// give the same Base64 result.
        /// </summary>
        public static string Encrypt(string clearText, string Password, string Salt)
        {
            // First we need to turn the input strings into a byte array. 
            byte[] clearBytes = System.Text.Encoding.UTF8.GetBytes(clearText);

            // The salted form of the password is what PasswordDeriveBytes uses as its salt, so
            // Decrypt must build it the same way.
            byte[] saltedPassword = PasswordAuthentication.SaltPassword(Salt, Password);
            // Then, we need to turn the password into Key and IV 
            // We are using salt to make it harder to guess our key
            // using a dictionary attack - 
            // trying to guess a password by enumerating all possible words. 

            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, saltedPassword);

            // Now get the key/IV and do the encryption using the
            // function that accepts byte arrays. 
            // Using PasswordDeriveBytes object we are first getting
            // 32 bytes for the Key 
            // (the default Rijndael key length is 256bit = 32bytes)
            // and then 16 bytes for the IV. 
            // IV should always be the block size, which is by default
            // 16 bytes (128 bit) for Rijndael. 
            // If you are using DES/TripleDES/RC2 the block size is 
            // 8 bytes and so should be the IV size.
            // You can also read KeySize/BlockSize properties off the
            // algorithm to find out the sizes. 
            byte[] encryptedData = Encryption.Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            // Now we need to turn the resulting byte array into a string. 
            return System.Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Byte-array form of the password overload; it derives the key and IV exactly as the
        /// string form does, so either Decrypt overload can read the other's output.
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, string Password, string Salt)
        {
            byte[] saltedPassword = PasswordAuthentication.SaltPassword(Salt, Password);

            // Then, we need to turn the password into Key and IV 
            // We are using salt to make it harder to guess our key
            // using a dictionary attack - 
            // trying to guess a password by enumerating all possible words. 
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, saltedPassword);

            // Now get the key/IV and do the encryption using the function 
            // that accepts byte arrays. 
            // Using PasswordDeriveBytes object we are first getting
            // 32 bytes for the Key 
            // (the default Rijndael key length is 256bit = 32bytes)
            // and then 16 bytes for the IV. 
            // IV should always be the block size, which is by default
            // 16 bytes (128 bit) for Rijndael. 
            // If you are using DES/TripleDES/RC2 the block size is 8
            // bytes and so should be the IV size.
            // You can also read KeySize/BlockSize properties off the 
            // algorithm to find out the sizes. 
            return Encryption.Encrypt(clearData, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        /// <summary>
        /// Closing the stream strips the padding and throws a CryptographicException if the key, IV
        /// or data do not match.
        /// </summary>
        public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            // Create a MemoryStream that is going to accept the
            // decrypted bytes 
            MemoryStream ms = new MemoryStream();

            // Create a symmetric algorithm. 
            // We are going to use Rijndael because it is strong and
            // available on all platforms. 
            Rijndael alg = Rijndael.Create();

            // Now set the key and the IV. 
            // We need the IV (Initialization Vector) because the algorithm
            // is operating in its default 
            // mode called CBC (Cipher Block Chaining). The IV is XORed with 
            // the first block (8 byte) 
            // of the data after it is decrypted, and then each decrypted
            // block is XORed with the previous 
            // cipher block. This is done to make encryption more secure. 
            // There is also a mode called ECB which does not need an IV,
            // but it is much less secure. 
            alg.Key = Key;
            // Must equal the IV used when encrypting, or the first block decrypts to garbage and
            // the padding check may fail.
            alg.IV = IV;

            // Create a CryptoStream through which we are going to be
            // pumping our data. 
            // CryptoStreamMode.Write means that we are going to be
            // writing data to the stream 
            // and the output will be written in the MemoryStream
            // we have provided.
            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);

            // Write the data and make it do the decryption 
            cs.Write(cipherData, 0, cipherData.Length);

            // Close the crypto stream (or do FlushFinalBlock). 
            // This will tell it that we have done our decryption
            // and there is no more data coming in, 
            // and it is now a good time to remove the padding
            // and finalize the decryption process.
            cs.Close();

            // Now get the decrypted data from the MemoryStream. 
            // Some people make a mistake of using GetBuffer() here,
            // which is not the right way. 
            byte[] decryptedData = ms.ToArray();

            // Only the data before padding is returned, so the length can be smaller than
            // cipherData.
            return decryptedData;
        }

        /// <summary>
        /// Expects the Base64 text produced by the string Encrypt overload; text that is not valid
        /// Base64 throws before any decryption.
        /// </summary>
        public static string Decrypt(string cipherText, string Password, string Salt)
        {
            // First we need to turn the input strings into a byte array. 
            // We presume that Base64 encoding was used 
            byte[] cipherBytes = System.Convert.FromBase64String(cipherText);

            // Then, we need to turn the password into Key and IV 
            // We are using salt to make it harder to guess our key
            // using a dictionary attack - 
            // trying to guess a password by enumerating all possible words. 
            byte[] saltedPassword = PasswordAuthentication.SaltPassword(Salt, Password);
            // The derived bytes are read in the same order as in Encrypt, 32 for the key then 16
            // for the IV; swapping the order gives different values.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, saltedPassword);

            // Now get the key/IV and do the decryption using the function
            // that accepts byte arrays. 
            // Using PasswordDeriveBytes object we are first getting
            // 32 bytes for the Key 
            // (the default Rijndael key length is 256bit = 32bytes) and then 16
            // bytes for the IV. 
            // IV should always be the block size, which is by default 16 bytes (128
            // bit) for Rijndael. 
            // If you are using DES/TripleDES/RC2 the block size is 8 bytes and so
            // should be the IV size.
            // You can also read KeySize/BlockSize properties off the algorithm to
            // find out the sizes.

            byte[] decryptedData = Encryption.Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            // Now we need to turn the resulting byte array into a string. 
            return System.Text.Encoding.UTF8.GetString(decryptedData);
        }

        /// <summary>
        /// Reverses Encrypt(byte[], string, string), deriving the key then the IV in the same
        /// order.
        /// </summary>
        public static byte[] Decrypt(byte[] cipherData, string Password, string Salt)
        {
            byte[] saltedPassword = PasswordAuthentication.SaltPassword(Salt, Password);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, saltedPassword);
            byte[] key = pdb.GetBytes(32);
            byte[] iv = pdb.GetBytes(16);

            return Encryption.Decrypt(cipherData, key, iv);
        }
    }
}
