using System;
using System.Collections.Generic;
using System.IO;
using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;
using WelsaRa.Common.S3;
using WelsaRa.Common.SDB;
using WelsaRa.Common.Utilities;
using WelsaRa.Model;
using WelsaRa.Queue;

namespace WelsaRa.Example
{
    /// <summary>
    /// A short tour of the libraries, run against the in-memory stand-ins in stubs/: keys, a domain
    /// query and a typed queue.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The libraries read their keys from keys.txt in the current folder; the stand-ins
            // ignore them, so these are made up.
            AwsKeysItem keys = new AwsKeysItem { ProductionKey = "example-key", ProductionSecretKey = "example-secret" };
            new WelsaRaFileOperations<AwsKeysItem>().WriteToFile(keys, Path.Combine(Environment.CurrentDirectory, "keys.txt"), "<passphrase>", "<salt>");
            LogException.s_useEventLog = false;
            SDBWorkPool.GetInstance().StartWorkPool();
            S3WorkPool.GetInstance().StartWorkPool();

            FactMetaDataDomain domain = new FactMetaDataDomain("example-facts");
            domain.CreateDomain();
            DateTime start = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            domain.AddAndReplaceItems(new List<FactMetaDataItem>
            {
                new FactMetaDataItem { FactSetName = "downloads", NumberOfFacts = 12, StartOfInterval = start, EndOfInterval = start.AddHours(1) },
                new FactMetaDataItem { FactSetName = "uploads", NumberOfFacts = 3, StartOfInterval = start, EndOfInterval = start.AddHours(1) },
                new FactMetaDataItem { FactSetName = "downloads", NumberOfFacts = 7, StartOfInterval = start.AddHours(1), EndOfInterval = start.AddHours(2) }
            });
            foreach (FactMetaDataItem item in domain.GetItemsMatching(new FactMetaDataItem { FactSetName = "downloads" }))
            {
                Console.WriteLine("domain item {0}: {1} facts", item.Name, item.NumberOfFacts);
            }

            ServerRequestQueue queue = new ServerRequestQueue("example-requests");
            queue.AddMessage(new ServerRequestItem
            {
                ServerRequestType = ServerRequestType.updatePreferencesRequest,
                DeviceID = "device-1",
                iTunesPath = new WelsaRaString(Utility.EncodeFilePath(@"C:\Music\iTunes\iTunes Music Library.xml"))
            });
            foreach (ServerRequestItem request in queue.GetMessages())
            {
                Console.WriteLine("queue message {0}: {1} from {2} for {3}", request.Name, request.ServerRequestType, request.DeviceID, Utility.DecodeFilePath(request.iTunesPath));
                queue.DeleteMessage(request);
            }

            // The pools and the statistics thread are foreground threads; stop them to end.
            SDBWorkPool.GetInstance().StopWorkPool();
            S3WorkPool.GetInstance().StopWorkPool();
            MachineTimeCalculator.GetInstance().Stop();
        }
    }
}
