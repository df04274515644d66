/*
 * Ties the generic SimpleDB domain access to the single fixed domain "MWMLock" for lock items.
 */
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;

namespace WelsaRa.Common.SDB
{
    public class LockDomain<TLockItem> : WelsaRaDomain<TLockItem> where TLockItem : LockItem, new()
    {
        public LockDomain() : base("MWMLock")
        {
        }
    }
}
