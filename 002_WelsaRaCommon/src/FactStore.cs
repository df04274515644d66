using System;
using System.Collections.Generic;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.SDB;

namespace WelsaRa.Common
{
    /// <summary>
    /// A helper object that is used by the various loggers. Any logger that produces fact data can use the fact store to log the facts in a consistent way.
    /// 
    /// The targets for the facts are:
    ///     Facts are written to SDB based on the domain rules from the FactMetaDataDomain
    ///     Facts are stored on disk as A PM item with the name of the interval (end time). Facts are uploaded to S3, and the last link in the S3 key is
    ///         then logged in the SDB fact tables
    /// 
    /// This class is also a provider of events that the containing logger needs to implement. The event is defined in this class, 
    /// because the logger may need to write other data prior to the fact storage happening
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    public class FactStore<TItem>
        where TItem : WelsaRaItem, new()
    {
        #region Members

        /// <summary>
        /// Holds the fact bodies in S3, keyed by the metadata item name.
        /// </summary>
        private FactS3<TItem> m_factStore;
        /// <summary>
        /// SimpleDB index of intervals, used to find fact bodies by time range.
        /// </summary>
        private FactMetaDataDomain m_factMetaData;
        string m_factType;

        /// <summary>
        /// Guarded by m_lockData together with m_numberOfFacts and m_lastLogTime.
        /// </summary>
        private List<TItem> m_facts = new List<TItem>();
        /// <summary>
        /// Start of the first interval is when the store is created, not when the first fact
        /// arrives.
        /// </summary>
        private DateTime m_lastLogTime = DateTime.UtcNow;
        private object m_lockData = new object();
        /// <summary>
        /// Kept beside m_facts so NumberOfFacts can be read without taking the lock.
        /// </summary>
        private int m_numberOfFacts = 0;
        #endregion

        #region Properties
        
        /// <summary>
        /// Number of facts in the store
        /// </summary>
        public int NumberOfFacts
        {
            get 
            { 
                return m_numberOfFacts; 
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// This event exists so that the containing object can write its own facts along with the fact store.
        /// </summary>

        public event EventHandler<EventArgs<List<TItem>>> WriteFactsEvent;

        #endregion

        #region Construction and Lifecycle

        /// <summary>
        /// Protected, so only a subclass can create a store; one store handles one fact type.
        /// </summary>
        protected FactStore(string factType)
        {
            m_factMetaData = new FactMetaDataDomain(factType);
            m_factStore = new FactS3<TItem>(factType);
            m_factType = factType;
        }
        #endregion

        #region Public

        /// <summary>
        /// Retrieve the facts for the given interval as defined by a start and end time
        /// The facts can then be used to generate KPI that are represented as graphs
        /// </summary>
        /// <param name="startOfInterval"></param>
        /// <param name="endOfInterval"></param>
        /// <returns></returns>
        public List<TItem> GetFacts(DateTime startOfInterval, DateTime endOfInterval)
        {
            // Get the available item names for the fact and time period from the SDB metadata domain
            List<FactMetaDataItem> items = m_factMetaData.GetItemsBetween("StartOfInterval", "EndOfInterval", startOfInterval, endOfInterval, null, true);

            // With no matching metadata an empty list comes back rather than null, so callers need
            // no null check.
            if (items != null)
            {
                // Retrieve each item from the S3 store and return as a list
                List<String> factItemNames = new List<String>();
                items.ForEach(item => factItemNames.Add(item.Name));
                // Each metadata name is the S3 key that WriteStats used for that interval's facts.
                List<TItem> facts = m_factStore.GetCombinedItems(factItemNames);

                return facts;
            }
            else
                return new List<TItem>();
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Generates the facts from the event args that are passed in and also stores the data away into data store 
        /// </summary>
        /// <param name="fact">The fact that needs to be logged</param>
        public void AddFact(TItem fact)
        {
            // Store as a PM item but it doesn't actually get written there
            lock (m_lockData)
            {
                // The name is set when the fact is added, so each fact gets its identity at
                // arrival rather than at write time.
                fact.SetName();

                m_facts.Add(fact);
                m_numberOfFacts++;
            }
        }

        /// <summary>
        /// Writes the fact store
        /// </summary>
        public void WriteStats()
        {
            List<TItem> oldFacts = null;
            DateTime factStartIntervalTime;
            DateTime factEndIntervalTime;
            Int32 oldCount;

            // Swap the list and counters while holding the lock, then do the slow cloud writes
            // after releasing it, so AddFact is never blocked by the network. Facts added after
            // the swap belong to the next interval.
            lock (m_lockData)
            {
                factStartIntervalTime = m_lastLogTime;
                // Each interval ends where the next one begins, so consecutive intervals meet with
                // no gap. For example, calls at 10:00 and 10:05 give the interval 10:00 to 10:05.
                m_lastLogTime = DateTime.UtcNow;
                factEndIntervalTime = m_lastLogTime;
                oldCount = m_numberOfFacts;
                m_numberOfFacts = 0;
                oldFacts = m_facts;
                m_facts = new List<TItem>();
            }

            FactMetaDataItem metaItem = new FactMetaDataItem();

            metaItem.StartOfInterval = factStartIntervalTime;
            metaItem.EndOfInterval = factEndIntervalTime;
            metaItem.NumberOfFacts = oldCount;
            metaItem.FactSetName = m_factType;
            // The name has to be set before the S3 write, because the S3 item is stored under
            // metaItem.Name.
            metaItem.SetName();


            // The S3 write is skipped for an empty interval, but the metadata row is still written
            // below, so intervals with zero facts still appear in SimpleDB with NumberOfFacts 0.
            if (oldCount > 0)
            {
                // write this as an item for download events                              
                m_factStore.AddCombinedItems(oldFacts, metaItem.Name);
            }

            // Replaces any existing item of the same name instead of adding a duplicate.
            m_factMetaData.AddAndReplaceItem(metaItem);

            // Allow the factStore client to do whatever they want
            if (WriteFactsEvent != null)
            {
                // Handlers get the swapped-out list, which may be empty; AddFact no longer writes
                // to it.
                WriteFactsEvent(this, new EventArgs<List<TItem>>(oldFacts));
            }
        }

        #endregion
    }
}
