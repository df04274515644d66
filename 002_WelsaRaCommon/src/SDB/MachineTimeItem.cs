/*
 * Holds numeric figures for a domain and a process name, covering six kinds of operation: add,
 * conditional add, batch add, get, select and delete. It also holds three totals and a log
 * interval. Every property reads or writes its own backing field directly, with no validation, no
 * locking and no value derived from another. Any sums or consistency between the figures have to
 * be kept by whoever sets them.
 */
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SDB
{
    /// <summary>
    /// Adds only storage to its base, with no constructor or methods. All fields start at zero or
    /// null until set, so an instance that is never filled reports zeros and a null Domain and
    /// ProcessName.
    /// </summary>
    public class MachineTimeItem : WelsaRaItem
    {
        /// <summary>
        /// Domain and process name are plain strings, and nothing here checks them for null or
        /// empty.
        /// </summary>
        private string m_domain;
        private string m_processName;
        /// <summary>
        /// Each operation group repeats the same five fields in the same order: a long named after
        /// the operation, a long count, a long actual time, a long queue time and an int retry
        /// counter. Only the naming ties the five fields of a group together; no code links them.
        /// </summary>
        private long m_add;
        private long m_addCount;
        private long m_addActualTime;
        private long m_addQueueTime;
        /// <summary>
        /// Retry counters are int while the other figures in each group are long. A retry counter
        /// therefore reaches its limit at int.MaxValue, long before the long fields beside it
        /// would. C# arithmetic is unchecked unless the caller uses a checked context.
        /// </summary>
        private int m_addRetries;
        private long m_conditionalAdd;
        private long m_conditionalAddCount;
        private long m_conditionalAddActualTime;
        private long m_conditionalAddQueueTime;
        private int m_conditionalAddRetries;
        private long m_batchAdd;
        private long m_batchAddCount;
        /// <summary>
        /// In the batch group the actual-time field omits the word Add that the group's other
        /// fields carry, and its property BatchActualTime follows the same spelling.
        /// </summary>
        private long m_batchActualTime;
        private long m_batchAddQueueTime;
        private int m_batchAddRetries;
        private long m_get;
        private long m_getCount;
        private long m_getActualTime;
        private long m_getQueueTime;
        private int m_getRetries;
        private long m_select;
        private long m_selectCount;
        private long m_selectActualTime;
        private long m_selectQueueTime;
        private int m_selectRetries;
        /// <summary>
        /// Only the select group has a sixth field, an int placed after its retry counter. No other
        /// operation has a matching field.
        /// </summary>
        private int m_selectNextToken;
        private long m_delete;
        private long m_deleteCount;
        private long m_deleteActualTime;
        private long m_deleteQueueTime;
        private int m_deleteRetries;
        /// <summary>
        /// The totals are separate fields, not computed sums. Nothing here adds the per-operation
        /// figures into them, so they agree with the groups only if the caller keeps them in step.
        /// </summary>
        private long m_total;
        private long m_totalCount;
        /// <summary>
        /// TotalRetries is long although each per-operation retry counter is int, so even all six
        /// counters at int.MaxValue can be summed into it without overflow.
        /// </summary>
        private long m_totalRetries;
        /// <summary>
        /// An int with no unit or bounds enforced here; zero and negative values are stored as
        /// given.
        /// </summary>
        private int m_logInterval;


        /// <summary>
        /// Each property is a pass-through: get returns exactly what the last set stored, and
        /// setting one property never changes another.
        /// </summary>
        public string Domain
        {
            get
            {
                return m_domain;
            }
            set
            {
                m_domain = value;
            }
        }
        public string ProcessName
        {
            get
            {
                return m_processName;
            }
            set
            {
                m_processName = value;
            }
        }
        /// <summary>
        /// The Add group runs from Add through AddRetries. The conditional add, batch add, get,
        /// select and delete groups follow in that order with the same shape.
        /// </summary>
        public long Add
        {
            get
            {
                return m_add;
            }
            set
            {
                m_add = value;
            }
        }
        public long AddCount
        {
            get
            {
                return m_addCount;
            }
            set
            {
                m_addCount = value;
            }
        }
        public long AddActualTime
        {
            get
            {
                return m_addActualTime;
            }
            set
            {
                m_addActualTime = value;
            }
        }
        public long AddQueueTime
        {
            get
            {
                return m_addQueueTime;
            }
            set
            {
                m_addQueueTime = value;
            }
        }
        /// <summary>
        /// Setting a retry property replaces the value rather than adding to it. A caller that
        /// counts retries must read, increment and write back, and with no lock around the field
        /// two threads doing this at once can lose an increment.
        /// </summary>
        public int AddRetries
        {
            get
            {
                return m_addRetries;
            }
            set
            {
                m_addRetries = value;
            }
        }
        public long ConditionalAdd
        {
            get
            {
                return m_conditionalAdd;
            }
            set
            {
                m_conditionalAdd = value;
            }
        }
        public long ConditionalAddCount
        {
            get
            {
                return m_conditionalAddCount;
            }
            set
            {
                m_conditionalAddCount = value;
            }
        }
        public long ConditionalAddActualTime
        {
            get
            {
                return m_conditionalAddActualTime;
            }
            set
            {
                m_conditionalAddActualTime = value;
            }
        }
        public long ConditionalAddQueueTime
        {
            get
            {
                return m_conditionalAddQueueTime;
            }
            set
            {
                m_conditionalAddQueueTime = value;
            }
        }
        public int ConditionalAddRetries
        {
            get
            {
                return m_conditionalAddRetries;
            }
            set
            {
                m_conditionalAddRetries = value;
            }
        }
        public long BatchAdd
        {
            get
            {
                return m_batchAdd;
            }
            set
            {
                m_batchAdd = value;
            }
        }
        public long BatchAddCount
        {
            get
            {
                return m_batchAddCount;
            }
            set
            {
                m_batchAddCount = value;
            }
        }
        /// <summary>
        /// This is the batch actual time, exposed as BatchActualTime rather than
        /// BatchAddActualTime. Code written by analogy with AddActualTime or GetActualTime has to
        /// use this spelling.
        /// </summary>
        public long BatchActualTime
        {
            get
            {
                return m_batchActualTime;
            }
            set
            {
                m_batchActualTime = value;
            }
        }
        public long BatchAddQueueTime
        {
            get
            {
                return m_batchAddQueueTime;
            }
            set
            {
                m_batchAddQueueTime = value;
            }
        }
        public int BatchAddRetries
        {
            get
            {
                return m_batchAddRetries;
            }
            set
            {
                m_batchAddRetries = value;
            }
        }
        public long Get
        {
            get
            {
                return m_get;
            }
            set
            {
                m_get = value;
            }
        }
        public long GetCount
        {
            get
            {
                return m_getCount;
            }
            set
            {
                m_getCount = value;
            }
        }
        public long GetActualTime
        {
            get
            {
                return m_getActualTime;
            }
            set
            {
                m_getActualTime = value;
            }
        }
        public long GetQueueTime
        {
            get
            {
                return m_getQueueTime;
            }
            set
            {
                m_getQueueTime = value;
            }
        }
        public int GetRetries
        {
            get
            {
                return m_getRetries;
            }
            set
            {
                m_getRetries = value;
            }
        }
        public long Select
        {
            get
            {
                return m_select;
            }
            set
            {
                m_select = value;
            }
        }
        public long SelectCount
        {
            get
            {
                return m_selectCount;
            }
            set
            {
                m_selectCount = value;
            }
        }
        public long SelectActualTime
        {
            get
            {
                return m_selectActualTime;
            }
            set
            {
                m_selectActualTime = value;
            }
        }
        public long SelectQueueTime
        {
            get
            {
                return m_selectQueueTime;
            }
            set
            {
                m_selectQueueTime = value;
            }
        }
        public int SelectRetries
        {
            get
            {
                return m_selectRetries;
            }
            set
            {
                m_selectRetries = value;
            }
        }
        /// <summary>
        /// This property belongs to the select group only; setting it leaves SelectRetries and the
        /// other select figures unchanged.
        /// </summary>
        public int SelectNextToken
        {
            get
            {
                return m_selectNextToken;
            }
            set
            {
                m_selectNextToken = value;
            }
        }
        public long Delete
        {
            get
            {
                return m_delete;
            }
            set
            {
                m_delete = value;
            }
        }
        public long DeleteCount
        {
            get
            {
                return m_deleteCount;
            }
            set
            {
                m_deleteCount = value;
            }
        }
        public long DeleteActualTime
        {
            get
            {
                return m_deleteActualTime;
            }
            set
            {
                m_deleteActualTime = value;
            }
        }
        public long DeleteQueueTime
        {
            get
            {
                return m_deleteQueueTime;
            }
            set
            {
                m_deleteQueueTime = value;
            }
        }
        public int DeleteRetries
        {
            get
            {
                return m_deleteRetries;
            }
            set
            {
                m_deleteRetries = value;
            }
        }
        /// <summary>
        /// Total, TotalCount and TotalRetries return only what was last assigned to them. A figure
        /// across all operations built from current per-operation values has to be summed by the
        /// caller.
        /// </summary>
        public long Total
        {
            get
            {
                return m_total;
            }
            set
            {
                m_total = value;
            }
        }
        public long TotalCount
        {
            get
            {
                return m_totalCount;
            }
            set
            {
                m_totalCount = value;
            }
        }
        public long TotalRetries
        {
            get
            {
                return m_totalRetries;
            }
            set
            {
                m_totalRetries = value;
            }
        }
        /// <summary>
        /// Stored and returned unchanged; this class never reads it.
        /// </summary>
        public int LogInterval
        {
            get
            {
                return m_logInterval;
            }
            set
            {
                m_logInterval = value;
            }
        }
    }
}
