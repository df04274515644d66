/*
 * Loads an AwsKeysItem of access keys once per process and gives that same instance to every later
 * GetKeys call. GetKeys reads it with WelsaRaFileOperations, looking for keys.txt in the current
 * directory first and then in the root of drive C. The two private writer methods build an item
 * from constants and write it to c:\keys.txt, using the same passphrase and salt that the read
 * uses.
 */
using System;
using System.Threading;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace WelsaRa.Common.AWSAccess
{
    sealed class AwsKeys
    {
        /// <summary>
        /// Passphrase and Salt are passed unchanged to the read in GetKeys and to both writes, so
        /// all three use the same pair.
        /// </summary>
        private const string Passphrase = "<passphrase>";
        private const string Salt = "<salt>";

        /// <summary>
        /// Stays null until a read returns a value, so a failed or null read is tried again on the
        /// next call.
        /// </summary>
        static private AwsKeysItem m_keys = null;
        /// <summary>
        /// An initial and maximum count of 1 lets only one thread at a time run the file read.
        /// </summary>
        static private Semaphore m_keysSemaphore = new Semaphore(1, 1);

        static internal AwsKeysItem GetKeys()
        {
            // Once the keys are loaded, this outer test skips the semaphore entirely.
            if (m_keys == null)
            {
                m_keysSemaphore.WaitOne();

                try
                {
                    // Repeating the test after WaitOne stops a thread that was waiting from
                    // reading the file again after another thread has already filled m_keys.
                    if (m_keys == null)
                    {
                        WelsaRaFileOperations<AwsKeysItem> fileOperations = new WelsaRaFileOperations<AwsKeysItem>();

                        string fileName = Environment.CurrentDirectory;
			    fileName = Path.Combine(fileName, "keys.txt");
			    FileInfo info = new FileInfo(fileName);
			    // The fallback path is used without checking whether it exists, so a missing file
			    // is left to ReadFromFile to handle.
			    if (info.Exists == false)
			    	{
                        	fileName = Path.Combine("c:\\", "keys.txt");
				}

                        // If this throws, the exception reaches the caller, the finally block
                        // still releases the semaphore, and m_keys stays null.
                        m_keys = fileOperations.ReadFromFile(fileName, Passphrase, Salt); 
                    }
                }
                finally
                {
                    // Released even if reading throws, so later callers do not block on WaitOne.
                    m_keysSemaphore.Release();
                }
            }

            return m_keys;
        }

	static private void	WriteSharedKeyFile ()
		{
		const string keyDebug = "<debug-access-key>";
		const string secretKeyDebug = "<debug-secret-key>";
		const string keyProduction = "<debug-access-key>";
		const string secretKeyProduction = "<debug-secret-key>";

                AwsKeysItem keys = new AwsKeysItem();
                keys.DebugKey = keyDebug;
                keys.DebugSecretKey = secretKeyDebug;
                keys.ProductionKey = keyProduction;
                keys.ProductionSecretKey = secretKeyProduction;

                WelsaRaFileOperations<AwsKeysItem> fileOperations = new WelsaRaFileOperations<AwsKeysItem>();
                // Writes to the same c:\keys.txt that GetKeys falls back to when the current
                // directory has no keys.txt.
                fileOperations.WriteToFile(keys, "c:\\keys.txt", Passphrase, Salt);


		}

	static private void	WriteWelsaRaKeys()
		{
		const string keyDebug = "<debug-access-key>";
		const string secretKeyDebug = "<debug-secret-key>";
		const string keyProduction = "<production-access-key>";
		const string secretKeyProduction = "<production-secret-key>";

                AwsKeysItem keys = new AwsKeysItem();
                keys.DebugKey = keyDebug;
                keys.DebugSecretKey = secretKeyDebug;
                keys.ProductionKey = keyProduction;
                keys.ProductionSecretKey = secretKeyProduction;

                WelsaRaFileOperations<AwsKeysItem> fileOperations = new WelsaRaFileOperations<AwsKeysItem>();
                fileOperations.WriteToFile(keys, "c:\\keys.txt", Passphrase, Salt);
		}
    }
}
