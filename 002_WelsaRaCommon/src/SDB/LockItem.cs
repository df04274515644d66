/*
 * Holds a lock record whose Name depends on its status: LockName while locked, LockID while
 * pending. This matches SDBLock, which deletes locked records by LockName and pending ones by
 * LockID.
 */
using System;

using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;

namespace WelsaRa.Common.SDB
{
    public class LockItem : WelsaRaItem
    {
        public string LockID { get; set; }
        public string LockName { get; set; }

        public DateTime LockTime { get; set; }

        public LockStatus LockStatus { get; set; }

        public override void SetName()
        {
            // Any other status leaves Name unchanged.
            switch (LockStatus)
            { 
                case LockStatus.locked:
                    Name = LockName;
                    break;
                case LockStatus.pending:
                    Name = LockID;
                    break;
            }
        }
    
    }
}
