using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;
using WelsaRa.Common.Utilities;
using WelsaRa.Model;
using Xunit;

namespace WelsaRa.Tests
{
    public class LocalJobsTests : TestSetup
    {
        /// <summary>
        /// Counts how many packages run at once. The static counters are shared by every Square.
        /// The 50 ms sleep keeps packages running long enough to overlap.
        /// </summary>
        private class Square : WorkPackage<int>
        {
            public int Value;
            public static int Running;
            public static int MostRunning;

            protected override int StartWork()
            {
                int running = Interlocked.Increment(ref Running);
                // Reading and raising the peak is two steps, so it is locked.
                lock (typeof(Square)) MostRunning = Math.Max(MostRunning, running);
                Thread.Sleep(50);
                Interlocked.Decrement(ref Running);
                return Value * Value;
            }
        }

        /// <summary>
        /// Loops until its worker raises the stop flag; Started lets the test wait until the
        /// package is on a thread.
        /// </summary>
        private class UntilStopped : WorkPackage<int>
        {
            public bool Started;
            protected override int StartWork()
            {
                Started = true;
                while (!IsStop()) Thread.Sleep(10);
                return 1;
            }
        }

        [Fact]
        public void WorkerPoolRunsMorePackagesThanThreads()
        {
            // Three threads for ten packages, so packages must wait for a free thread.
            WorkerPool<int> pool = new WorkerPool<int>(3, "squares");
            List<int> ids = Enumerable.Range(1, 10).Select(n => pool.AddWork(new Square { Value = n })).ToList();
            pool.WaitToFinish(ids);
            Dictionary<int, int> results = pool.GetResults(ids);
            Assert.Equal(Enumerable.Range(1, 10).Select(n => n * n), ids.Select(id => results[id]));
            Assert.True(Square.MostRunning <= 3);
            // GetResults hands each result out once, so a second call finds none.
            Assert.Empty(pool.GetResults(ids));

            Assert.Equal(144, pool.AddWorkAndWait(new Square { Value = 12 }));
            // Taking every result while a synchronous add still runs leaves that add its wait.
            int waited = 0;
            Thread adder = new Thread(() => waited = pool.AddWorkAndWait(new Square { Value = 5 }));
            adder.Start();
            while (Square.Running == 0) Thread.Sleep(1);
            pool.GetResults();
            Assert.True(adder.Join(5000));
            // 25 is 5 squared, still delivered to AddWorkAndWait.
            Assert.Equal(25, waited);
            pool.AddWork(new Square { Value = 2 });
            pool.WaitToFinish();
            Assert.True(pool.IsWorkDone);
            Assert.Equal(0, pool.WorkingThreadsCount);
        }

        [Fact]
        public void WorkerThreadStopsItsPackageAndEnds()
        {
            // A single thread, so the package is on the only executing thread.
            WorkerPool<int> pool = new WorkerPool<int>(1, false, "stopping");
            UntilStopped package = new UntilStopped();
            pool.AddWork(package);
            DesktopTests.Until(() => package.Started ? package : null);
            // Slots with no running thread are listed as null.
            WorkerThread<int> thread = pool.GetExecutingThreads().Single(t => t != null);
            Assert.Same(package, thread.WorkPackage);

            pool.Stop();
            DesktopTests.Until(() => thread.IsStopped && pool.IsStopped ? thread : null);
            // A stopped pool no longer runs work; a synchronous add returns default(int), 0.
            Assert.Equal(default(int), pool.AddWorkAndWait(new Square { Value = 3 }));
        }

        private class Idle : WelsaRaThread
        {
            public int Runs;
            public Idle() : base("idle", 20) { }
            protected override void Run() { Runs++; }
            protected override void EndRun() { }
        }

        [Fact]
        public void ThreadPoolHandsOutAndTakesBackThreads()
        {
            WelsaRaThreadPool<WorkerThread<int>> pool = new WelsaRaThreadPool<WorkerThread<int>>(2, typeof(WorkerThread<int>), "handout");
            // Two threads in the pool, so a third request returns null.
            WorkerThread<int> first = pool.GetThread(), second = pool.GetThread();
            Assert.NotSame(first, second);
            Assert.Null(pool.GetThread());
            Assert.Equal(2, pool.RunningThreadsCount);
            pool.ReturnThread(first);
            // A returned thread is handed out again as the same instance.
            Assert.Same(first, pool.GetThread());
            pool.Stop();

            Idle idle = new Idle();
            DesktopTests.Until(() => idle.Runs > 2 ? idle : null);
            idle.Stop();
            DesktopTests.Until(() => idle.IsStopped ? idle : null);
        }

