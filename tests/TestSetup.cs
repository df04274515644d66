using System;
using System.IO;
using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.S3;
using WelsaRa.Common.SDB;

namespace WelsaRa.Tests
{
    /// <summary>
    /// Writes a keys.txt with made-up keys where AwsKeys reads it, and starts the shared work pools,
    /// once per test run, before any test reaches the stand-ins.
    /// </summary>
    public abstract class TestSetup
    {
        public const string SecretKey = "test-secret-key";
        private static readonly object s_lock = new object();
        private static bool s_ready;

        protected TestSetup()
        {
            lock (s_lock)
            {
                if (!s_ready)
                {
                    AwsKeysItem keys = new AwsKeysItem { ProductionKey = "test-access-key", ProductionSecretKey = SecretKey, DebugKey = "debug", DebugSecretKey = "debug" };
                    new WelsaRaFileOperations<AwsKeysItem>().WriteToFile(keys, Path.Combine(Environment.CurrentDirectory, "keys.txt"), "<passphrase>", "<salt>");
                    SDBWorkPool.GetInstance().StartWorkPool();
                    S3WorkPool.GetInstance().StartWorkPool();
                    s_ready = true;
                }
            }
        }

        protected static string Unique(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
