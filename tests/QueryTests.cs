using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using WelsaRa.Common;
using WelsaRa.Common.Enums;
using WelsaRa.Common.S3;
using WelsaRa.Common.SDB;
using Xunit;

namespace WelsaRa.Tests
{
    public class QueryTests : TestSetup
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        private static FactMetaDataItem Fact(string set, int facts, int day)
        {
            return new FactMetaDataItem { FactSetName = set, NumberOfFacts = facts, StartOfInterval = Day.AddDays(day), EndOfInterval = Day.AddDays(day).AddHours(1) };
        }

        private static FactMetaDataDomain Filled(params FactMetaDataItem[] items)
        {
            FactMetaDataDomain domain = new FactMetaDataDomain(Unique("query"));
            Assert.True(domain.CreateDomain());
            Assert.True(domain.AddAndReplaceItems(items.ToList()));
            return domain;
        }

        private static int[] Facts(List<FactMetaDataItem> items)
        {
            return items.Select(i => i.NumberOfFacts).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void MatchingAndWholeDomain()
        {
            FactMetaDataDomain domain = Filled(Fact("alpha", 1, 1), Fact("beta", 2, 2), Fact("alpha", 3, 3));

            Assert.Equal(new[] { 1, 3 }, Facts(domain.GetItemsMatching(new FactMetaDataItem { FactSetName = "alpha" })));
            Assert.Equal(new[] { 3 }, Facts(domain.GetItemsMatching(new FactMetaDataItem { FactSetName = "alpha", NumberOfFacts = 3 })));
            Assert.Equal(new[] { 1, 2, 3 }, Facts(domain.GetAllItems()));
            Assert.Equal(3, domain.GetCount());
            Assert.Equal(2, domain.GetCount(new FactMetaDataItem { FactSetName = "alpha" }));

            // An attribute with several values matches on any of them.
            FactMetaDataItem second = Fact("gamma", 2, 2);
            second.Name = domain.GetItemsMatching(new FactMetaDataItem { NumberOfFacts = 2 })[0].Name;
            Assert.True(domain.AddToExistingItem(second));
            Assert.Equal(new[] { 2 }, Facts(domain.GetItemsMatching(new FactMetaDataItem { FactSetName = "gamma" })));
            Assert.Equal(new[] { 2 }, Facts(domain.GetItemsMatching(new FactMetaDataItem { FactSetName = "beta" })));
        }

        [Fact]
        public void DateRangesCompareAsText()
        {
            FactMetaDataDomain domain = Filled(Fact("a", 1, 1), Fact("a", 2, 2), Fact("b", 3, 3), Fact("a", 4, 12));

            Assert.Equal(new[] { 2, 3, 4 }, Facts(domain.GetItemsGreaterThen("StartOfInterval", Day.AddDays(2))));
            Assert.Equal(new[] { 2, 4 }, domain.GetItemsGreaterThen("StartOfInterval", Day.AddDays(2), new FactMetaDataItem { FactSetName = "a" }, true).Select(i => i.NumberOfFacts));
            Assert.Equal(new[] { 1, 2 }, Facts(domain.GetItemsLessThen("StartOfInterval", Day.AddDays(2))));
            Assert.Equal(new[] { 2, 3 }, Facts(domain.GetItemsBetween("StartOfInterval", Day.AddDays(2), Day.AddDays(3), null, true)));
            Assert.Equal(new[] { 1, 2 }, Facts(domain.GetItemsBetween("StartOfInterval", "EndOfInterval", Day.AddDays(1), Day.AddDays(2).AddHours(1), null, true)));

            // Sorted results follow the property, not the item names.
            FactMetaDataItem late = Fact("s", 5, 5), early = Fact("s", 6, 1);
            late.Name = "a-late";
            early.Name = "b-early";
            FactMetaDataDomain named = Filled(late, early);
            Assert.Equal(new[] { 6, 5 }, named.GetItemsGreaterThen("StartOfInterval", Day, null, true).Select(i => i.NumberOfFacts));
            Assert.Equal(new[] { 6, 5 }, named.GetItemsLessThen("StartOfInterval", Day.AddDays(9), null, true, false).Select(i => i.NumberOfFacts));
            Assert.Equal(new[] { 6, 5 }, named.GetItemsBetween("StartOfInterval", Day, Day.AddDays(9), null, true).Select(i => i.NumberOfFacts));

            DateTime now = DateTime.UtcNow;
            Assert.Equal(4, domain.GetItemsModifiedAfter(now.AddMinutes(-5)).Count);
            Assert.Empty(domain.GetItemsModifiedBefore(now.AddMinutes(-5)));
            Assert.Equal(4, domain.GetItemsModifiedBetween(now.AddMinutes(-5), now.AddMinutes(5)).Count);
        }

        [Fact]
        public void TextPatternsNullsAndQuotes()
        {
            FactMetaDataDomain domain = Filled(Fact("night-owl", 1, 1), Fact("owl's nest", 2, 2), Fact("lark", 3, 3), Fact("", 4, 4));

            Assert.Equal(new[] { 2 }, Facts(domain.GetItemsStartingWith("FactSetName", "owl'")));
            Assert.Equal(new[] { 1 }, Facts(domain.GetItemsEndingWith("FactSetName", "owl")));
            Assert.Equal(new[] { 2 }, Facts(domain.GetItemsMatching(new FactMetaDataItem { FactSetName = "owl's nest" })));
            Assert.Equal(new[] { 4 }, Facts(domain.GetItemsWithNullProperty("FactSetName")));
            Assert.Equal(new[] { 1, 2, 3 }, Facts(domain.GetItemsWherePropertyIsNotNull("FactSetName")));
        }

        [Fact]
        public void ContainingSplitsLongValueLists()
        {
            FactMetaDataItem[] items = Enumerable.Range(1, 40).Select(n => Fact("c", n, n)).ToArray();
            FactMetaDataDomain domain = Filled(items);

            List<int> wanted = Enumerable.Range(5, 20).ToList();
            Assert.Equal(wanted.ToArray(), Facts(domain.GetItemsContaining("NumberOfFacts", wanted)));
        }

        [Fact]
        public void PagesFollowNextTokens()
        {
            FactMetaDataItem[] items = Enumerable.Range(1, 8).Select(n => Fact("p", n, n)).ToArray();
            FactMetaDataDomain domain = Filled(items);
            FactMetaDataItem query = new FactMetaDataItem { FactSetName = "p" };

            List<KeyValuePair<string, string>> tokens = domain.GetNextTokens(query, 3);
            Assert.Equal(3, tokens.Count);
            Assert.Equal(new[] { 3, 3, 2 }, tokens.Select(t => domain.GetItemsMatchingWithToken(query, t, 3).Count));
            Assert.Equal(Enumerable.Range(1, 8).ToArray(), tokens.SelectMany(t => domain.GetItemsMatchingWithToken(query, t, 3)).Select(i => i.NumberOfFacts).OrderBy(n => n));
            Assert.Equal(8, domain.GetItemsMatchingIncr(query, null, false, 3).Count);
            Assert.Equal(8, domain.GetItemsMatchingIncr(query).Count);
            // A page that ends exactly at the last item gives no token for an empty page.
            Assert.Equal(2, domain.GetNextTokens(query, 4).Count);
        }

        private class ShardedFacts : WelsaRaDomain<FactMetaDataItem>
        {
            public ShardedFacts(string name) : base(name, new List<string> { "east", "west" }) { }

            public override string GetShardedDomain(FactMetaDataItem item)
            {
                return item != null && (item.FactSetName == "east" || item.FactSetName == "west") ? item.FactSetName : string.Empty;
            }
        }

        [Fact]
        public void ShardedDomainSpreadsItems()
        {
            string name = Unique("shard");
            ShardedFacts domain = new ShardedFacts(name);
            FactMetaDataDomain root = new FactMetaDataDomain(name);
            FactMetaDataDomain east = new FactMetaDataDomain(name + "-east");
            Assert.True(domain.CreateDomain());
            Assert.True(root.CreateDomain());
            Assert.True(domain.AddAndReplaceItems(new List<FactMetaDataItem> { Fact("east", 1, 1), Fact("west", 2, 2), Fact("east", 3, 3), Fact("other", 4, 4) }));

            Assert.Equal(new[] { 1, 3 }, Facts(east.GetAllItems()));
            Assert.Equal(new[] { 4 }, Facts(root.GetAllItems()));
            Assert.Equal(new[] { 1, 2, 3 }, Facts(domain.GetItemsGreaterThen("StartOfInterval", Day)));
            Assert.Equal(new[] { 1, 3 }, Facts(domain.GetItemsMatching(new FactMetaDataItem { FactSetName = "east" })));
            Assert.Equal(3, domain.GetCount());
            // Date queries read every shard unless the like-item names one.
            Assert.Equal(new[] { 1, 2, 3 }, Facts(domain.GetItemsLessThen("StartOfInterval", Day.AddDays(9), null, false, true)));
            Assert.Equal(new[] { 1, 2, 3 }, Facts(domain.GetItemsBetween("StartOfInterval", Day, Day.AddDays(9), null, false)));
            Assert.Equal(new[] { 1, 2, 3 }, Facts(domain.GetItemsBetween("StartOfInterval", "EndOfInterval", Day, Day.AddDays(9), null, false)));
            Assert.Equal(new[] { 1, 3 }, Facts(domain.GetItemsLessThen("StartOfInterval", Day.AddDays(9), new FactMetaDataItem { FactSetName = "east" }, false, true)));
        }

        public class Tags : MultiItem<string>
        {
            private List<string> m_tags;
            public List<string> Tag { get { return m_tags; } set { m_tags = value; } }
            public override List<string> GetCollection() { return m_tags; }
            public override void SetCollection(List<string> collection) { m_tags = collection; }
            public override void CopyItem(MultiItem<string> itemToCopy) { Name = itemToCopy.Name; }
        }

        [Fact]
        public void MultiItemSpansSeveralItems()
        {
            MultiItemDomain<Tags, string> domain = new MultiItemDomain<Tags, string>(Unique("multi"));
            Assert.True(domain.CreateDomain());
            string name = Unique("tags");
            List<string> tags = Enumerable.Range(0, 250).Select(n => "tag" + n.ToString("000")).ToList();

            domain.AddMultiItem(new Tags { Name = name, Tag = tags.Take(180).ToList() });
            domain.AddMultiItem(new Tags { Name = name, Tag = tags.Skip(150).ToList() });
            Assert.NotNull(domain.GetItem(name + "-1"));
            Assert.Equal(tags, domain.GetMultiItem(name).GetCollection().OrderBy(t => t));

            domain.RemoveMultiItem(name, "tag010");
            domain.RemoveMultiItem(name, new List<string> { "tag020", "tag240" });
            Assert.Equal(tags.Except(new[] { "tag010", "tag020", "tag240" }), domain.GetMultiItem(name).GetCollection().OrderBy(t => t));
        }

        [Fact]
        public void LockPassesToTheWaiter()
        {
            Assert.True(new LockDomain<LockItem>().CreateDomain());
            Assert.True(new PendingLockDomain<LockItem>().CreateDomain());
            SDBLock<LockItem> sdbLock = new SDBLock<LockItem>();
            string name = Unique("resource");

            LockItem first = sdbLock.Acquire(new LockItem { LockName = name, LockID = "first" });
            Assert.Equal("first", first.LockID);
            Assert.Null(sdbLock.Acquire(new LockItem { LockName = name, LockID = "second" }));
            Assert.Equal("second", new PendingLockDomain<LockItem>().GetItem("second").LockID);

            LockItem next = sdbLock.Release(new LockItem { LockName = name, LockID = "first" });
            Assert.Equal("second", next.LockID);
            Assert.Equal("second", new LockDomain<LockItem>().GetItem(name).LockID);
            Assert.False(new PendingLockDomain<LockItem>().ItemExists("second"));

            Assert.Null(sdbLock.Release(new LockItem { LockName = name, LockID = "second" }));
            Assert.False(new LockDomain<LockItem>().ItemExists(name));
        }

        [Fact]
        public void MachineTimeIsWrittenToItsDomain()
        {
            MachineTimeDomain machineTime = new MachineTimeDomain();
            Assert.True(machineTime.CreateDomain());
            MachineTimeCalculator calculator = MachineTimeCalculator.GetInstance();
            FieldInfo nextLogTime = typeof(MachineTimeCalculator).GetField("m_nextLogTime", BindingFlags.NonPublic | BindingFlags.Instance);
            nextLogTime.SetValue(calculator, DateTime.MaxValue);
            calculator.CollectStats = true;
            // Statistics group a domain under its name up to the last dash.
            string domainName = Unique("timed").Replace("-", "");
            FactMetaDataDomain domain = new FactMetaDataDomain(domainName);
            domain.CreateDomain();
            // Box usage comes as dotted text whatever the culture of the threads that read it.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                domain.AddAndReplaceItem(Fact("t", 1, 1));
                domain.GetAllItems();
            }
            finally
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null;
            }
            // Box usage is in hours: 0.001 h is 3.6 s, kept in whole seconds.
            calculator.AddMachineTime(domainName, "DeleteItem", 0.001, 0, 0, 0, 0);