        public class Sample : WelsaRaItem
        {
            // A list first, so a CSV row starts with a quoted value.
            public List<string> Tags { get; set; }
            public string Text { get; set; }
            public int Count { get; set; }
            public long Big { get; set; }
            public double Ratio { get; set; }
            public DateTime When { get; set; }
            public YesNo Flag { get; set; }
            public List<int> Numbers { get; set; }
            public Dictionary<string, string> Pairs { get; set; }
            public List<KeyValuePair<string, string>> Ordered { get; set; }
            /// <summary>
            /// 300 parts of "part" + n + ";" come to 2290 characters.
            /// </summary>
            public WelsaRaString Long { get; set; }
        }

        private static Sample NewSample()
        {
            // Text holds a comma and quotes so that CSV escaping is exercised.
            return new Sample
            {
                Name = "sample-1",
                Text = "Hello, \"world\"",
                Count = 42,
                Big = 9876543210,
                Ratio = 0.25,
                When = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc),
                Flag = YesNo.yes,
                Tags = new List<string> { "rock", "jazz" },
                Numbers = new List<int> { 3, 1, 2 },
                Pairs = new Dictionary<string, string> { { "a", "1" }, { "b", "2" } },
                Ordered = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("k", "v") },
                Long = new WelsaRaString(string.Concat(Enumerable.Range(0, 300).Select(n => "part" + n + ";")))
            };
        }

        private static void AssertSame(Sample expected, Sample actual)
        {
            Assert.Equal(expected.Text, actual.Text);
            Assert.Equal(expected.Count, actual.Count);
            Assert.Equal(expected.Big, actual.Big);
            Assert.Equal(expected.Ratio, actual.Ratio);
            // The read value may not come back as Utc, so it is converted before comparing.
            Assert.Equal(expected.When, actual.When.ToUniversalTime());
            Assert.Equal(expected.Flag, actual.Flag);
            Assert.Equal(expected.Tags, actual.Tags);
            Assert.Equal(expected.Numbers, actual.Numbers);
            Assert.Equal(expected.Pairs, actual.Pairs);
            Assert.Equal(expected.Ordered, actual.Ordered);
            Assert.Equal(expected.Long.ToString(), actual.Long.ToString());
        }

        [Fact]
        public void ItemsSurviveDotAndCsvForms()
        {
            WelsaRaItemConvertor<Sample> convertor = new WelsaRaItemConvertor<Sample>();
            Sample sample = NewSample();

            AssertSame(sample, convertor.CreateWelsaRaItemFromContent(convertor.CreateContentFromWelsaRaItem(sample)));
            AssertSame(sample, convertor.CreateWelsaRaItemFromCSV(convertor.CreateCSVFromWelsaRaItem(sample)));

            Sample other = NewSample();
            // Backslashes in a second row check that escaping survives a list.
            other.Text = @"\\server\share";
            string csv = convertor.CreateCSVFromWelsaRaItem(new List<Sample> { sample, other });
            List<Sample> both = convertor.CreateWelsaRaItemsFromCSV(csv);
            AssertSame(sample, both[0]);
            Assert.Equal(@"\\server\share", both[1].Text);
            // A trailing newline adds no empty item.
            Assert.Equal(2, convertor.CreateWelsaRaItemsFromCSV(csv + Environment.NewLine).Count);
            Assert.Contains("Count", convertor.GetPropertyNames(sample));

            Assert.Equal("plain", WelsaRaItemConvertor<Sample>.Escape("plain"));
            // A comma gets a backslash and the value is quoted; quotes inside are doubled and the
            // value is wrapped.
            Assert.Equal("\"a\\,b\"", WelsaRaItemConvertor<Sample>.Escape("a,b"));
            Assert.Equal("\"say \"\"hi\"\"\"", WelsaRaItemConvertor<Sample>.Escape("say \"hi\""));
            // Unescape collapses doubled quotes but keeps the outer ones.
            Assert.Equal("\"say \"hi\"\"", WelsaRaItemConvertor<Sample>.Unescape("\"say \"\"hi\"\"\""));
            // Backslash escapes resolve: "\," becomes ',' and "\\" becomes '\'.
            Assert.Equal("a,b\\c", WelsaRaItemConvertor<Sample>.Unescape("a\\,b\\\\c"));
            // Content that gives the dictionary key "a" twice yields null, not an item.
            Assert.Null(convertor.CreateWelsaRaItemFromContent("Pairs..a|1...Pairs..a|2"));
        }

        [Fact]
        public void ItemFilesPlainAndEncrypted()
        {
            string folder = PlaylistAndQueueTests.NewFolder();
            WelsaRaFileOperations<Sample> files = new WelsaRaFileOperations<Sample>();

            Assert.True(files.WriteToFile(NewSample(), Path.Combine(folder, "one.txt")));
            AssertSame(NewSample(), files.ReadFromFile(Path.Combine(folder, "one.txt")));

            Sample other = NewSample();
            other.Count = 7;
            Assert.True(files.WriteToFile(new List<Sample> { NewSample(), other }, Path.Combine(folder, "list.txt")));
            Assert.Equal(new[] { 42, 7 }, files.ReadItemsFromFile(Path.Combine(folder, "list.txt")).Select(s => s.Count));

            string secret = Path.Combine(folder, "secret.bin");
            // With a pass phrase and salt the file is encrypted, so the plain text does not appear
            // in it.
            Assert.True(files.WriteToFile(NewSample(), secret, "pass phrase", "salty salt"));
            Assert.DoesNotContain("Hello", File.ReadAllText(secret));
            AssertSame(NewSample(), files.ReadFromFile(secret, "pass phrase", "salty salt"));
            // A wrong pass phrase or a missing file gives null rather than an exception.
            Assert.Null(files.ReadFromFile(secret, "wrong phrase", "salty salt"));
            Assert.Null(files.ReadFromFile(Path.Combine(folder, "missing.txt")));

            // A bare file name is written in the working folder.
            string bare = Unique("bare") + ".txt";
            Assert.True(files.WriteToFile(NewSample(), bare));
            AssertSame(NewSample(), files.ReadFromFile(bare));
            // Removed because it was written to the working folder, not the temporary one.
            File.Delete(bare);
        }

        [Fact]
        public void ServiceSettingsWrittenAndRead()
        {
            string name = Unique("service");
            // A name with no stored settings gets the defaults.
            ServiceConfig defaults = ServiceConfig.GetServiceSettings(name);
            Assert.Equal(20, defaults.MessageWorkPoolSize);
            Assert.Equal(YesNo.no, defaults.LogSDBMetrics);

            ServiceConfig settings = new ServiceConfig { MessageWorkPoolSize = 4, MaxMessageQueueSize = 8, LogSDBMetrics = YesNo.yes };
            ServiceConfig.WriteSDBSettings(settings, name, Environment.CurrentDirectory);
            ServiceConfig read = ServiceConfig.GetServiceSettings(name);
            Assert.Equal(4, read.MessageWorkPoolSize);
            Assert.Equal(8, read.MaxMessageQueueSize);
            Assert.Equal(YesNo.yes, read.LogSDBMetrics);
            // SDBWorkPoolSize was not set here and reads back as 100.
            Assert.Equal(100, read.SDBWorkPoolSize);
        }

        [Fact]
        public void EncryptionAndPasswords()
        {
            // Lowered first, so the upper or lower case of the hash string does not matter.
            Assert.Equal("5eb63bbbe01eeed093cb22bb8f5acdc3", Encryption.CalculateMD5Hash("hello world").ToLowerInvariant());
            Assert.Equal(Encryption.CalculateMD5Hash("hello world"), Encryption.CalculateMD5Hash(new MemoryStream(Encoding.UTF8.GetBytes("hello world"))));

            string cipher = Encryption.Encrypt("top secret", "pw", "salt value");
            Assert.NotEqual("top secret", cipher);
            Assert.Equal("top secret", Encryption.Decrypt(cipher, "pw", "salt value"));
            byte[] bytes = { 0, 1, 2, 250, 255 };
            // The byte round trip includes 0 and 255. The checks below show that one differing
            // byte and a differing length both compare false.
            Assert.True(Comparisons.CompareByteArrays(bytes, Encryption.Decrypt(Encryption.Encrypt(bytes, "pw", "salt value"), "pw", "salt value")));
            Assert.False(Comparisons.CompareByteArrays(bytes, new byte[] { 0, 1, 2, 250, 254 }));
            Assert.False(Comparisons.CompareByteArrays(bytes, new byte[] { 0, 1 }));

            Assert.Equal("adgjmpsvybehknqtwzcfilorux", PasswordAuthentication.GenerateKey("abcdefghijklmnopqrstuvwxyz", "123456"));
            // SaltPassword gives 20 bytes, and they differ when only the salt differs.
            Assert.Equal(20, PasswordAuthentication.SaltPassword("salt", "password").Length);
            Assert.False(Comparisons.CompareByteArrays(PasswordAuthentication.SaltPassword("salt", "password"), PasswordAuthentication.SaltPassword("pepper", "password")));
        }

        [Fact]
        public void AddressesAndFileNames()
        {
            Assert.True(EmailValidation.IsEmail("first.last@mail.example.com"));
            Assert.False(EmailValidation.IsEmail("no-at-sign.example.com"));
            Assert.True(EmailValidation.CheckEmailAddress("someone@example.com"));
            Assert.False(EmailValidation.CheckEmailAddress("not an address"));
            // Slashes and dots are stripped: "a/b..." becomes "ab".
            Assert.Equal("ab", FilePathValidation.StripInvalidCharacters("a/b..."));

            SharingInformation sharing = new SharingInformation { Location = "C:\\music\\a.mp3" };
            // Path keeps its trailing backslash; with no folder in Location, Path is empty.
            Assert.Equal("C:\\music\\", sharing.Path);
            Assert.Equal("a.mp3", sharing.FileName);
            sharing.Location = "song.mp3";
            Assert.Equal("song.mp3", sharing.FileName);
            Assert.Equal(string.Empty, sharing.Path);
        }

        [Fact]
        public void UtilityConversions()
        {
            // Covers an apostrophe, spaces, '+' and '%'. Either decode overload restores the path.
            foreach (string path in new[] { "C:\\Music\\It's a song.mp3", "/home/u/a b/c+d%e.flac" })
            {
                string encoded = Utility.EncodeFilePath(path);
                Assert.DoesNotContain(".", encoded);
                Assert.Equal(path, Utility.DecodeFilePath(encoded));
                Assert.Equal(path, Utility.DecodeFilePath(new WelsaRaString(encoded)));
            }
            Assert.Equal("YQ==", Utility.Base64Encode("a"));
            Assert.Equal("someone@example.com?>", Utility.Base64Decode(Utility.Base64Encode("someone@example.com?>")));
            // Plain Base64 of "???>>>" is "Pz8/Pj4+", so this shows the encoder avoids the '+'
            // character.
            Assert.DoesNotContain("+", Utility.Base64Encode("???>>>"));
            Assert.Equal("a b&c", Utility.UrlDecode(Utility.UrlEncode("a b&c")));
            // Each pair of hex digits is one character, 0x41 0x42 giving "AB"; a non-hex digit
            // throws ArgumentException.
            Assert.Equal("AB", Utility.ParseHex("4142"));
            Assert.Throws<ArgumentException>(() => Utility.ParseHex("4G"));
            Assert.Equal(1, Utility.GetWeekOfYear(new DateTime(2026, 1, 1)));
            // The top two by value, highest first: c (3), then a (2).
            Assert.Equal(new[] { "c", "a" }, Utility.FilterTopN(new Dictionary<string, int> { { "a", 2 }, { "b", 1 }, { "c", 3 } }, 2).Keys);

            List<int> bag = new List<int> { 1, 2, 3 };
            // The picked item is removed from the list, so three items become two.
            int picked = Utility.GetRandomItem(bag);
            Assert.DoesNotContain(picked, bag);
            Assert.Equal(2, bag.Count);

            // Only the first two parts count, "1.2.3" giving 1.2; empty or non-numeric text gives
            // 0.
            Assert.Equal(1.2f, Utility.ConvertVersionToFloat("1.2.3", "a@b.c", "d"));
            Assert.Equal(0f, Utility.ConvertVersionToFloat("", "a@b.c", "d"));
            Assert.Equal(0f, Utility.ConvertVersionToFloat("x.y", null, null));
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator, yet "1.5" still parses as 1.5. The
            // culture is restored in finally so later tests keep theirs.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal(1.5f, Utility.ConvertVersionToFloat("1.5", "a@b.c", "d"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void WebReaderAndExternalAddress()
        {
            // ListenerUrl is served by TestSetup and echoes the requested path.
            Assert.Equal("you asked for /page", WebReader.GetWebRequest(ListenerUrl + "page"));
            Assert.Equal("127.0.0.1", Utility.GetExternalIP());
        }

        [Fact]
        public void ItemNamesAreKept()
        {
            Sample sample = new Sample();
            // SetName assigns a GUID only once; a second call keeps it.
            sample.SetName();
            string first = sample.Name;
            Assert.True(Guid.TryParse(first, out _));
            sample.SetName();
            Assert.Equal(first, sample.Name);

            DashboardUserItem user = new DashboardUserItem { Email = "owner@example.com" };
            user.SetName();
            // A DashboardUserItem is named by its Email, and SetName throws ArgumentNullException
            // when Email is null.
            Assert.Equal("owner@example.com", user.Name);
            Assert.Throws<ArgumentNullException>(() => new DashboardUserItem().SetName());
        }
    }
}
