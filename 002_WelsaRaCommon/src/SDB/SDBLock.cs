/*
 * Builds a named lock from two domains: m_lockDomain holds the current holder of each lock name,
 * and m_pendingLockDomain holds the waiters. Acquire tries a conditional add. On failure it
 * registers the caller as a waiter and tries once more. On success it yields to any waiter with an
 * earlier LockTime. Release passes the lock to the earliest waiter, or deletes it when nobody
 * waits. Both methods can return another requester's item, so callers compare LockID to learn who
 * holds the lock.
 */
using System;
using System.Collections.Generic;

using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SDB
{
    public class SDBLock<TLockItem> where TLockItem : LockItem, new()
    {
        private LockDomain<TLockItem> m_lockDomain = new LockDomain<TLockItem>();
        private PendingLockDomain<TLockItem> m_pendingLockDomain = new PendingLockDomain<TLockItem>();
        
        public SDBLock()
        {

        }

        /// <summary>
        /// Returns the item that now holds the lock, which may be an earlier waiter rather than
        /// lockItem. Returns null when the caller did not get the lock.
        /// </summary>
        public TLockItem Acquire(TLockItem lockItem)
        {
            bool locked = false;

            lockItem.LockStatus = Enums.LockStatus.locked;

            // A LockTime that is already set is kept, so a waiter that Release passes back through
            // Acquire keeps its place in the time order.
            if (lockItem.LockTime == DateTime.MinValue)
            {
              lockItem.LockTime = DateTime.UtcNow;
            }
                

            if (m_lockDomain.ConditionalAddItem(lockItem, "LockID"))
            {
                locked = true;
            }

            if (!locked)
            {
                string lockName = lockItem.LockName;

                // On failure the caller is written as a pending waiter under its LockID, then
                // tries the locked add once more. If that add succeeds, the pending record is
                // removed. If it fails, the record stays, so a later Release can pass the lock to
                // this caller.
                lockItem.LockStatus = Enums.LockStatus.pending;
                lockItem.SetName();
                m_pendingLockDomain.AddAndReplaceItem(lockItem);

                string lockId = lockItem.LockID;

                lockItem.LockStatus = Enums.LockStatus.locked;
                lockItem.SetName();

                if (m_lockDomain.ConditionalAddItem(lockItem, "LockID"))
                {
                    m_pendingLockDomain.DeleteItem(lockId);

                    locked = true;
                }

            }

            else if (locked)
            {
                // After a successful add, waiters on the same LockName with an earlier LockTime
                // come first. The caller is moved to pending. The first waiter returned is written
                // as the locked record, removed from pending and returned in the caller's place.
                TLockItem requestLock = new TLockItem();
                requestLock.LockName = lockItem.LockName;

                List<TLockItem> pendingItems = m_pendingLockDomain.GetItemsLessThen("LockTime", lockItem.LockTime, requestLock, true, true);

                if (pendingItems.Count > 0)
                {
                    lockItem.LockStatus = Enums.LockStatus.pending;
                    lockItem.SetName();
                    m_pendingLockDomain.AddAndReplaceItem(lockItem);

                    lockItem = pendingItems[0];

                    lockItem.LockStatus = Enums.LockStatus.locked;
                    lockItem.SetName();

                    m_lockDomain.AddAndReplaceItem(lockItem);

                    m_pendingLockDomain.DeleteItem(lockItem.LockID);
                }

            }

            if (locked)
            {
                return lockItem;
            }
            else
            {
                return default(TLockItem);
            }
        }

        /// <summary>
        /// Returns the new holder after passing the lock on, or null when the lock was freed and
        /// nobody was waiting.
        /// </summary>
        public TLockItem Release(TLockItem lockItem)
        {
            lockItem.LockStatus = Enums.LockStatus.locked;
            lockItem.SetName();

            TLockItem pendingLock = default(TLockItem);

            TLockItem request = new TLockItem();
            request.LockName = lockItem.LockName;

            List<TLockItem> pendingItems = m_pendingLockDomain.GetItemsMatching(request, true);

            // The caller's own pending records are deleted. Among the others the smallest LockTime
            // wins, so a waiter stamped 10:01 beats one stamped 10:02.
            pendingItems.ForEach(delegate(TLockItem item)
            {
                if (item.LockID.Equals(lockItem.LockID))
                {
                    m_pendingLockDomain.DeleteItem(item.LockID);
                }
                else
                {
                    if (pendingLock == null || pendingLock.LockTime > item.LockTime)
                    {
                        pendingLock = item;
                    }
                }
            });

            // With no waiter, the lock record is deleted and pending is read again, because a
            // waiter may have registered between the first read and the delete. Any such waiter is
            // passed through Acquire.
            if (pendingLock == null)
            {
                m_lockDomain.DeleteItem(lockItem.LockName);

                pendingItems = m_pendingLockDomain.GetItemsMatching(request, true);

                pendingItems.ForEach(delegate(TLockItem item)
                {
                    if (item.LockID.Equals(lockItem.LockID))
                    {
                        m_pendingLockDomain.DeleteItem(item.LockID);
                    }
                    else
                    {
                        if (pendingLock == null || pendingLock.LockTime > item.LockTime)
                        {
                            pendingLock = item;
                        }
                    }
                });

                if (pendingLock != null)
                {
                    // The waiter acquires under its own ID; the caller's item keeps the caller's.
                    TLockItem lockedItem =  this.Acquire(pendingLock);

                    if (lockedItem != null)
                    {
                        // If Acquire yielded to an even earlier waiter, that waiter becomes the
                        // result. A null from Acquire means nobody took the lock.
                        if (lockedItem.LockID.Equals(pendingLock.LockID))
                        {
                            m_pendingLockDomain.DeleteItem(pendingLock.LockID);
                        }
                        else
                        {
                            pendingLock = lockedItem;
                        }

                    }
                    else
                    {
                        pendingLock = default(TLockItem);
                    }
                }
            }
            else
            {
                // A waiter found on the first read is promoted directly. Its pending record is
                // removed, and it overwrites the locked record, which shares the same LockName
                // key.
                m_pendingLockDomain.DeleteItem(pendingLock.LockID);

                pendingLock.LockStatus = Enums.LockStatus.locked;
                pendingLock.SetName();

                m_lockDomain.AddAndReplaceItem(pendingLock);
            }

            // If the lock ended up under the caller's own LockID, its pending record is cleared
            // and Release runs again.
            if (pendingLock != null && pendingLock.LockID.Equals(lockItem.LockID))
            {
                m_pendingLockDomain.DeleteItem(pendingLock.LockID);

                return Release(lockItem);
            }
            else
            {
                return pendingLock;
            }

            
        }

    }
}
