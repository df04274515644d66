/*
 * Loads a key item once and caches it in a static field for all later callers, with double-checked
 * locking on a one-slot semaphore so concurrent first calls read the file once. It reads keys.txt
 * from the current directory, or from the root of drive C when that file is absent.
 */
using System;
using System.IO;
using System.Threading;


namespace WelsaRa.Common.AWSAccess
{
    internal sealed class AwsKeys
    {
        private static AwsKeysItem m_keys = null; 
        private static Semaphore m_keysSemaphore = new Semaphore(1, 1);

        internal static AwsKeysItem GetKeys()
        {
            if(m_keys == null)
            {
                m_keysSemaphore.WaitOne();
                try
                {
                    // Rechecked after waiting, since the thread that held the semaphore may
                    // already have loaded the keys.
                    if(m_keys == null)
                    {
                        WelsaRaFileOperations<AwsKeysItem> fileOperations = new WelsaRaFileOperations<AwsKeysItem>();
                        // Get Keys from base folder.
                        string rootFolder = Environment.CurrentDirectory;
                        rootFolder = Path.Combine(rootFolder, @"keys.txt");
                        FileInfo fileInfo = new FileInfo(rootFolder);
                        if (fileInfo.Exists == false)
                        {
                            rootFolder = Path.Combine(@"c:\", @"keys.txt");
                        }
                        m_keys = fileOperations.ReadFromFile(rootFolder, "<key-file-password>", "<key-file-salt>");
                    }
                }
                finally
                {
                    // Released even if the read throws; m_keys then stays null so the next call
                    // tries again.
                    m_keysSemaphore.Release();
                }
            }
            return m_keys;
        }
    }
}
