/*
 * Stores and reads typed items as CSV text in one S3 bucket, each under the key
 * "storeName/itemName". Every public call builds AddItem or GetItem work objects, submits them to
 * the process-wide pool from S3WorkPool, and either waits for a single result or waits on a batch
 * of work IDs and then collects the results. Conversion between items and CSV comes from the
 * WelsaRaItemConvertor base class. The query object and the pool are fetched once in the
 * constructor and shared by every work item this instance creates.
 */
using System.Collections.Generic;
using Affirma.ThreeSharp;
using Affirma.ThreeSharp.Model;
using Affirma.ThreeSharp.Query;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Utilities;
using System.Net;

namespace WelsaRa.Common.S3
{
    public abstract class WelsaRaS3<TItem> : WelsaRaItemConvertor<TItem> where TItem : WelsaRaItem, new()
    {
        #region Fields
        private string m_storeName;
        private string m_bucketName;
        /// <summary>
        /// One query object is passed to every work item; it is sized from the pool so that it can
        /// serve that many concurrent requests.
        /// </summary>
        private ThreeSharpQuery m_threeSharperQuery = null;
        /// <summary>
        /// The pool is a shared singleton, so work from other instances runs in the same pool as
        /// this one.
        /// </summary>
        private WorkerPool<Response> m_workPool = null;
        #endregion

        #region Constructors
        public WelsaRaS3(string bucketName, string storeName)
        {
            m_storeName = storeName;
            m_bucketName = bucketName;
            m_threeSharperQuery = Utility.GetThreeSharper(S3WorkPool.GetInstance().GetPoolSize());
            m_workPool = S3WorkPool.GetInstance().GetWorkPool();
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Add items to the S3
        /// </summary>
        /// <param name="items">List of WelsaRaItems</param>
        /// <returns>True if all items were added, false if any failed</returns>
        public bool AddItems(List<TItem> items)
        {
            List<int> workIDs = new List<int>();
            items.ForEach(delegate(TItem item)
            {
                // An item without a name gets one from SetName before its key is built, which also
                // changes the caller's object.
                if (string.IsNullOrEmpty(item.Name))
                {
                    item.SetName();
                }

                string stringToStore = this.CreateCSVFromWelsaRaItem(item);
                AddItem work = this.CreateAddItem(item.Name, stringToStore);
                // All uploads are queued before any wait, so they can run in parallel.
                workIDs.Add(m_workPool.AddWork(work));
            });
            
            m_workPool.WaitToFinish(workIDs);

            bool success = true;
            // A missing response counts as a failure, the same as a non-OK status. The loop stops
            // at the first failure, but every upload has already finished by then.
            foreach (KeyValuePair<int, Response> response in m_workPool.GetResults(workIDs))
            {
                if (response.Value == null || response.Value.StatusCode != HttpStatusCode.OK)
                {
                    success = false;
                    break;
                }
            }

            return success;
        }

        public bool AddCombinedItems(List<TItem> items, string itemName)
        {
            // The whole list is written as a single CSV object under itemName, so it must be read
            // back with GetCombinedItems.
            string stringToStore = this.CreateCSVFromWelsaRaItem(items);
            AddItem work = this.CreateAddItem(itemName, stringToStore);
            Response response = m_workPool.AddWorkAndWait(work);

            return response != null && response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Add one item to the S3.
        /// </summary>
        /// <param name="item">WelsaRaItem</param>
        /// <returns>True if item added, false otherwise</returns>
        public bool AddItem(TItem item)
        {
            if (string.IsNullOrEmpty(item.Name))
            {
                item.SetName();
            }

            string stringToStore = this.CreateCSVFromWelsaRaItem(item);
            AddItem work = this.CreateAddItem(item.Name, stringToStore);
            Response response = m_workPool.AddWorkAndWait(work);

            return response != null && response.StatusCode == HttpStatusCode.OK;
        }

        public TItem GetItem(string itemName)
        {
            // If no response comes back, the result is default(TItem), which is null for this
            // class-constrained type.
            TItem item = default(TItem);

            GetItem work = this.CreateGetItem(itemName);
            Response response = m_workPool.AddWorkAndWait(work);

            if (response != null)
            {
                item = this.CreateWelsaRaItemFromCSV(response.StringResponse);
                // The name comes from the requested key, not from the stored text.
                item.Name = itemName;
            }

            return item;
        }

        public List<TItem> GetItems(List<string> itemNames)
        {
            List<TItem> items = new List<TItem>();
            List<int> workIDs = new List<int>();
            itemNames.ForEach(delegate(string itemName)
            {
                GetItem work = this.CreateGetItem(itemName);
                workIDs.Add(m_workPool.AddWork(work));
            });

            m_workPool.WaitToFinish(workIDs);

            // Missing responses and failed conversions are skipped, so the list can be shorter
            // than itemNames. Its order follows GetResults, not the input list.
            foreach (KeyValuePair<int, Response> response in m_workPool.GetResults(workIDs))
            {
                if (response.Value != null)
                {
                    TItem item = this.CreateWelsaRaItemFromCSV(response.Value.StringResponse);

                    if (item != null)
                    {
                        // Unlike GetItem, the name here is assigned by SetName rather than taken
                        // from the requested key.
                        item.SetName();
                        items.Add(item);
                    }
                }
            }

            return items;
        }

        public List<TItem> GetCombinedItems(List<string> itemNames)
        {
            List<TItem> returnItems = new List<TItem>();
            List<int> workIDs = new List<int>();
            itemNames.ForEach(delegate(string itemName)
            {
                GetItem work = this.CreateGetItem(itemName);
                workIDs.Add(m_workPool.AddWork(work));
            });

            m_workPool.WaitToFinish(workIDs);

            // Each object may hold many items; all of them are concatenated into one flat list.
            foreach (KeyValuePair<int, Response> response in m_workPool.GetResults(workIDs))
            {
                if (response.Value != null)
                {
                    List<TItem> items = this.CreateWelsaRaItemsFromCSV(response.Value.StringResponse);
                    if (items != null)
                    {
                        returnItems.AddRange(items);
                    }
                }
            }

            return returnItems;
        }

        public List<TItem> GetCombinedItems(string itemName)
        {
            List<TItem> returnItems = new List<TItem>();

            GetItem work = this.CreateGetItem(itemName);
            Response response = m_workPool.AddWorkAndWait(work);

            // Without a response the empty list is returned; otherwise the convertor's result
            // replaces it.
            if (response != null)
            {
                returnItems = this.CreateWelsaRaItemsFromCSV(response.StringResponse);
            }

            return returnItems;
        }
        #endregion

        #region Private Functions
        private AddItem CreateAddItem(string itemName, string stringToStore)
        {
            AddItem addItem = new AddItem(m_threeSharperQuery, m_storeName);
            addItem.Bucket = m_bucketName;
            // For example, with store "daily" and item "a1" the key becomes "daily/a1"; GetItem
            // builds keys the same way, so the two must stay in step.
            addItem.Key = string.Format("{0}/{1}", m_storeName, itemName);
            addItem.StringToStore = stringToStore;

            return addItem;
        }

        private GetItem CreateGetItem(string itemName)
        {
            GetItem result = new GetItem(m_threeSharperQuery, m_storeName);
            result.Bucket = m_bucketName;
            result.Key = string.Format("{0}/{1}", m_storeName, itemName);

            return result;
        }
        #endregion
    }
}
