/*
 * Holds tuning settings for a service and loads them from a "<serviceName>.cfg" file, looking
 * first in the current directory and then in the root of C:. If neither file can be read, the
 * constructor defaults are used. Settings are read and written as a single line through
 * WelsaRaFileOperations.
 */
using System;
using System.IO;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Common
{
    public class ServiceConfig : WelsaRaItem
    {
        public int MessageWorkPoolSize { get; set; }
        public int MaxMessageQueueSize { get; set; }
        public int SDBWorkPoolSize { get; set; }
        public int ProcessMaxTCPConnections { get; set; }
        public int SQSRetries { get; set; }
        public int SQSMaxSleep { get; set; }
        public YesNo LogSDBMetrics { get; set; }
        public YesNo LogNumberOfMessages { get; set; }

        public ServiceConfig()
        {
            // These defaults remain when no config file is found or it can't be parsed.
            MessageWorkPoolSize = 20;
            MaxMessageQueueSize = 50;
            SDBWorkPoolSize = 100;
            ProcessMaxTCPConnections = 50;
            SQSRetries = 3;
            SQSMaxSleep = 3000;
            LogNumberOfMessages = YesNo.no;
            LogSDBMetrics = YesNo.no;
        }

        public static ServiceConfig GetServiceSettings(string serviceName)
        {
            WelsaRaFileOperations<ServiceConfig> helper = new WelsaRaFileOperations<ServiceConfig>();
            string workingPath = Environment.CurrentDirectory;
            workingPath = Path.Combine(workingPath, serviceName + ".cfg");

            FileInfo info = new FileInfo(workingPath);
            if (!info.Exists)
            {
                // The C: path is not checked; if it is missing too, ReadFromFile returns null and
                // the defaults are used.
                workingPath = Path.Combine(@"c:\", serviceName + ".cfg");
            }

            ServiceConfig settings = helper.ReadFromFile(workingPath);

            if (settings == null)
            {
                settings = new ServiceConfig();
            }

            return settings;
        }

        public static void WriteSDBSettings(ServiceConfig settings, string serviceName, string path)
        {
            WelsaRaFileOperations<ServiceConfig> helper = new WelsaRaFileOperations<ServiceConfig>();
            // The file name matches the one GetServiceSettings looks for, but the directory comes
            // from the caller, and any existing file is replaced.
            helper.WriteToFile(settings, Path.Combine(path, serviceName + ".cfg"));
        }
    }
}
