/*
 * Fixes the domain name passed to the WelsaRaDomain base, for any lock item type.
 */
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using WelsaRa.Common.SDB;

namespace WelsaRa.Common.SDB {
    public class PendingLockDomain<TLockItem> : WelsaRaDomain<TLockItem> where TLockItem : LockItem, new() {
        public PendingLockDomain() : base("MWMPendingLock") {
        }
    }
}
