/*
 * Stores one logical item whose collection may outgrow a single record by spreading it over a
 * chain of records named base, base-1, base-2 and so on. Reads walk that chain until the first
 * name GetItem finds nothing for. AddMultiItem merges only the values not already stored into
 * chunks, then saves every touched chunk in one AddToExistingItems call and reruns itself if that
 * call fails. GetMultiItem reassembles the chunks into one object. The two RemoveMultiItem
 * overloads delete values from the chunks that hold them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;

using WelsaRa.Common.AWSAccess;

namespace WelsaRa.Common.SDB
{
    /// <summary>
    /// TMultiItem needs a parameterless constructor because fresh chunk, merge and delete objects
    /// are created with new TMultiItem().
    /// </summary>
    public class MultiItemDomain<TMultiItem, TCollection> : WelsaRaDomain<TMultiItem>
        where TMultiItem : MultiItem<TCollection>, new()
    {
        #region Construction
        //---------------------------------------------------------------------
        /// <summary>
        ///  use this constructor to use only the default shard
        /// </summary>
        /// <param name="domainName"></param>
        public MultiItemDomain(string domainName)
            :
                base(domainName)
        {
        }

        public MultiItemDomain(string domainName,
                               List<string> shardNames)
            :
                base(domainName,
                     shardNames)
        {
        }
        #endregion
        #region Public Methods
        //---------------------------------------------------------------------
        public void AddMultiItem(TMultiItem itemToAdd)
        {
            // Values already present anywhere in the chain are found with Contains, so by the
            // element type's equality, and are skipped. Duplicates inside itemToAdd's own
            // collection are not checked against each other. If every value already exists, the
            // loop never runs and an empty list goes to AddToExistingItems.
            bool itemsToAdd;
            int counter;
            string itemName;
            TMultiItem existingMultiItem;
            List<TMultiItem> itemsToSave = new List<TMultiItem>();
            List<TCollection> itemsToAddCollection;

            itemsToAdd = false;
            counter = 0;
            itemToAdd.SetName();
            // The base name is saved because itemToAdd.Name is rewritten to base-counter inside
            // the loop and must be restored before a retry.
            itemName = itemToAdd.Name;
            existingMultiItem = GetMultiItem(itemToAdd.Name);
            itemsToAddCollection = new List<TCollection>();
            if (existingMultiItem != null)
            {
                // if there is an existing multiitem, only add new items
                List<TCollection> existingCollection = existingMultiItem.GetCollection();

                itemToAdd.GetCollection().ForEach(item =>
                                    {
                                        if (!existingCollection.Contains(item))
                                        {
                                            itemsToAdd = true;
                                            itemsToAddCollection.Add(item);
                                        }
                                    });
            }
            else
            {
                // if there is no existing multiitem, add all items
                itemsToAdd = true;
                itemsToAddCollection.AddRange(itemToAdd.GetCollection());
            }

            // Example: chunk base holds 120 values and 100 new ones arrive. 200 - 120 leaves 80,
            // and 100 is not below 80, so 80 values go into base and 20 remain. The counter
            // becomes 1, base-1 does not exist, so a new chunk takes the last 20 and the loop
            // ends.
            while (itemsToAdd)
            {
                if(counter > 0)
                {
                    itemToAdd.Name = string.Format("{0}-{1}", itemName, counter);
                }

                // get item in the database that has less than 150 items
                TMultiItem existingItem = GetItem(itemToAdd, true);
                // A chunk already holding 150 or more values is skipped, not topped up, and the
                // values move on to the next name. Because an accepted chunk has under 150 values,
                // itemsLeftInItem is always above 50.
                if ((existingItem == null || existingItem.GetCollection().Count < 150))
                {
                    // if there is no item, create a new item to add attributes into
                    if (existingItem == null)
                    {
                        // A missing chunk is built from itemToAdd via CopyItem and given the
                        // suffixed name, so new chunks fill the first missing indexes the reads
                        // will reach.
                        existingItem = new TMultiItem();
                        existingItem.CopyItem(itemToAdd);
                        if (counter > 0)
                        {
                            existingItem.Name = string.Format("{0}-{1}", itemName, counter);
                        }
                    }

                    // calculate the number of items we can add before we reach 200
                    // this is the max number of attributes allowed per item
                    int itemsLeftInItem;
                    itemsLeftInItem = 200 - existingItem.GetCollection().Count;

                    // if all of them fit, add all
                    if (itemsToAddCollection.Count < itemsLeftInItem)
                    {
                        existingItem.GetCollection().AddRange(itemsToAddCollection);
                        itemsToAddCollection.Clear();
                    }
                    else // if adding all will be over 200, add part of it
                    {
                        if(itemsLeftInItem > 0)
                        {
                            existingItem.GetCollection().AddRange(itemsToAddCollection.GetRange(0, itemsLeftInItem));
                            itemsToAddCollection.RemoveRange(0, itemsLeftInItem); 
                        }
                    }

                    // The whole chunk, with its old and new values, is queued. Nothing is written
                    // until the loop ends.
                    itemsToSave.Add(existingItem);
                }
                // if one item is not enough, create another item
                if(itemsToAddCollection.Count > 0)
                {
                    counter++;
                }
                else
                {
                    itemsToAdd = false;
                }
            }

            // save all items at the same time so we don't save some and then hit an error on another
            if(!AddToExistingItems(itemsToSave))
            {
                itemToAdd.Name = itemName;
                AddMultiItem(itemToAdd);
            }
        }
        //---------------------------------------------------------------------
        public TMultiItem GetMultiItem(string itemNameToGet)
        {
            // The walk stops at the first missing name, so a chunk after a gap is never read. For
            // example, with base and base-2 stored but no base-1, only base's values are returned.
            string itemName;
            bool moreResults = true;
            int counter = 0;
            List<TCollection> collection = new List<TCollection>();
            TMultiItem item = null;
            TMultiItem firstItem = null;

            itemName = itemNameToGet;
            while(moreResults)
            {
                // something like OIT-23341341-2 will be OIT-23341341 be the first item and not
                // have a '-2' on the end of it.  so don't modify it the first time through
                if(counter > 0)
                {
                    itemNameToGet = string.Format("{0}-{1}", itemName, counter);
                }
                item = GetItem(itemNameToGet, true);
                if(firstItem == null)
                {
                    firstItem = item;
                }

                if (item == null)
                {
                    moreResults = false;
                }
                else
                {
                    collection.AddRange(item.GetCollection());
                    counter++;
                }
            }

            TMultiItem itemToReturn = null;
            // Returns null both when no chunk exists and when every chunk's collection is empty.
            // Otherwise the result carries the unsuffixed name and the values concatenated in
            // chain order, and CopyItem then takes the remaining data from the first chunk.
            if (collection.Count > 0)
            {
                itemToReturn = new TMultiItem();
                itemToReturn.Name = itemName;
                itemToReturn.SetCollection(collection);
                itemToReturn.CopyItem(firstItem);
            }

            return itemToReturn;
        }
        //---------------------------------------------------------------------
        public void RemoveMultiItem(string itemNameToRemoveFrom,
                                    TCollection itemToRemoveFromCollection)
        {
            // The delete request holds only the one value. It is removed from the first chunk that
            // contains it; copies in later chunks stay. If no chunk holds the value, the walk ends
            // at the first missing name and nothing is deleted.
            TMultiItem itemToDelete = new TMultiItem();
            List<TCollection> collectionToDelete = new List<TCollection>();
            collectionToDelete.Add(itemToRemoveFromCollection);
            itemToDelete.SetCollection(collectionToDelete);
            int counter = 0;
            bool moreResults = true;
            List<string> itemNames;
            string itemNameToUse;

            itemNames = new List<string>();

            itemNameToUse = itemNameToRemoveFrom;
            while(moreResults)
            {
                TMultiItem currentItem;

                if(counter > 0)
                {
                    itemNameToUse = string.Format("{0}-{1}", itemNameToRemoveFrom, counter);
                }
                currentItem = GetItem(itemNameToUse, true);
                if(currentItem == null)
                {
                    moreResults = false;
                }
                else
                {
                    if (currentItem.GetCollection().Contains(itemToRemoveFromCollection))
                    {
                        itemToDelete.Name = itemNameToUse;
                        DeleteSingleAttribute(itemToDelete);
                        moreResults = false;
                    }
                    else
                    {
                        counter++;
                    }
                }
            }
        }
        //---------------------------------------------------------------------
        public void RemoveMultiItem(string itemNameToRemoveFrom,
                                    List<TCollection> itemsToRemoveFromCollection)
        {
            // Builds one delete request per chunk name, using the dictionary to reuse a chunk's
            // request and the list to keep chain order. A value present in several chunks is
            // removed from each, and a value listed twice is added to the request twice. Chunks
            // with no match get no DeleteAttributes call.
            List<TMultiItem> itemsToSave;
            Dictionary<string, TMultiItem> itemsByName;
            List<TMultiItem> itemsToDelete;

            itemsByName = new Dictionary<string, TMultiItem>();
            itemsToDelete = new List<TMultiItem>();

            // get all multiitem chunks
            itemsToSave = GetMultiItems(itemNameToRemoveFrom);
            // loop through all the items and collect the attributes to remove for each chunk
            itemsToSave.ForEach(item =>
            {
                itemsToRemoveFromCollection.ForEach(itemToRemove =>
                {
                    if (item.GetCollection().Contains(itemToRemove))
                    {
                        TMultiItem itemToRemoveFromCollection;
                        if (!itemsByName.TryGetValue(item.Name,
                                                     out itemToRemoveFromCollection))
                        {
                            itemToRemoveFromCollection = new TMultiItem();
                            itemToRemoveFromCollection.Name = item.Name;
                            itemsByName.Add(itemToRemoveFromCollection.Name,
                                            itemToRemoveFromCollection);
                            itemsToDelete.Add(itemToRemoveFromCollection);
                        }
                        itemToRemoveFromCollection.GetCollection().Add(itemToRemove);
                    }
                });
            });
            // delete all attributes from item chunks that we are deleting
            itemsToDelete.ForEach(attributesToDelete =>
            {
                DeleteAttributes(attributesToDelete);
            });
        }
        //---------------------------------------------------------------------

        #endregion

        #region Private Methods
        private List<TMultiItem> GetMultiItems(string itemName)
        {
            // Same chain walk as GetMultiItem but returns the chunk objects themselves, in order
            // and unmerged. The list is empty when the unsuffixed chunk is missing.
            int itemCounter = 0;
            bool moreResults = true;
            List<TMultiItem> multiItems = new List<TMultiItem>();
            string itemNameToUse = itemName;
            while (moreResults)
            {
                if(itemCounter > 0)
                {
                    itemNameToUse = string.Format("{0}-{1}", itemName, itemCounter);
                }
                TMultiItem item = GetItem(itemNameToUse, true);
                if (item == null)
                {
                    moreResults = false;
                }
                else
                {
                    multiItems.Add(item);
                    itemCounter++;
                }
            }

            return multiItems;
        }
        #endregion
    }
}
