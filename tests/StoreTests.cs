using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using WelsaRa.Common;
using WelsaRa.Common.Enums;
using WelsaRa.Common.S3;
using WelsaRa.Common.SDB;
using Xunit;

namespace WelsaRa.Tests
{
    public class StoreTests : TestSetup
    {
        private static FactMetaDataItem Fact(string set, int facts, int minute)
        {
            // Each interval spans one hour; minute must be 0 to 59.
            return new FactMetaDataItem { FactSetName = set, NumberOfFacts = facts, StartOfInterval = new DateTime(2026, 1, 1, 10, minute, 0, DateTimeKind.Utc), EndOfInterval = new DateTime(2026, 1, 1, 11, minute, 0, DateTimeKind.Utc) };
        }

        [Fact]
        public void S3StoresAndReadsItemsSingleAndCombined()
        {
            FactS3<FactMetaDataItem> store = new FactS3<FactMetaDataItem>(Unique("s3"));
            List<FactMetaDataItem> items = new List<FactMetaDataItem> { Fact("a", 3, 1), Fact("b", 5, 2) };

            Assert.True(store.AddItems(items));
            List<FactMetaDataItem> read = store.GetItems(items.Select(i => i.Name).ToList());
            // Sorted so the check does not depend on the order items come back.
            Assert.Equal(new[] { 3, 5 }, read.Select(i => i.NumberOfFacts).OrderBy(n => n));
            Assert.Contains(read, i => i.Name == items[1].Name && i.FactSetName == "b" && i.EndOfInterval == items[1].EndOfInterval);

            Assert.True(store.AddCombinedItems(items, "both"));
            Assert.Equal(new[] { "a", "b" }, store.GetCombinedItems("both").Select(i => i.FactSetName));
            // Each listed name adds its items to the result, so the duplicate counts twice and the
            // missing name adds none: 2 + 2 + 0 = 4.
            Assert.Equal(4, store.GetCombinedItems(new List<string> { "both", "both", "missing" }).Count);

            // A missing key gives null rather than an exception.
            Assert.Null(store.GetItem("missing"));
        }

        [Fact]
        public void UrlGeneratorsSignKeyAndExpiry()
        {
            // Decoding first lets the key compare with its slashes unescaped; here the parts join
            // as "sub/dev/file-3".
            string v1 = HttpUtility.UrlDecode(new UrlGenerator().GenerateUrlForReadAccess(120, "sub", "dev", "file", 3));
            AssertSigned(v1, "welsara-files", "sub/dev/file-3", 120);

            UrlGeneratorV2 generator = new UrlGeneratorV2();
            AssertSigned(HttpUtility.UrlDecode(generator.GenerateUrlForReadAccess(60, "sub", "song.mp3")), "music-valvirio-files", "sub/song.mp3", 60);
            AssertSigned(HttpUtility.UrlDecode(generator.GenerateUrlForReadAccessWithBucketAndKey(30, "bucket", "a/b")), "bucket", "a/b", 30);
        }

        private static void AssertSigned(string url, string bucket, string key, long expiresIn)
        {
            // The anchored pattern also fixes the query order as Signature, Expires,
            // AWSAccessKeyId.
            Match match = Regex.Match(url, @"^http://([^/]+)/(.+)\?Signature=([^&]+)&Expires=(\d+)&AWSAccessKeyId=test-access-key$");
            Assert.True(match.Success, url);
            Assert.StartsWith(bucket + ".", match.Groups[1].Value);
            Assert.Equal(key, match.Groups[2].Value);
            long expires = long.Parse(match.Groups[4].Value);
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // Expires is absolute Unix seconds taken before now, so the gap is at most expiresIn;
            // the 5-second slack covers time spent signing and decoding.
            Assert.InRange(expires - now, expiresIn - 5, expiresIn);
        }

        [Fact]
        public void DomainKeepsItems()
        {
            LockDomain<LockItem> domain = new LockDomain<LockItem>();
            Assert.True(domain.CreateDomain());
            string name = Unique("lock");
            LockItem item = new LockItem { LockName = name, LockID = "first", LockStatus = LockStatus.locked, LockTime = DateTime.UtcNow };

            Assert.True(domain.AddAndReplaceItem(item));
            Assert.True(domain.ItemExists(name));
            Assert.Equal("first", domain.GetItem(name).LockID);
            // A lock without a name cannot be stored.
            Assert.False(domain.AddAndReplaceItem(new LockItem { LockID = "nameless", LockStatus = LockStatus.locked }));
            // Nor can an item go into a domain that was never created.
            Assert.False(new FactMetaDataDomain(Unique("missing")).AddAndReplaceItem(new FactMetaDataItem { FactSetName = "alpha", NumberOfFacts = 1 }));

            // A second value of the same attribute; deleting the first leaves only the second.
            Assert.True(domain.AddToExistingItem(new LockItem { Name = name, LockID = "second" }));
            // Only the "first" value is removed; other values of LockID stay.
            domain.DeleteAttribute(new LockItem { Name = name }, "LockID", "first");
            Assert.Equal("second", domain.GetItem(name).LockID);

            // The add is refused because the item already holds LockID, and the stored value stays
            // "second".
            Assert.False(domain.ConditionalAddItem(new LockItem { LockName = name, LockID = "third", LockStatus = LockStatus.locked }, "LockID"));
            Assert.Equal("second", domain.GetItem(name).LockID);

            domain.DeleteItem(name);
            Assert.False(domain.ItemExists(name));
            // With the item deleted the same conditional add succeeds.
            Assert.True(domain.ConditionalAddItem(new LockItem { LockName = name, LockID = "third", LockStatus = LockStatus.locked }, "LockID"));
            Assert.Equal("third", domain.GetItem(name).LockID);
        }
    }
}