            // Writes are due every ten minutes, the first a minute after the calculator starts; bring
            // the next one forward.
            nextLogTime.SetValue(calculator, DateTime.Now);
            calculator.Start();
            MachineTimeItem written = null;
            for (int i = 0; i < 50 && written == null; i++)
            {
                Thread.Sleep(200);
                written = machineTime.GetItemsMatching(new MachineTimeItem { Domain = domainName }).FirstOrDefault();
            }
            calculator.CollectStats = false;

            Assert.NotNull(written);
            Assert.Equal(1, written.AddCount);
            Assert.Equal(0, written.Add);
            Assert.Equal(0, written.Select);
            Assert.Equal(1, written.SelectCount);
            Assert.Equal(3, written.Delete);
            Assert.True(written.LogInterval >= 0);
        }

        private class Downloads : FactStore<FactMetaDataItem>
        {
            public Downloads(string factType) : base(factType) { }
        }

        [Fact]
        public void FactStoreWritesAndReadsIntervals()
        {
            string factType = Unique("facts");
            Assert.True(new FactMetaDataDomain(factType).CreateDomain());
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            Downloads store = new Downloads(factType);
            store.AddFact(Fact("x", 1, 1));
            store.AddFact(Fact("y", 2, 2));
            Assert.Equal(2, store.NumberOfFacts);

            List<FactMetaDataItem> handed = null;
            store.WriteFactsEvent += (sender, e) => handed = e.Value;
            store.WriteStats();
            Assert.Equal(0, store.NumberOfFacts);
            Assert.Equal(2, handed.Count);

            Assert.Equal(new[] { 1, 2 }, Facts(store.GetFacts(start, DateTime.UtcNow.AddSeconds(1))));
            Assert.Empty(store.GetFacts(start.AddDays(-2), start.AddDays(-1)));
        }
    }
}
