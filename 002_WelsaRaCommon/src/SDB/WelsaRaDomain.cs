using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Amazon.SimpleDB;
using System.Reflection;
using Amazon.SimpleDB.Model;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Utilities;
using System.Diagnostics;
using System.Management;
using Attribute = Amazon.SimpleDB.Model.Attribute;

namespace WelsaRa.Common.SDB
{
    /// <summary>
    /// Abstracts all PV operations on SDB.
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    public abstract class WelsaRaDomain<TItem> : WelsaRaItemConvertor<TItem> where TItem : WelsaRaItem, new()
    {
        /// <summary>
        /// These are totals across the root domain or all its shards. The setters are internal so
        /// callers only read them.
        /// </summary>
        public class DomainMetaData
        {
            public Int32 ItemCount { get; internal set; }
            public Int32 AttributeNameCount { get; internal set; }
            public Int32 AttributeValueCount { get; internal set; }
        }

        /// <summary>
        /// Only referenced here; puts are sent one item per request.
        /// </summary>
        private const Int32 MAX_BATCH_PUT_ITEMS = 1;
        /// <summary>
        /// SimpleDB allows at most 256 attribute pairs per item. This constant stays below that
        /// limit.
        /// </summary>
        private const Int32 MAX_ATTRIBUTES = 255;               // Do not change AWS has a limit of 255 attributes an Item may have
        /// <summary>
        /// This is the maximum number of values per "or" select; see GetItemsContainingRequest.
        /// </summary>
        private const Int32 MAX_ATTRIBUTES_IN_SELECT = 15;

        private String m_eventSourceName;

        private static WorkerPool<Amazon.SimpleDB.Model.Response> m_simpleDBWorkPool = null;
        private readonly Boolean m_isSharded;
        private readonly List<String> m_shardNames;
        private AmazonSimpleDBClient m_simpleDBClient;
        private String m_domainName;
        protected String DomainName
        {
            get { return m_domainName; }
        }

        /// <summary>
        /// Determines if all domains required have already been created.
        /// </summary>
        public Boolean IsDomainCreated
        {
            get
            {
                // Every domain in the account is listed, then checked for each expected name.
                List<String> existingDomains = GetAllDomains();

                if (IsSharded)
                {
                    List<String> shardNames = GetShardedDomains();

                    // Check whether shards are created.
                    foreach (String shardName in shardNames)
                    {
                        // A single missing shard is enough to report the domain as not created.
                        if (!existingDomains.Contains(GetFullShardedDomainName(shardName)))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    if (!existingDomains.Contains(DomainName))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Max number of retries
        /// </summary>
        private Int32 m_maxRetries = 2;

        /// <summary>
        /// Constructs a WelsaRaDomain that represents a domain and all domains associated with the domain.
        /// </summary>
        /// <param name="domainName">The root domain name</param>
        /// <param name="isSharded">True if the domain should represent a sharded domain</param>
        /// <param name="shardNames">List of shards.</param>
        private WelsaRaDomain(String domainName, Boolean isSharded, List<String> shardNames)
        {
            // A sharded domain needs at least one shard, because every fan-out loop iterates
            // m_shardNames.
            if (isSharded && (shardNames == null || shardNames.Count == 0))
            {
                throw new ArgumentException("A sharded domain must has a list of shard names.");
            }

            m_isSharded = isSharded;
            // The caller's list is stored by reference, and it is also what GetShardedDomains
            // returns.
            m_shardNames = shardNames;

            AmazonSimpleDBConfig sdbConfig = new AmazonSimpleDBConfig();
            // SDK-level retries for throttling and transient errors. They happen before any
            // exception reaches the handlers in this class.
            sdbConfig.MaxErrorRetry = 10;
            AwsKeysItem awsKeys = AwsKeys.GetKeys();
            m_simpleDBClient = new AmazonSimpleDBClient(awsKeys.GetAwsKey(), awsKeys.GetAwsSecretKey(), sdbConfig);

            m_domainName = domainName;
            // This is the event source used for logging by this instance.
            m_eventSourceName = "PV-Domain-" + m_domainName;

            // The pool field is static, so every instance shares it and each constructor
            // overwrites it with the singleton's pool. When the pool is null, construction only
            // logs, and any later query would fail on it.
            m_simpleDBWorkPool = SDBWorkPool.GetInstance().GetWorkPool();
            if (m_simpleDBWorkPool == null)
            {
                WelsaRa.Common.Utilities.LogException.Log(String.Format("{0} - SDB workpool not initialized", m_domainName), m_eventSourceName);
            }
        }

        /// <summary>
        /// Constructs a WelsaRa domain that represents a domain
        /// </summary>
        /// <param name="domainName">The domain name</param>
        public WelsaRaDomain(String domainName) :
            this(domainName, false, null) { }

        /// <summary>
        /// Constructs a WelsaRa domain that represents a sharded domain
        /// </summary>
        /// <param name="domainName">The domain name</param>
        /// <param name="shardNames">List of shards.</param>
        public WelsaRaDomain(String domainName, List<String> shardNames) :
            this(domainName, true, shardNames) { }

        /// <summary>
        /// Use to retrieve a list of all required domain names. This does not check if the domains exist. For sharded
        /// domains this method will return the fully qualified shard names. For non sharded domains just the domain name
        /// will be returned.
        /// </summary>
        /// <returns></returns>
        public List<String> GetDomainNames()
        {
            List<String> domainNames = new List<String>();

            if (IsSharded)
            {
                List<String> shardNames = GetShardedDomains();
                foreach (String shardName in shardNames)
                {
                    domainNames.Add(GetFullShardedDomainName(shardName));
                }
            }
            else
            {
                domainNames.Add(DomainName);
            }

            return domainNames;
        }

        /// <summary>
        /// Will actually try to create the domain in the SDB environment, if the domain already exists
        /// this method returns true.
        /// </summary>
        /// <returns>True if succeeded in creating the domains.</returns>
        public Boolean CreateDomain()
        {
            Boolean result = true;
            try
            {
                if (IsSharded)
                {
                    // The existing domains are read once, so only missing shards are created.
                    List<String> existingDomains = GetAllDomains();

                    List<String> shardNames = GetShardedDomains();
                    shardNames.ForEach(domainShard =>
                        {
                            String domainName = GetFullShardedDomainName(domainShard);
                            if (!existingDomains.Contains(domainName))
                            {
                                CreateDomain(domainName);
                            }
                        });
                }
                else
                {
                    // Unsharded creation is not pre-checked; SimpleDB's CreateDomain is idempotent
                    // for an existing name.
                    CreateDomain(DomainName);
                }
            }
            catch (AmazonSimpleDBException)
            {
                // One failed shard creation stops the loop. Shards created before it remain.
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Does not delete any domain in the SDB environment.
        /// </summary>
        /// <returns>Always true.</returns>
        public Boolean DeleteDomain()
        {
            // This is deliberately a no-op that reports success; no domain is deleted.
            Boolean result = true;

            return result;
        }

        /// <summary>
        /// Retrieves the sum of the domain meta data for all domains
        /// </summary>
        /// <returns>DomainMetaData containing counts for all domains</returns>
        public DomainMetaData GetMetaDomainMetaData()
        {
            DomainMetaData metaData = new DomainMetaData();

            List<DomainMetadataResponse> responses = new List<DomainMetadataResponse>();
            if (IsSharded)
            {
                List<String> shardNames = GetShardedDomains();
                shardNames.ForEach(domainShard =>
                {
                    DomainMetadataResponse response = GetDomainMetadata(GetFullShardedDomainName(domainShard));
                    responses.Add(response);
                });
            }
            else
            {
                DomainMetadataResponse response = GetDomainMetadata(DomainName);
                responses.Add(response);
            }

            responses.ForEach(r =>
                {
                    // A response without a result adds nothing to the totals.
                    if (r.IsSetDomainMetadataResult())
                    {
                        // Counts from every shard are added together. Convert.ToInt32 throws once
                        // a value exceeds Int32.MaxValue.
                        metaData.ItemCount += Convert.ToInt32(r.DomainMetadataResult.ItemCount);
                        metaData.AttributeNameCount += Convert.ToInt32(r.DomainMetadataResult.AttributeNameCount);
                        metaData.AttributeValueCount += Convert.ToInt32(r.DomainMetadataResult.AttributeValueCount);
                    }
                });

            return metaData;
        }

        /// <summary>
        /// Gets all the Items in a domain.
        /// </summary>
        /// <returns>A list containing all of the items.</returns>
        public List<TItem> GetAllItems()
        {
            // A new TItem normally has no constraints set, so this selects the whole domain,
            // capped by the 1000-row limit of GetItemsMatching.
            return GetItemsMatching(new TItem());
        }

        /// <summary>
        /// Gets an Item by its ItemName.
        /// </summary>
        /// <param name="itemName">The ItemName of the desired Item.</param>
        /// <returns>The Item associated with the ItemName.</returns>
        public TItem GetItem(String itemName)
        {
            return GetItem(itemName, false);
        }

        /// <summary>
        /// Gets an Item by its ItemName.
        /// </summary>
        /// <param name="itemName">The ItemName of the desired Item.</param>
        /// <param name="consistentRead">Determins if a consistent read should be performed, setting this false may result in better performance but not complete results.</param>
        /// <returns>The Item associated with the ItemName.</returns>
        public TItem GetItem(String itemName, Boolean consistentRead)
        {
            TItem queryItem = new TItem() { Name = itemName };
            return GetItem(queryItem, consistentRead);
        }

        /// <summary>
        /// Gets the Items similar to the QueryItem.
        /// </summary>
        public TItem GetItem(TItem queryItem)
        {
            return GetItem(queryItem, false);
        }

        /// <summary>
        /// Gets an Item associated with the ItemName.
        /// </summary>
        /// <param name="queryItem">The queryItem representing what you want to return.</param>
        /// <param name="consistentRead">Determins if a consistent read should be performed, setting this false may result in better performance but not complete results.</param>
        /// <returns>The Item associated with the ItemName.</returns>
        public TItem GetItem(TItem queryItem, Boolean consistentRead)
        {
            TItem resultItem = null;

            List<GetItem> getWorkItems = GetWorkItems(queryItem, consistentRead);

            // Hanlde each of the work items.
            List<Int32> workIDs = new List<Int32>();
            // Every request for this name is queued before any wait, so with sharding all shards
            // are read in parallel.
            getWorkItems.ForEach(getItem => { workIDs.Add(m_simpleDBWorkPool.AddWork(getItem)); });

            m_simpleDBWorkPool.WaitToFinish(workIDs);

            Dictionary<Int32, Response> results = m_simpleDBWorkPool.GetResults(workIDs);
            foreach (var response in results)
            {
                // A null result means the work item produced no response, and it is skipped.
                if (response.Value == null)
                {
                    continue;
                }

                GetAttributesResponse attributeResponse = response.Value as GetAttributesResponse;
                // Responses without metadata are skipped instead of being converted.
                if (!attributeResponse.IsSetResponseMetadata())
                {
                    continue;
                }

                // When more than one shard returns the item, the one processed last is kept.
                TItem tempResultItem = CreateWelsaRaItemFromAttributes(attributeResponse.GetAttributesResult.Attribute);
                if (tempResultItem != null)
                {
                    resultItem = tempResultItem;
                    // The attribute list does not contain the item name, so the name is copied
                    // back from the query.
                    resultItem.Name = queryItem.Name;
                }
            }

            return resultItem;
        }

        /// <summary>
        /// Uses the Batch Attributes API to try and gets many Items by there ItemNames  pending AWS changing that method.
        /// **WARNING ON MERGED/SHARDED DOMAINS THIS METHOD ONLY RETURNS THE LAST ITEM READ FOR A GIVEN ITEM NAME***
        /// </summary>
        /// <param name="queryItems">The items representing what you want to return.</param>
        /// <param name="consistentRead">Determins if a consistent read should be performed, setting this false may result in better performance but not complete results.</param>
        /// <returns>The items representing the query item requested as long as they existed.</returns>
        public List<TItem> GetItems(List<TItem> queryItems, Boolean consistentRead)
        {
            // The result order follows the pool's result dictionary, not the order of queryItems.
            List<TItem> items = new List<TItem>();

            // Build the work to get.
            List<GetItem> getWorkItems = new List<GetItem>();
            Dictionary<Int32, GetItem> workIDtoWork = new Dictionary<Int32, GetItem>();
            queryItems.ForEach(queryItem =>
                {
                    getWorkItems.AddRange(GetWorkItems(queryItem, consistentRead));
                });

            // Handle all the work items
            List<Int32> workIDs = new List<Int32>();
            getWorkItems.ForEach(getItem =>
            {
                Int32 workID = m_simpleDBWorkPool.AddWork(getItem);
                workIDtoWork.Add(workID, getItem);
                workIDs.Add(workID);
            });

            m_simpleDBWorkPool.WaitToFinish(workIDs);

            Dictionary<Int32, Response> results = m_simpleDBWorkPool.GetResults(workIDs);
            foreach (var response in results)
            {
                if (response.Value == null)
                {
                    continue;
                }

                GetAttributesResponse attributeResponse = response.Value as GetAttributesResponse;
                if (!attributeResponse.IsSetResponseMetadata())
                {
                    continue;
                }

                TItem tempResultItem = CreateWelsaRaItemFromAttributes(attributeResponse.GetAttributesResult.Attribute);
                if (tempResultItem != null)
                {
                    // The name comes from the request that produced this response, because the
                    // returned attributes do not carry it.
                    tempResultItem.Name = workIDtoWork[response.Key].ItemName;
                    items.Add(tempResultItem);
                }
            }

            return items;
        }

        /// <summary>
        /// Uses the Batch Attributes API to try and gets many Items by there ItemNames pending AWS changing that method.
        /// **WARNING ON MERGED/SHARDED DOMAINS THIS METHOD ONLY RETURNS THE LAST ITEM READ FOR A GIVEN ITEM NAME***
        /// </summary>
        /// <param name="queryItems">The items representing what you want to return, includes the name.</param>
        public List<TItem> GetItems(List<TItem> items)
        {
            return GetItems(items, false);
        }

        /// <summary>
        /// Uses the Batch Attributes API to try and gets many Items by there ItemNames pending AWS changing that method.
        /// **WARNING ON MERGED/SHARDED DOMAINS THIS METHOD ONLY RETURNS THE LAST ITEM READ FOR A GIVEN ITEM NAME***
        /// </summary>
        /// <param name="itemNames"></param>
        public List<TItem> GetItems(List<String> itemNames)
        {
            List<TItem> queryItems = new List<TItem>();
            itemNames.ForEach(itemName =>
                {
                    TItem item = new TItem() { Name = itemName };
                    queryItems.Add(item);
                });

            // Names are read with eventual consistency, and names that do not exist are simply
            // missing from the result.
            return GetItems(queryItems, false);
        }

        /// <summary>
        /// Retrieves the Items that contain a property value that is greater then the specific date.
        /// </summary>
        /// <param name="propertyName">Name of the property to compare against the date.</param>
        /// <param name="date">The date to compare against.</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsGreaterThen(String propertyName, DateTime date)
        {
            return GetItemsGreaterThen(propertyName, date, default(TItem), false);
        }

        /// <summary>
        /// Retrieves the Items that contain a property value that is greater then the specific date.
        /// </summary>
        /// <param name="propertyName">Name of the property to compare against the date.</param>
        /// <param name="date">The date to compare against.</param>
        /// <param name="likeItem">An item used to add constraints to the query</param>
        /// <param name="sort">True causes the results to be sorted on the passed in propertyName</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsGreaterThen(String propertyName, DateTime date, TItem likeItem, Boolean sort)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                String shardName = GetShardedDomain(likeItem);

                // An empty shard name means the likeItem does not identify a shard, so every shard
                // is searched.
                if (String.IsNullOrEmpty(shardName))
                {
                    List<String> shards = GetShardedDomains();

                    // Handle each of the work items.
                    List<Int32> workIDs = new List<Int32>();
                    shards.ForEach(domainShard =>
                        {
                            // The per-shard selects are built with sort false, since each shard
                            // could order only its own rows. The merged list is sorted in memory
                            // below instead.
                            SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsGreaterThenRequest(GetFullShardedDomainName(domainShard), propertyName, date, likeItem, false), DomainName);
                            workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                        });

                    m_simpleDBWorkPool.WaitToFinish(workIDs);
                    items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));

                    // In-memory sort on the merged rows from all shards; one or zero rows need no
                    // sort.
                    if (sort && items.Count > 1)
                    {
                        items.Sort(new ItemSorter<TItem>(propertyName));
                    }
                }
                else
                {
                    // The items are only in one shard, we can get the results in a batch select.
                    SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsGreaterThenRequest(GetFullShardedDomainName(shardName), propertyName, date, likeItem, sort), DomainName);

                    // A single shard answers in one request, so there is nothing to merge or
                    // re-sort.
                    items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
                }
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsGreaterThenRequest(DomainName, propertyName, date, likeItem, sort), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }


        /// <summary>
        /// Retrieves the Items that contain a property value that is less then the specific date.
        /// </summary>
        /// <param name="propertyName">Name of the property to compare against the date.</param>
        /// <param name="date">The date to compare against.</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsLessThen(String propertyName, DateTime date, Boolean consistentRead)
        {
            return GetItemsLessThen(propertyName, date, default(TItem), false, consistentRead);
        }

        /// <summary>
        /// Retrieves the Items that contain a property value that is less then the specific date.
        /// </summary>
        /// <param name="propertyName">Name of the property to compare against the date.</param>
        /// <param name="date">The date to compare against.</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsLessThen(String propertyName, DateTime date)
        {
            return GetItemsLessThen(propertyName, date, default(TItem), false, false);
        }

        /// <summary>
        /// Retrieves the Items that contain a property value that is less then the specific date.
        /// </summary>
        /// <param name="propertyName">Name of the property to compare against the date.</param>
        /// <param name="date">The date to compare against.</param>
        /// <param name="likeItem">An item used to add constraints to the query</param>        
        /// <param name="sort">True causes the results to be sorted on the passed in propertyName</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsLessThen(String propertyName, DateTime date, TItem likeItem, Boolean sort, Boolean consistentRead)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                String shardName = GetShardedDomain(likeItem);
                if (!m_shardNames.Contains(shardName))
                {
                    List<String> shards = GetShardedDomains();

                    // Handle each of the work items.
                    List<Int32> workIDs = new List<Int32>();
                    shards.ForEach(domainShard =>
                    {
                        SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsLessThenRequest(GetFullShardedDomainName(domainShard), propertyName, date, likeItem, false, consistentRead), DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });

                    m_simpleDBWorkPool.WaitToFinish(workIDs);
                    items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));

                    if (sort && items.Count > 1)
                    {
                        items.Sort(new ItemSorter<TItem>(propertyName));
                    }
                }
                else
                {
                    SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsLessThenRequest(GetFullShardedDomainName(shardName), propertyName, date, likeItem, sort, consistentRead), DomainName);

                    items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
                }
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsLessThenRequest(DomainName, propertyName, date, likeItem, sort, consistentRead), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Retrieves the Items that contain a property value that is between the start and end date.
        /// </summary>
        /// <param name="propertyName">Name of the property to compare against the start date and end date.</param>
        /// <param name="startDate">The start date to compare against.</param>
        /// <param name="endDate">The end date to compare against.</param>
        /// <param name="likeItem">An item used to add constraints to the query</param>
        /// <param name="sort">True causes the results to be sorted on the passed in propertyName</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsBetween(String propertyName, DateTime startDate, DateTime endDate, TItem likeItem, Boolean sort)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                String shardName = GetShardedDomain(likeItem);
                if (!m_shardNames.Contains(shardName))
                {
                    List<String> shards = GetShardedDomains();

                    // Handle each of the work items.
                    List<Int32> workIDs = new List<Int32>();
                    shards.ForEach(domainShard =>
                        {
                            SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsBetweenRequest(GetFullShardedDomainName(domainShard), propertyName, startDate, endDate, likeItem, false), DomainName);
                            workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                        });

                    m_simpleDBWorkPool.WaitToFinish(workIDs);
                    items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));

                    if (sort && items.Count > 1)
                    {
                        items.Sort(new ItemSorter<TItem>(propertyName));
                    }
                }
                else
                {
                    // The items are only in one shard, we can get the results in a batch select.
                    SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsBetweenRequest(GetFullShardedDomainName(shardName), propertyName, startDate, endDate, likeItem, sort), DomainName);

                    items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
                }
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsBetweenRequest(DomainName, propertyName, startDate, endDate, likeItem, sort), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Retrieves the Items that contain a property value that is between the start and end date.
        /// </summary>
        /// <param name="startPropertyName">Name of the property to compare against the start date.</param>
        /// <param name="endPropertyName">Name of the property to compare against the end date.</param>
        /// <param name="startDate">The start date to compare against.</param>
        /// <param name="endDate">The end date to compare against.</param>
        /// <param name="likeItem">An item used to add constraints to the query</param>
        /// <param name="sort">True causes the results to be sorted on the passed in propertyName</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsBetween(String startPropertyName, String endPropertyName, DateTime startDate, DateTime endDate, TItem likeItem, Boolean sort)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                String shardName = GetShardedDomain(likeItem);
                if (!m_shardNames.Contains(shardName))
                {
                    List<String> shards = GetShardedDomains();

                    // Handle each of the work items.
                    List<Int32> workIDs = new List<Int32>();
                    shards.ForEach(domainShard =>
                        {
                            SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsBetweenRequest(GetFullShardedDomainName(domainShard), startPropertyName, endPropertyName, startDate, endDate, likeItem, false), DomainName);
                            workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                        });

                    m_simpleDBWorkPool.WaitToFinish(workIDs);
                    items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));

                    if (sort && items.Count > 1)
                    {
                        items.Sort(new ItemSorter<TItem>(startPropertyName));
                    }
                }
                else
                {
                    // The items are only in one shard, we can get the results in a batch select.
                    SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsBetweenRequest(GetFullShardedDomainName(shardName), startPropertyName, endPropertyName, startDate, endDate, likeItem, sort), DomainName);

                    items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
                }
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsBetweenRequest(DomainName, startPropertyName, endPropertyName, startDate, endDate, likeItem, sort), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Retrieves the items that contain a DateTimeModified that is greater then the passed in data.
        /// </summary>
        /// <param name="date">The date to compare to</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsModifiedAfter(DateTime date)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();

                // Handle each of the work items.
                List<Int32> workIDs = new List<Int32>();
                shards.ForEach(domainShard =>
                    {
                        SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsModifiedAfterRequest(GetFullShardedDomainName(domainShard), date), DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });

                m_simpleDBWorkPool.WaitToFinish(workIDs);
                items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsModifiedAfterRequest(DomainName, date), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Retrieves the items that contain a DateTimeModified that is less then the passed in data.
        /// </summary>
        /// <param name="date">The date to compare to</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsModifiedBefore(DateTime date)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();

                // Handle each of the work items.
                List<Int32> workIDs = new List<Int32>();
                shards.ForEach(domainShard =>
                    {
                        SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsModifiedBeforeRequest(GetFullShardedDomainName(domainShard), date), DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });

                m_simpleDBWorkPool.WaitToFinish(workIDs);
                items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsModifiedBeforeRequest(DomainName, date), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Retrieves the items that contain a DateTimeModified between the start and end date.
        /// </summary>
        /// <param name="startDate">The start date to compare to</param>
        /// <param name="endDate">The end date to compare to</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsModifiedBetween(DateTime startDate, DateTime endDate)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();

                // Handle each of the work items.
                List<Int32> workIDs = new List<Int32>();
                shards.ForEach(domainShard =>
                    {
                        SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsModifiedBetweenRequest(GetFullShardedDomainName(domainShard), startDate, endDate), DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });

                m_simpleDBWorkPool.WaitToFinish(workIDs);
                items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsModifiedBetweenRequest(DomainName, startDate, endDate), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Retrieves the Items that has a particular property with a null value.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public List<TItem> GetItemsWithNullProperty(String propertyName)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();

                // Handle each of the work items.
                List<Int32> workIDs = new List<Int32>();
                shards.ForEach(domainShard =>
                    {
                        SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsWithNullPropertyRequest(GetFullShardedDomainName(domainShard), propertyName), DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });

                m_simpleDBWorkPool.WaitToFinish(workIDs);
                items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsWithNullPropertyRequest(DomainName, propertyName), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
            
        }

        /// <summary>
        /// Returns those items where the specified property ends with the supplied value.
        /// </summary>
        /// <param name="propertyName">The property name of interest.</param>
        /// <param name="value">The "like" value that we are interested in, e.g. '%foo'.</param>
        /// <returns>A list of items where the item property ends with the supplied value.  
        /// e.g. propName = "foo" 
        /// value = "o" 
        /// 
        /// results in the query: "select * from `Domain` where propName like '%o'", list would contain item with "foo" as property value.
        /// Results are sorted by propertyName.
        /// </returns>
        public List<TItem> GetItemsEndingWith(String propertyName, String value)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();

                // Handle each of the work items.
                List<Int32> workIDs = new List<Int32>();
                shards.ForEach(domainShard =>
                    {
                        SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsEndingWithRequest(GetFullShardedDomainName(domainShard), propertyName, value), DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });

                m_simpleDBWorkPool.WaitToFinish(workIDs);
                items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));

                // Each shard's rows come back ordered by the query, but the concatenation is not.
                // Re-sorting restores one order across shards.
                if (items.Count > 1)
                {
                    items.Sort(new ItemSorter<TItem>(propertyName));
                }
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsEndingWithRequest(DomainName, propertyName, value), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;

            
        }

        /// <summary>
        /// Returns those items, where the specified property starts with the provided value.
        /// </summary>
        /// <param name="propertyName">The name of the property we are interested in.</param>
        /// <param name="value">The value that we want the property passed in to start with.</param>
        /// <returns>A list of items where the passed in propertyName starts with the given value.
        /// e.g. propName = "foo" 
        /// value = "f" 
        /// 
        /// results in the query: "select * from `Domain` where propName like 'f%'", list would contain item with "foo" as property value.
        /// Results are sorted by propertyName.
        /// </returns>
        public List<TItem> GetItemsStartingWith(String propertyName, String value)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();

                // Handle each of the work items.
                List<Int32> workIDs = new List<Int32>();
                shards.ForEach(domainShard =>
                    {
                        SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsStartingWithRequest(GetFullShardedDomainName(domainShard), propertyName, value), DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });

                m_simpleDBWorkPool.WaitToFinish(workIDs);
                items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));

                if (items.Count > 1)
                {
                    items.Sort(new ItemSorter<TItem>(propertyName));
                }
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectItems selectItem = new SelectItems(m_simpleDBClient, GetItemsStartingWithRequest(DomainName, propertyName, value), DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Returns the number of items that satisfy the parameters.
        /// </summary>
        /// <returns>The number of items</returns>
        public int GetCount()
        {
            // A new TItem adds no where clause, so this counts every item in the domain or all
            // shards.
            return GetCount(new TItem());
        }

        /// <summary>
        /// Returns the number of items that satisfy the parameters.
        /// </summary>
        /// <param name="item">The search parameters</param>
        /// <returns>The number of items</returns>
        public int GetCount(TItem item)
        {
            int count = 0;
            List<int> workIDs = new List<int>();

            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();
                shards.ForEach(domainShard =>
                {
                    SelectRequest selectRequest = new SelectRequest();
                    selectRequest.SelectExpression = BuildCountSelectExpression(GetFullShardedDomainName(domainShard), item);
                    SelectItems selectItem = new SelectItems(m_simpleDBClient, selectRequest, DomainName);
                    workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                });
            }
            else
            {
                SelectRequest selectRequest = new SelectRequest();
                selectRequest.SelectExpression = BuildCountSelectExpression(m_domainName, item);
                SelectItems selectItem = new SelectItems(m_simpleDBClient, selectRequest, DomainName);
                workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
            }

            m_simpleDBWorkPool.WaitToFinish(workIDs);
            // All count selects are queued first and then waited on together before summing.
            count = GlueCountResults(m_simpleDBWorkPool.GetResults(workIDs));

            return count;
        }
        
        /// <summary>
        /// Retrieves the items that contain at least one of the values.
        /// </summary>
        /// <typeparam name="TValueType">The Value Type</typeparam>
        /// <param name="attribtueName">The attribute name</param>
        /// <param name="values">The list of values.</param>
        /// <returns>Returns a populated list of items.</returns>
        public List<TItem> GetItemsContaining<TValueType>(String attributeName, IEnumerable<TValueType> values) 
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();

                // Handle each of the work items.
                List<Int32> workIDs = new List<Int32>();
                shards.ForEach(domainShard =>
                    {
                        List<SelectRequest> requests = GetItemsContainingRequest<TValueType>(GetFullShardedDomainName(domainShard), attributeName, values);

                        // It is possible to go over the limit of allowable OR's in a SQL Select for SimpleDB.
                        // This will cause SimpleDB to throw an exception, we break up requests into at most "MAX_ATTRIBUTES_IN_SELECT" parameter calls per request
                        requests.ForEach(request =>
                            {
                                SelectItems selectItem = new SelectItems(m_simpleDBClient, request, DomainName);
                                workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                            });
                    });

                m_simpleDBWorkPool.WaitToFinish(workIDs);
                items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));
            }
            else
            {
                // Build a series of request that meet the maximum number of values can be put into a select for simple db.
                List<int> workIDs = new List<int>();
                List<SelectRequest> requests = GetItemsContainingRequest<TValueType>(DomainName, attributeName, values);
                requests.ForEach(request =>
                    {
                        SelectItems selectItem = new SelectItems(m_simpleDBClient, request, DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });

                m_simpleDBWorkPool.WaitToFinish(workIDs);
                items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));
            }

            return items;
        }

        /// <summary>
        /// Retrieves all the items that have a particular property. MAX 1000 records are returned!!!
        /// </summary>
        /// <param name="propertyName">The property name that is not null.</param>
        /// <returns>Return a list of items.</returns>
        public List<TItem> GetItemsWherePropertyIsNotNull(TItem shardItem, String propertyName)
        {
            return GetItemsWherePropertyIsNotNull(shardItem, propertyName, false);
        }

        /// <summary>
        /// Retrieves all the items that have a particular property. MAX 1000 records are returned!!!
        /// </summary>
        /// <param name="propertyName">The property name that is not null.</param>
        /// <returns>Return a list of items.</returns>
        public List<TItem> GetItemsWherePropertyIsNotNull(String propertyName)
        {
            return GetItemsWherePropertyIsNotNull(default(TItem), propertyName, false);
        }

        /// <summary>
        /// Retrieves all the items that have a particular property. MAX 1000 records are returned!!!
        /// </summary>
        /// <param name="propertyName">The property name that is not null.</param>
        /// <param name="consistantRead">Determins if a conssitent read should be performed, setting this false may result in better performance but not complete results.</param>
        /// <returns>Return a list of items.</returns>
        public List<TItem> GetItemsWherePropertyIsNotNull(TItem shardItem, String propertyName, Boolean consistentRead)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                String shardName = string.Empty;

                if (shardItem != null)
                {
                    shardName = GetShardedDomain(shardItem);
                }

                // Only a shard name found in the configured list narrows the select to one domain.
                // With no shardItem the name stays empty, and the query fans out to every shard
                // unless the empty name is itself in the list.
                if (m_shardNames.Contains(shardName))
                {
                    SelectRequest selectRequest = new SelectRequest();
                    selectRequest.ConsistentRead = consistentRead;
                    selectRequest.SelectExpression = BuildSelectNotNullExpression(GetFullShardedDomainName(shardName), propertyName);
                    // A single select returns at most 1000 rows here. Larger results need
                    // GetItemsMatchingIncr or the token methods.
                    selectRequest.SelectExpression += " limit 1000";

                    SelectItems selectItem = new SelectItems(m_simpleDBClient, selectRequest, DomainName);

                    items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
                }
                else
                {
                    // Handle each shard
                    List<String> shards = GetShardedDomains();
                    List<Int32> workIDs = new List<Int32>();
                    shards.ForEach(domainShard =>
                        {
                            SelectRequest selectRequest = new SelectRequest();
                            selectRequest.ConsistentRead = consistentRead;
                            selectRequest.SelectExpression = BuildSelectNotNullExpression(GetFullShardedDomainName(domainShard), propertyName);
                            selectRequest.SelectExpression += " limit 1000";

                            SelectItems selectItem = new SelectItems(m_simpleDBClient, selectRequest, DomainName);
                            workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                        });

                    m_simpleDBWorkPool.WaitToFinish(workIDs);
                    items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));
                }
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectRequest selectRequest = new SelectRequest();
                selectRequest.SelectExpression = BuildSelectNotNullExpression(DomainName, propertyName);
                selectRequest.SelectExpression += " limit 1000";
                selectRequest.ConsistentRead = consistentRead;

                SelectItems selectItem = new SelectItems(m_simpleDBClient, selectRequest, DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Perform a select query against the domain.  Sorting is not supported.  The Attributes in the TItem Attribute will be 
        /// treated as anded elements in the query.
        /// </summary>
        /// <param name="item">The item is used to construct a select query.</param>
        /// <returns>A populated list with the results, or empty list if no results.</returns>
        public List<TItem> GetItemsMatching(TItem item)
        {
            return GetItemsMatching(item, default(TItem), false);
        }

        /// <summary>
        /// Perform a select query against the domain.  Sorting is not supported.  The Attributes in the TItem Attribute will be 
        /// treated as anded elements in the query.
        /// </summary>
        /// <param name="item">The item is used to construct a select query.</param>
        /// <returns>A populated list with the results, or empty list if no results.</returns>
        public List<TItem> GetItemsMatching(TItem item, TItem shardItem)
        {
            return GetItemsMatching(item, shardItem, false);
        }


        /// <summary>
        /// Perform a select query against the domain.  Sorting is not supported.  The Attributes in the TItem Attribute will be 
        /// treated as anded elements in the query.
        /// </summary>
        /// <param name="item">The item is used to construct a select query.</param>
        /// <returns>A populated list with the results, or empty list if no results.</returns>
        public List<TItem> GetItemsMatching(TItem item, Boolean consistentRead)
        {
            return GetItemsMatching(item, default(TItem), consistentRead);
        }

        /// <summary>
        /// Perform a select query against the domain.  Sorting is not supported.  The Attributes in the TItem Attribute will be 
        /// treated as anded elements in the query.
        /// </summary>
        /// <param name="item">The item is used to construct a select query.</param>
        /// <returns>A populated list with the results, or empty list if no results.</returns>
        public List<TItem> GetItemsMatching(TItem item, TItem shardItem, Boolean consistentRead)
        {
            List<TItem> items = new List<TItem>();
            if (IsSharded)
            {
                String shardName = string.Empty;

                if (shardItem != null)
                {
                    shardName = GetShardedDomain(shardItem);
                }
                else
                {
                    shardName = GetShardedDomain(item);
                }

                // The shardItem takes precedence over the query item when choosing the shard. When
                // neither resolves to a configured shard, every shard is queried and the results
                // are merged.
                if (m_shardNames.Contains(shardName))
                {
                    SelectRequest selectRequest = new SelectRequest();
                    selectRequest.ConsistentRead = consistentRead;
                    selectRequest.SelectExpression = BuildSelectExpression(GetFullShardedDomainName(shardName), item);
                    // The limit is appended after the where clause built from the item's non-empty
                    // properties.
                    selectRequest.SelectExpression += " limit 1000";
                    
                    SelectItems selectItem = new SelectItems(m_simpleDBClient, selectRequest, DomainName);

                    items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
                }
                else
                {
                    // Handle each shard
                    List<String> shards = GetShardedDomains();
                    List<Int32> workIDs = new List<Int32>();
                    shards.ForEach(domainShard =>
                        {
                            SelectRequest selectRequest = new SelectRequest();
                            selectRequest.ConsistentRead = consistentRead;
                            selectRequest.SelectExpression = BuildSelectExpression(GetFullShardedDomainName(domainShard), item);
                            selectRequest.SelectExpression += " limit 1000";

                            SelectItems selectItem = new SelectItems(m_simpleDBClient, selectRequest, DomainName);
                            workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                        });

                    m_simpleDBWorkPool.WaitToFinish(workIDs);
                    items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));
                }
            }
            else
            {
                // The items are only in one shard, we can get the results in a batch select.
                SelectRequest selectRequest = new SelectRequest();
                selectRequest.SelectExpression = BuildSelectExpression(DomainName, item);
                // A query item whose properties are all empty produces "select * from domain" with
                // no where clause, which matches every item up to the limit.
                selectRequest.SelectExpression += " limit 1000";
                selectRequest.ConsistentRead = consistentRead;

                SelectItems selectItem = new SelectItems(m_simpleDBClient, selectRequest, DomainName);

                items = ProcessSelectResponse((SelectResponse)m_simpleDBWorkPool.AddWorkAndWait(selectItem));
            }

            return items;
        }

        /// <summary>
        /// Used to walk items that match a query.  You would call this method initially to get the first
        /// set of items and the next tokens, call this method multiple time if you have a lot of items to
        /// cursor through, remember to check to ensure that the next token returned is not null.
        /// <example>
        /// List<EmployeeItem><cref>results</cref> 
        /// List<KeyValuePair<String, String>> tokens = null;    
        /// while((results = domain.GetItemsMatchingIncr(query)) != null)
        /// </example>
        /// </summary>
        /// <param name="item">The query parameter</param>
        /// <returns>A list containing the result items.</returns>
        public List<TItem> GetItemsMatchingIncr(TItem item)
        {
            // The default page size is 100 items per domain per call, with the first page of each
            // domain plus those after every token.
            return GetItemsMatchingIncr(item, default(TItem), false, 100);
        }

        /// <summary>
        /// Used to walk items that match a query.  You would call this method initially to get the first
        /// set of items and the next tokens, call this method multiple time if you have a lot of items to
        /// cursor through, remember to check to ensure that the next token returned is not null.
        /// <example>
        /// List<EmployeeItem><cref>results</cref> 
        /// List<KeyValuePair<String, String>> tokens = null;    
        /// while((results = domain.GetItemsMatchingIncr(query)) != null)
        /// </example>
        /// </summary>
        /// <param name="item">The query parameter</param>
        /// <param name="consistentRead">Determins if a conssitent read should be performed, setting this false may result in better performance but not complete results.</param>
        /// <returns>A list containing the result items.</returns>
        public List<TItem> GetItemsMatchingIncr(TItem item, Boolean consistentRead)
        {
            return GetItemsMatchingIncr(item, default(TItem), consistentRead, 100);
        }

        public List<String> GetAllDomains()
        {
            String nextToken = null;
            List<String> results = new List<String>();
            ListDomainsRequest request = new ListDomainsRequest();

            GetAllDomains(request, ref nextToken, results);
            // ListDomains returns domain names page by page, and each call appends one page to
            // results.
            while (nextToken != null)
            {
                GetAllDomains(request, ref nextToken, results);
            }

            return results;
        }

        /// <summary>
        /// Used to walk items that match a query.  You would call this method initially to get the first
        /// set of items and the next tokens, call this method multiple time if you have a lot of items to
        /// cursor through, remember to check to ensure that the next token returned is not null.
        /// <example>
        /// List<EmployeeItem><cref>results</cref> 
        /// List<KeyValuePair<String, String>> tokens = null;    
        /// while((results = domain.GetItemsMatchingIncr(query)) != null)
        /// </example>
        /// </summary>
        /// <param name="item">The query parameter</param>
        /// <param name="count">How many to return on each iteration.</param>
        /// <param name="consistentRead">Determines if a consistent read should be performed, setting this false may result in better performance but not complete results.</param>
        /// <returns>A list containing the result items.</returns>
        public List<TItem> GetItemsMatchingIncr(TItem item, TItem shardItem, bool consistentRead, int count)
        {
            List<TItem> items = new List<TItem>();

            // Handle each of the work items.
            List<Int32> workIDs = new List<Int32>();
            // Tokens are gathered before the page selects, and one select is queued per token. A
            // call therefore reads the pages of every shard at once.
            List<KeyValuePair<String, String>> nextTokenAndDomains = GetNextTokens(item, count);
            if (nextTokenAndDomains != null)
            {
                nextTokenAndDomains.ForEach(nextTokenAndDomain =>
                    {
                        string nextToken = nextTokenAndDomain.Key;
                        string domainName = nextTokenAndDomain.Value;

                        // An empty token is sent as null, which makes SimpleDB start from the
                        // first page of that domain.
                        if (nextToken == String.Empty)
                        {
                            nextToken = null;
                        }
                        
                        SelectRequest selectRequest = new SelectRequest();
                        selectRequest.SelectExpression = BuildSelectExpression(domainName, item);
                        selectRequest.SelectExpression += string.Format(" limit {0}", count);
                        selectRequest.ConsistentRead = consistentRead;
                        // The expression and limit must match those used when the tokens were
                        // produced. A token is only valid for the same select.
                        selectRequest.NextToken = nextToken;

                        SelectLimitedItems selectItem = new SelectLimitedItems(m_simpleDBClient, selectRequest, DomainName);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                    });
            }

            m_simpleDBWorkPool.WaitToFinish(workIDs);
            // Pages from different domains are concatenated without any ordering.
            items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));

            return items;
        }

        /// <summary>
        /// Used to walk items that match a query.  You would call this method initially to get the first
        /// set of items and the next tokens, call this method multiple time if you have a lot of items to
        /// cursor through, remember to check to ensure that the next token returned is not null.
        /// <example>
        /// List<EmployeeItem><cref>results</cref> 
        /// List<KeyValuePair<String, String>> tokens = null;    
        /// while((results = domain.GetItemsMatchingIncr(query, ref tokens)) != null)
        /// </example>
        /// </summary>
        /// <param name="item">The query parameter</param>
        /// <param name="token">Token is the token returned in the last call to the method, you would set this value to null on the first iteration.</param>
        /// <param name="count">How many to return on each iteration.</param>
        /// <returns>A list containing the result items.</returns>
        public List<TItem> GetItemsMatchingWithToken(TItem item, KeyValuePair<String, String> token, int count)
        {
            return GetItemsMatchingWithToken(item, token, count, false);
        }

        /// <summary>
        /// Used to walk items that match a query.  You would call this method initially to get the first
        /// set of items and the next tokens, call this method multiple time if you have a lot of items to
        /// cursor through, remember to check to ensure that the next token returned is not null.
        /// <example>
        /// List<EmployeeItem><cref>results</cref> 
        /// List<KeyValuePair<String, String>> tokens = null;    
        /// while((results = domain.GetItemsMatchingIncr(query, ref tokens)) != null)
        /// </example>
        /// </summary>
        /// <param name="item">The query parameter</param>
        /// <param name="token">Token is the token returned in the last call to the method, you would set this value to null on the first iteration.</param>
        /// <param name="consistentRead">Determins if a conssitent read should be performed, setting this false may result in better performance but not complete results.</param>
        /// <param name="count">How many to return on each iteration.</param>
        /// <returns>A list containing the result items.</returns>
        public List<TItem> GetItemsMatchingWithToken(TItem item, KeyValuePair<String, String> token, bool consistentRead, int count)
        {
            return GetItemsMatchingWithToken(item, token, count, consistentRead);
        }

        /// <summary>
        /// Used to walk items that match a query.  You would call this method initially to get the first
        /// set of items and the next tokens, call this method multiple time if you have a lot of items to
        /// cursor through, remember to check to ensure that the next token returned is not null.
        /// <example>
        /// List<EmployeeItem><cref>results</cref> 
        /// List<KeyValuePair<String, String>> tokens = null;    
        /// while((results = domain.GetItemsMatchingIncr(query, ref tokens)) != null)
        /// </example>
        /// </summary>
        /// <param name="item">The query parameter</param>
        /// <param name="token">Token is the token returned in the last call to the method, you would set this value to null on the first iteration.</param>
        /// <param name="count">How many to return on each iteration.</param>
        /// <param name="consistentRead">Determins if a conssitent read should be performed, setting this false may result in better performance but not complete results.</param>
        /// <returns>A list containing the result items.</returns>
        public List<TItem> GetItemsMatchingWithToken(TItem item, KeyValuePair<String, String> token, int count, bool consistentRead)
        {
            List<TItem> items = new List<TItem>();
            List<Int32> workIDs = new List<Int32>();
            
            string nextToken = token.Key;
            // The token's value is the domain the token came from, and the page is read from that
            // domain.
            string domainName = token.Value;

            if (nextToken == String.Empty)
            {
                nextToken = null;
            }

            SelectRequest selectRequest = new SelectRequest();
            selectRequest.SelectExpression = BuildSelectExpression(domainName, item);
            selectRequest.SelectExpression += string.Format(" limit {0}", count);
            selectRequest.ConsistentRead = consistentRead;
            selectRequest.NextToken = nextToken;

            SelectLimitedItems selectItem = new SelectLimitedItems(m_simpleDBClient, selectRequest, DomainName);
            workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));

            m_simpleDBWorkPool.WaitToFinish(workIDs);
            items = GlueSelectResults(m_simpleDBWorkPool.GetResults(workIDs));

            return items;
        }

        /// <summary>
        /// Used to retrieve all the tokens for all the shards or just all tokens for domain.
        /// </summary>
        /// <param name="count">The count of items requested per token request. This is used to determin the correct number of tokens.</param>
        /// <returns>An list of tokens for the entire domain, or null if there are not any pages in the domain.</returns>
        public List<KeyValuePair<String, String>> GetNextTokens(TItem item, int count)
        {
            // The Next tokens and associated domains will be returned in this list.
            List<KeyValuePair<String, String>> nextTokens = null;
            List<Int32> workIDs = new List<Int32>();

            if (IsSharded)
            {
                List<String> shards = GetShardedDomains();

                // Handle each of the work items.
                shards.ForEach(domainShard =>
                {
                    string domainName = GetFullShardedDomainName(domainShard);
                    SelectRequest selectRequest = new SelectRequest();
                    selectRequest.SelectExpression = BuildCountSelectExpression(domainName, item);

                    // A count select is used to walk the pages and collect the tokens that mark
                    // where each page of "count" items starts. The actual rows are fetched later
                    // with those tokens.
                    GetNextTokens selectItem = new GetNextTokens(m_simpleDBClient, selectRequest, domainName, count);
                    workIDs.Add(m_simpleDBWorkPool.AddWork(selectItem));
                });
            }
            else
            {
                SelectRequest selectRequest = new SelectRequest();
                selectRequest.SelectExpression = BuildCountSelectExpression(m_domainName, item);

                GetNextTokens getItem = new GetNextTokens(m_simpleDBClient, selectRequest, DomainName, count);
                workIDs.Add(m_simpleDBWorkPool.AddWork(getItem));
            }

            m_simpleDBWorkPool.WaitToFinish(workIDs);
            Dictionary<Int32, Response> selectResults = m_simpleDBWorkPool.GetResults(workIDs);
            // Every domain's tokens are put into one list.
            foreach (var responsePair in selectResults)
            {
                NextTokenResponse response = responsePair.Value as NextTokenResponse;
                // Responses are expected to be NextTokenResponse because only GetNextTokens work
                // was queued above.
                if (response.NextTokens != null)
                {
                    // The list is created only when at least one token is returned, so callers get
                    // null, not an empty list, when there are no pages.
                    if(nextTokens == null)
                    {
                        nextTokens = new List<KeyValuePair<String, String>>();
                    }
                    response.NextTokens.ForEach(nextToken =>
                    {
                        // Each token is paired with the domain it belongs to, so a later page
                        // request can be sent to the right shard.
                        nextTokens.Add(new KeyValuePair<String,String>(nextToken, response.DomainName));
                    });
                }
            }

            return nextTokens;
        }

        /// <summary>
        /// Deletes every item in the list.
        /// </summary>
        /// <param name="items">The list of items to be deleted.</param>
        public void DeleteItems(List<TItem> items)
        {
            List<String> itemNames = new List<string>();
            items.ForEach(item =>
            {
                if (string.IsNullOrEmpty(item.Name))
                {
                    item.SetName();
                }
                
                // The name after SetName is what gets deleted, so the item must yield the same
                // name used when it was stored.
                itemNames.Add(item.Name);
            });

            DeleteItems(itemNames);
        }
    
        /// <summary> 
        /// Deletes every item in the list 
        /// </summary> 
        /// <param name="items">The list of items to be deleted.</param> 
        public Boolean DeleteItems(List<string> itemNames)
        {
            Boolean success = true;
            List<Int32> workIDs = new List<Int32>();

            itemNames.ForEach(itemName =>
                {
                    TItem queryItem = new TItem() { Name = itemName };

                    try
                    {
                        if (IsSharded)
                        {
                            String shardName = GetShardedDomain(queryItem);
                            if (!String.IsNullOrEmpty(shardName))
                            {
                                if (!m_shardNames.Contains(shardName))
                                {
                                    // A shard name that is set but not configured is an error, not
                                    // a reason to search every shard.
                                    throw new Exception("Shard " + shardName + " does not exist in the initialized collection of shards. For itemName: " + itemName + " and shardName: " + shardName);
                                }
                            }

                            if (m_shardNames.Contains(shardName))
                            {
                                if (!String.IsNullOrEmpty(shardName))
                                {
                                    DeleteAttributesRequest request = new DeleteAttributesRequest();
                                    request.DomainName = GetFullShardedDomainName(shardName);
                                    request.ItemName = itemName;

                                    DeleteItem deleteItem = new DeleteItem(m_simpleDBClient, request);
                                    workIDs.Add(m_simpleDBWorkPool.AddWork(deleteItem));
                                }
                            }
                            else
                            {
                                // Attempt to delete the shards from all the domain shards
                                List<String> shardNames = GetShardedDomains();
                                shardNames.ForEach(domainShard =>
                                    {
                                        DeleteAttributesRequest request = new DeleteAttributesRequest();
                                        request.DomainName = GetFullShardedDomainName(domainShard);
                                        request.ItemName = itemName;

                                        DeleteItem deleteItem = new DeleteItem(m_simpleDBClient, request);
                                        workIDs.Add(m_simpleDBWorkPool.AddWork(deleteItem));
                                    });
                            }
                        }
                        else
                        {
                            DeleteAttributesRequest request = new DeleteAttributesRequest();
                            request.DomainName = DomainName;
                            request.ItemName = itemName;

                            DeleteItem deleteItem = new DeleteItem(m_simpleDBClient, request);
                            workIDs.Add(m_simpleDBWorkPool.AddWork(deleteItem));
                        }
                    }
                    catch (AmazonSimpleDBException)
                    {
                        // Only SimpleDB exceptions thrown while queuing clear the success flag.
                        // Other exceptions, such as an unknown shard, propagate to the caller.
                        success = false;
                    }

                    // This wait runs once per name and waits on every id queued so far. Each
                    // name's deletes therefore finish before the next name is queued.
                    m_simpleDBWorkPool.WaitToFinish(workIDs);
                });

            return success;
        }

        /// <summary>
        /// Deletes the item with this particular ItemName.
        /// </summary>
        /// <param name="itemName">The ItemName of the item to be deleted</param>
        public void DeleteItem(String itemName)
        {
            DeleteItem(new TItem() { Name = itemName });
        }

        /// <summary>
        /// Deletes that item, is the item does not have the name field set it attempts to use the query attributes
        /// to find its name. Otherwise it will try to use the ItemName directly.
        /// </summary>
        /// <param name="deleteItem">The item to be deleted.</param>
        public void DeleteItem(TItem deleteItem)
        {
            if (String.IsNullOrEmpty(deleteItem.Name))
            {
                deleteItem.SetName();
            }

            try
            {
                List<Int32> workIDs = new List<Int32>();

                if (IsSharded)
                {
                    String shardName = GetShardedDomain(deleteItem);
                    if (!String.IsNullOrEmpty(shardName))
                    {
                        if (!m_shardNames.Contains(shardName))
                        {
                            // This exception is not an AmazonSimpleDBException, so the catch below
                            // does not log it and it reaches the caller.
                            throw new Exception("Shard " + shardName + " does not exist in the initialized collection of shards. For itemName: " + deleteItem.Name + " and shardName: " + shardName);
                        }
                    }

                    if (m_shardNames.Contains(shardName))
                    {
                        if (!String.IsNullOrEmpty(shardName))
                        {
                            DeleteAttributesRequest request = new DeleteAttributesRequest();
                            request.DomainName = GetFullShardedDomainName(shardName);
                            request.ItemName = deleteItem.Name;

                            DeleteItem deleteAmazonItem = new DeleteItem(m_simpleDBClient, request);
                            workIDs.Add(m_simpleDBWorkPool.AddWork(deleteAmazonItem));
                        }
                    }
                    else
                    {
                        // Attempt to delete the shards from all the domain shards
                        List<String> shardNames = GetShardedDomains();
                        shardNames.ForEach(domainShard =>
                            {
                                DeleteAttributesRequest request = new DeleteAttributesRequest();
                                request.DomainName = GetFullShardedDomainName(domainShard);
                                request.ItemName = deleteItem.Name;

                                DeleteItem deleteAmazonItem = new DeleteItem(m_simpleDBClient, request);
                                workIDs.Add(m_simpleDBWorkPool.AddWork(deleteAmazonItem));
                            });
                    }
                }
                else
                {
                    DeleteAttributesRequest request = new DeleteAttributesRequest();
                    request.DomainName = DomainName;
                    request.ItemName = deleteItem.Name;

                    DeleteItem deleteAmazonItem = new DeleteItem(m_simpleDBClient, request);
                    workIDs.Add(m_simpleDBWorkPool.AddWork(deleteAmazonItem));
                }

                m_simpleDBWorkPool.WaitToFinish(workIDs);
            }
            catch (AmazonSimpleDBException e)
            {
                LogException(e, -1, String.Format("Exception deleting itemName: {0}", deleteItem.Name));
            }
        }

        /// <summary>
        /// Deletes a single attribute from an item
        /// </summary>
        /// <param name="deleteItem">The populated item representing the attribute(s) to delete</param>
        /// <returns>True if successful False if not</returns>
        public Boolean DeleteSingleAttribute(TItem item)
        {
            Attribute attributeToDelete = GetAttributeToDelete(item);
            return DeleteAttribute(item, attributeToDelete);
        }
        
        /// <summary>
        /// Deletes a single attribute from an item
        /// </summary>
        /// <param name="deleteItem">The populated item representing the attribute(s) to delete</param>
        /// <returns>True if successful False if not</returns>
        public Boolean DeleteAttributes(TItem item)
        {
            List<Attribute> attributesToDelete = GetAttributes(item);
            // Every non-empty, non-reserved value on the item is deleted from the item with that
            // name.
            return DeleteAttribute(item, attributesToDelete);
        }
        
        public Boolean DeleteAttribute(TItem indexItem, TItem attributeItem)
        {
            List<Attribute> attributesToDelete = GetAttributes(attributeItem);
            return DeleteAttribute(indexItem, attributesToDelete);
        }

        /// <summary>
        /// Deletes a specific single attribute on an item
        /// </summary>
        /// <param name="deleteItem">The populated item representing the attribute(s) to delete</param>
        public void DeleteAttribute(TItem item, String attributeName, String attributeValue)
        {
            Attribute attributeToDelete = new Attribute();
            attributeToDelete.WithName(attributeName);
            attributeToDelete.WithValue(attributeValue);

            DeleteAttribute(item, attributeToDelete);
        }

        /// <summary>
        /// Adds an item to a domain if a given attribute does not exist.
        /// </summary>
        /// <param name="item">The item to be added.</param>
        /// <param name="updateCondition">The condition that must be met before the item is added</param>
        /// <returns>True if the item was added or false if it did not, the item will not be added if the attribute exists.</returns>
        public Boolean ConditionalAddItem(TItem item, String attributeExpected)
        {
            UpdateCondition updateCondition = new UpdateCondition();
            // With Exists set to false, the put succeeds only while the item has no attribute of
            // this name. This lets a single writer claim the item.
            updateCondition.Exists = false; 
            updateCondition.Name = attributeExpected;

            return ConditionalAddItem(item, updateCondition);
        }

        /// <summary>
        /// Adds an item to a domain if a given attribute equals the value passed in and the item exists.
        /// </summary>
        /// <param name="item">The item to be added.</param>
        /// <param name="updateCondition">The condition that must be met before the item is added</param>
        /// <returns>True if the item was added or false if it did not, the item will not be added if the attribute exists.</returns>
        public Boolean ConditionalAddItem(TItem item, String attributeName, String valueExpected)
        {
            UpdateCondition updateCondition = new UpdateCondition();
            // Setting only Value requires the current single value of the attribute to equal
            // valueExpected for the put to go through.
            updateCondition.Value = valueExpected;
            updateCondition.Name = attributeName;

            return ConditionalAddItem(item, updateCondition);
        }

        /// <summary>
        /// Adds an item to a domain, if the item already exists it will replace all the attributes in the item with the 
        /// missing attributes on the item thats already there.
        /// </summary>
        /// <param name="item">The item to be added.</param>
        public Boolean AddAndReplaceItem(TItem item)
        {
            // With Replace set, stored values of each written attribute are overwritten;
            // attributes not written are kept.
            return AddItem(item, true);            
        }

        /// <summary>
        /// Adds the items to a domain, if the item already exists it will replace all the attributes in the item with the 
        /// missing attributes on the item thats already there.
        /// </summary>
        /// <param name="items">The list of items to be added.</param>
        public bool AddAndReplaceItems(List<TItem> items)
        {
            return AddItems(items, true);
        }

        /// <summary>
        /// Adds the item, if the item exists then it just adds the new missing attributes.
        /// </summary>
        /// <param name="item">The item to be added.</param>
        public Boolean AddToExistingItem(TItem item)
        {
            // Values are appended to the stored ones, except DateTimeModified, which is always
            // replaced.
            return AddItem(item, false);
        }

        /// <summary>
        /// Adds the item, if the item exists then it just adds the new missing attributes.
        /// </summary>
        /// <param name="item">The list of items to be added.</param>
        public Boolean AddToExistingItems(List<TItem> items)
        {
            return AddItems(items, false);
        }

        /// <summary>
        /// Deletes the existing item and replaces it with the one given
        /// </summary>
        /// <param name="item">The item representing the new item</param>
        public void DeleteAndReplace(TItem item)
        {
            // These are two separate operations. A reader between them sees no item, and if the
            // add fails the item stays deleted.
            DeleteItem(item);
            AddAndReplaceItem(item);
        }

        /// <summary>
        /// Determines whether an item exists in the database or not.
        /// </summary>
        /// <param name="itemName">The name of the item to determine if it exists</param>
        /// <returns>If the item exists, false if it does not.</returns>
        public Boolean ItemExists(String itemName)
        {
            // This uses an eventually consistent read, so an item written moments ago may be
            // reported as missing.
            TItem item = GetItem(itemName);
            return item != null;
        }

        /// <summary>
        /// If the WelsaRa Domain is not sharded it returns a string.empty, if it is sharded it returns the fully
        /// qualifed domain name (default if none of the data of the item returns a matching shard.)
        /// </summary>
        /// <returns></returns>
        public virtual string GetShardedDomain(TItem item)
        {
            return string.Empty;
        }

        /// <summary>
        /// Build the get attribute requests. You may get more then one request.
        /// </summary>
        /// <param name="queryItem">The item to be queryed.</param>
        /// <param name="consistentRead">If the request should be consistent.</param>
        /// <returns>A populated list of work items.</returns>
        private List<GetItem> GetWorkItems(TItem queryItem, Boolean consistentRead)
        {
            List<GetItem> getWorkItems = new List<GetItem>();
            // SetName may derive the name from the query's data. The check below catches the case
            // where it still could not.
            if (string.IsNullOrEmpty(queryItem.Name))
            {
                queryItem.SetName();
            }

            if (string.IsNullOrEmpty(queryItem.Name))
            {
                // Without a name there is nothing to get. The call stack is logged, and the empty
                // work list makes GetItem return null.
                StringBuilder builder = new StringBuilder();
                builder.Append("ItemName not set, for stacktrace: ");
                StackTrace stackTrace = new StackTrace();
                StackFrame[] frames = stackTrace.GetFrames();
                foreach (StackFrame frame in frames)
                {
                    builder.AppendLine(frame.ToString());
                }

                builder.AppendLine("QueryItem: " + queryItem.ToString());
                WelsaRa.Common.Utilities.LogException.Log(builder.ToString(), "GetItem");
            }
            else
            {
                if (IsSharded)
                {
                    String shardName = GetShardedDomain(queryItem);
                    if (!String.IsNullOrEmpty(shardName))
                    {
                        if (!m_shardNames.Contains(shardName))
                        {
                            // A shard name that is set but not configured is treated as a
                            // programming error.
                            throw new Exception("Shard " + shardName + " does not exist in the initialized collection of shards. For the item: " + queryItem.Name + "ItemDetails: " + queryItem.ToString());
                        }
                    }

                    if (m_shardNames.Contains(shardName))
                    {
                        GetAttributesRequest request = new GetAttributesRequest();
                        request.DomainName = GetFullShardedDomainName(shardName);
                        request.ItemName = queryItem.Name;
                        request.ConsistentRead = consistentRead;

                        GetItem getItem = new GetItem(m_simpleDBClient, request);
                        getItem.ItemName = queryItem.Name;
                        getWorkItems.Add(getItem);
                    }
                    else
                    {
                        // Request in all the domain shards.
                        List<String> shardNames = GetShardedDomains();
                        // With no known shard the same name is requested from every shard. GetItem
                        // keeps whichever non-empty result it processes last.
                        shardNames.ForEach(domainShard =>
                        {
                            GetAttributesRequest request = new GetAttributesRequest();
                            request.DomainName = GetFullShardedDomainName(domainShard);
                            request.ItemName = queryItem.Name;
                            request.ConsistentRead = consistentRead;

                            GetItem getItem = new GetItem(m_simpleDBClient, request);
                            getItem.ItemName = queryItem.Name;
                            getWorkItems.Add(getItem);
                        });
                    }
                }
                else
                {
                    GetAttributesRequest request = new GetAttributesRequest();
                    request.DomainName = DomainName;
                    request.ItemName = queryItem.Name;
                    request.ConsistentRead = consistentRead;

                    GetItem getItem = new GetItem(m_simpleDBClient, request);
                    getItem.ItemName = queryItem.Name;
                    getWorkItems.Add(getItem);
                }
            }

            return getWorkItems;
        }

        private Int32 GlueCountResults(Dictionary<Int32, Response> selectResults)
        {
            Int32 count = 0;
            foreach (var response in selectResults)
            {
                // A work item whose response is null or not a SelectResponse adds nothing to the
                // count.
                SelectResponse selectResponse = response.Value as SelectResponse;
                if (selectResponse != null)
                {
                    selectResponse.SelectResult.Item.ForEach(item =>
                        {
                            // Each count(*) response carries one item whose first attribute is the
                            // count as text. The counts from all shards are added up; for example,
                            // shards reporting 10, 4 and 0 give 14.
                            count = count + int.Parse(item.Attribute[0].Value);
                        });
                }
            }

            return count;
        }

        private List<TItem> GlueSelectResults(Dictionary<Int32, Response> selectResults)
        {
            List<TItem> items = new List<TItem>();
            foreach (var response in selectResults)
            {
                SelectResponse selectResponse = response.Value as SelectResponse;
                if (selectResponse != null)
                {
                    ProcessSelectResponse(selectResponse, items);
                }
            }

            return items;
        }

        private List<TItem> ProcessSelectResponse(SelectResponse response)
        {
            List<TItem> items = new List<TItem>();
            ProcessSelectResponse(response, items);

            return items;
        }

        private void ProcessSelectResponse(SelectResponse response, List<TItem> items)
        {
            // Whether the response has results is decided from the first item alone. Every item in
            // the response is then converted, and each one's Name comes from the item name rather
            // than from its attributes.
            if (response != null && response.SelectResult.IsSetItem() && response.SelectResult.Item[0].IsSetAttribute())
            {
                response.SelectResult.Item.ForEach(item =>
                {
                    TItem resultItem = CreateWelsaRaItemFromAttributes(item.Attribute);
                    resultItem.Name = item.Name;
                    items.Add(resultItem);
                });
            }
        }

        /// <summary>
        /// This makes a direct, synchronous delete that bypasses the worker pool.
        /// </summary>
        private void DeleteItem(String domain, String itemName)
        {
            DeleteAttributesRequest request = new DeleteAttributesRequest();
            request.DomainName = domain;
            request.ItemName = itemName;

            m_simpleDBClient.DeleteAttributes(request);
        }

        /// <summary>
        /// Returns a SelectRequest that selects all those records that a particular property ends with the given value.
        /// </summary>
        /// <param name="domain">The domain to search</param>
        /// <param name="propertyName">The property we are interested in.</param>
        /// <param name="value">The 'like' value, e.g. '%foo'.</param>
        /// <returns>SelectRequest</returns>
        private SelectRequest GetItemsEndingWithRequest(String domain, String propertyName, String value)
        {
            SelectRequest request = new SelectRequest()
            {
                SelectExpression = String.Format("select * from `{0}` where {1} like '%{2}' order by {1}", domain, propertyName, EscapeSelectValue(value))
            };
            
            return request;
        }

        /// <summary>
        /// Returns a SelectRequest that selects all those records that begin with the given propertyName and value.
        /// </summary>
        /// <param name="domain">The domain to search</param>
        /// <param name="propertyName">The property we are interested in.</param>
        /// <param name="value">The 'like' value, e.g. 'foo%'.</param>
        /// <returns>SelectRequest</returns>
        private SelectRequest GetItemsStartingWithRequest(String domain, String propertyName, String value)
        {
            SelectRequest request = new SelectRequest()
            {
                SelectExpression = String.Format("select * from `{0}` where {1} like '{2}%' order by {1}", domain, propertyName, EscapeSelectValue(value))
            };

            return request;
        }

        /// <summary>
        /// Returns a SelectRequest that select all items that have items where the given property is null.
        /// </summary>
        /// <param name="domain">The domain to search.</param>
        /// <param name="propertyName">The property name that is not null.</param>
        /// <returns>SelectRequest</returns>
        private SelectRequest GetItemsWithNullPropertyRequest(String domain, String propertyName)
        {
            SelectRequest request = new SelectRequest()
            {
                SelectExpression = String.Format("select * from `{0}` where {1} is null", domain, propertyName)
            };

            return request;
        }

        private SelectRequest GetItemsModifiedBetweenRequest(String domain, DateTime startDate, DateTime endDate)
        {
            SelectRequest request = new SelectRequest()
            {
                SelectExpression = String.Format("select * from `{0}` where DateTimeModified >= '{1}' and DateTimeModified <= '{2}'", domain, startDate.ToUniversalTime().ToString(DATE_FORMAT), endDate.ToUniversalTime().ToString(DATE_FORMAT))
            };

            return request;
        }

        private SelectRequest GetItemsModifiedBeforeRequest(String domain, DateTime date)
        {
            SelectRequest request = new SelectRequest()
            {
                SelectExpression = String.Format("select * from `{0}` where DateTimeModified <= '{1}'", domain, date.ToUniversalTime().ToString(DATE_FORMAT))
            };

            return request;
        }

        private SelectRequest GetItemsModifiedAfterRequest(String domain, DateTime date)
        {
            SelectRequest request = new SelectRequest()
            {
                SelectExpression = String.Format("select * from `{0}` where DateTimeModified >= '{1}'", domain, date.ToUniversalTime().ToString(DATE_FORMAT))
            };

            return request;
        }

        private SelectRequest GetItemsLessThenRequest(String domain, String propertyName, DateTime date, TItem likeItem, Boolean sort, Boolean consistentRead)
        {
            SelectRequest request = new SelectRequest(); 
            request.ConsistentRead = consistentRead;

            String likeExpression = BuildSelectExpression(domain, likeItem);
            if(!String.IsNullOrEmpty(likeExpression))
            {
                // The date bound is appended to the likeItem's equality select, so both
                // constraints apply. An empty likeItem expression falls back to a plain select
                // over the domain.
                request.SelectExpression = String.Format("{0} and {1} <= '{2}'", likeExpression, propertyName, date.ToUniversalTime().ToString(DATE_FORMAT));
            }
            else
            {
                request.SelectExpression = String.Format("select * from `{0}` where {1} <= '{2}'", domain, propertyName, date.ToUniversalTime().ToString(DATE_FORMAT));
            }

            if (sort)
            {
                // order by is appended last because SimpleDB expects it after the where clause.
                request.SelectExpression += String.Format(" order by {0}", propertyName);
            }
            
            return request;
        }

        private SelectRequest GetItemsBetweenRequest(String domain, String propertyName, DateTime startDate, DateTime endDate, TItem likeItem, Boolean sort)
        {
            return GetItemsBetweenRequest(domain, propertyName, propertyName, startDate, endDate, likeItem, sort);
        }

        private SelectRequest GetItemsBetweenRequest(String domain, String startPropertyName, String endPropertyName, DateTime startDate, DateTime endDate, TItem likeItem, Boolean sort)
        {
            SelectRequest request = new SelectRequest();
            String likeExpression = BuildSelectExpression(domain, likeItem);
            if(!String.IsNullOrEmpty(likeExpression))
            {
                // Indexes 3 and 4 are the formatted dates; the start bound applies to
                // startPropertyName and the end bound to endPropertyName.
                request.SelectExpression = String.Format("{0} and {1} >= '{3}' and {2} <= '{4}'", likeExpression, startPropertyName, endPropertyName, startDate.ToUniversalTime().ToString(DATE_FORMAT), endDate.ToUniversalTime().ToString(DATE_FORMAT));
            }
            else
            {
                request.SelectExpression = String.Format("select * from `{0}` where {1} >= '{3}' and {2} <= '{4}'", domain, startPropertyName, endPropertyName, startDate.ToUniversalTime().ToString(DATE_FORMAT), endDate.ToUniversalTime().ToString(DATE_FORMAT));
            }

            if (sort)
            {
                request.SelectExpression += String.Format(" order by {0}", startPropertyName);
            }

            return request;
        }

        private SelectRequest GetItemsGreaterThenRequest(String domain, String propertyName, String value, TItem likeItem, Boolean sort)
        {
            SelectRequest request = new SelectRequest();

            String likeExpression = BuildSelectExpression(domain, likeItem);
            if (!String.IsNullOrEmpty(likeExpression))
            {
                request.SelectExpression = String.Format("{0} and {1} >= '{2}'", likeExpression, propertyName, EscapeSelectValue(value));
            }
            else
            {
                request.SelectExpression = String.Format("select * from `{0}` where {1} >= '{2}'", domain, propertyName, EscapeSelectValue(value));
            }

            if (sort)
            {
                request.SelectExpression += String.Format(" order by {0}", propertyName);
            }

            return request;
        }

        private SelectRequest GetItemsGreaterThenRequest(String domain, String propertyName, DateTime date, TItem likeItem, Boolean sort)
        {
            SelectRequest request = new SelectRequest();

            String likeExpression = BuildSelectExpression(domain, likeItem);
            if (!String.IsNullOrEmpty(likeExpression))
            {
                request.SelectExpression = String.Format("{0} and {1} >= '{2}'", likeExpression, propertyName, date.ToUniversalTime().ToString(DATE_FORMAT));
            }
            else
            {
                request.SelectExpression = String.Format("select * from `{0}` where {1} >= '{2}'", domain, propertyName, date.ToUniversalTime().ToString(DATE_FORMAT));
            }

            if (sort)
            {
                request.SelectExpression += String.Format(" order by {0}", propertyName);
            }

            return request;
        }

        private bool DeleteAttribute(TItem item, Attribute attributeToDelete)
        {
            List<Attribute> attributesToDelete = new List<Attribute>();
            attributesToDelete.Add(attributeToDelete);
            
            return DeleteAttribute(item, attributesToDelete);
        }
        
        /// <summary>
        /// SimpleDB removes only the listed name/value pairs. Other values of the same attribute
        /// stay in place.
        /// </summary>
        private bool DeleteAttribute(TItem item, List<Attribute> attributeToDelete)
        {
            Boolean result = true;

            try
            {
                List<Int32> workIDs = new List<Int32>();
                if (IsSharded)
                {
                    String shardName = GetShardedDomain(item);
                    if (!string.IsNullOrEmpty(shardName))
                    {
                        if (!m_shardNames.Contains(shardName))
                        {
                            throw new Exception("Shard " + shardName + " does not exist in the initialized collection of shards. For itemName: " + item.Name + " and shardName: " + shardName);
                        }
                    }

                    if (m_shardNames.Contains(shardName))
                    {
                        DeleteAttributesRequest request = new DeleteAttributesRequest();
                        request.DomainName = GetFullShardedDomainName(shardName);
                        request.ItemName = item.Name;
                        request.Attribute = attributeToDelete;
                        DeleteItem deleteAmazonItem = new DeleteItem(m_simpleDBClient, request);
                        workIDs.Add(m_simpleDBWorkPool.AddWork(deleteAmazonItem));
                    }
                    else
                    {
                        // Attempt to delete the shards from all the domain shards
                        List<String> shardNames = GetShardedDomains();
                        shardNames.ForEach(domainShard =>
                            {
                                DeleteAttributesRequest request = new DeleteAttributesRequest();
                                request.DomainName = GetFullShardedDomainName(domainShard);
                                request.ItemName = item.Name;
                                request.Attribute = attributeToDelete;

                                DeleteItem deleteAmazonItem = new DeleteItem(m_simpleDBClient, request);
                                workIDs.Add(m_simpleDBWorkPool.AddWork(deleteAmazonItem));
                            });
                    }
                }
                else
                {
                    DeleteAttributesRequest request = new DeleteAttributesRequest();
                    request.DomainName = DomainName;
                    request.ItemName = item.Name;
                    request.Attribute = attributeToDelete;

                    DeleteItem deleteAmazonItem = new DeleteItem(m_simpleDBClient, request);
                    workIDs.Add(m_simpleDBWorkPool.AddWork(deleteAmazonItem));
                }

                m_simpleDBWorkPool.WaitToFinish(workIDs);
            }
            catch (AmazonSimpleDBException)
            {
                // Only SimpleDB exceptions become false; an unknown shard throws to the caller.
                result = false;
            }

            return result;
        }

        private Attribute GetAttributeToDelete(TItem item)
        {
            List<Attribute> attributes = new List<Attribute>();
            // m_type and m_reservedWords come from the convertor base, and they decide which
            // properties become attributes.
            PropertyInfo[] properties = m_type.GetProperties();

            properties.ToList().ForEach(info =>
            {
                if (!m_reservedWords.Contains(info.Name))
                {
                    List<String> values = ConvertPropertyToString(info, item, false);
                    values.ForEach(value =>
                    {
                        if (!String.IsNullOrEmpty(value))
                        {
                            attributes.Add(new Attribute().WithName(info.Name).WithValue(value));
                        }
                    });
                }
            });

            // Exactly one non-empty, non-reserved value must be set. Zero or several values throw,
            // so the caller learns the item was filled in wrong.
            if (attributes.Count != 1)
                throw new Exception("Found more than one attribute to delete.");

            return attributes[0];
        }

        private List<Attribute> GetAttributes(TItem item)
        {
            List<Attribute> attributes = new List<Attribute>();
            PropertyInfo[] properties = m_type.GetProperties();

            properties.ToList().ForEach(info =>
            {
                // Reserved properties such as the name are never sent as attributes to delete.
                if (!m_reservedWords.Contains(info.Name))
                {
                    List<String> values = ConvertPropertyToString(info, item, false);
                    values.ForEach(value =>
                    {
                        if (!String.IsNullOrEmpty(value))
                        {
                            attributes.Add(new Attribute().WithName(info.Name).WithValue(value));
                        }
                    });
                }
            });

            return attributes;
        }

        private String BuildCountSelectExpression(String domain, TItem item)
        {
            StringBuilder expression = new StringBuilder();
            PropertyInfo[] properties = m_type.GetProperties();

            expression.Append("select count(*) from `");
            expression.Append(domain);
            expression.Append('`');

            int attributes = 0;

            properties.ToList().ForEach(info =>
            {
                // Reserved property names are never turned into query terms.
                if (!m_reservedWords.Contains(info.Name))
                {
                    List<String> values = ConvertPropertyToString(info, item, false);
                    values.ForEach(value =>
                    {
                        if (value != String.Empty)
                        {
                            if (attributes > 0)
                            {
                                expression.Append(" and ");
                            }
                            else
                            {
                                // The first non-empty value starts the where clause, and later
                                // ones are joined with and. Multiple values of one property must
                                // therefore all be present.
                                expression.Append(" where ");
                            }

                            expression.Append(String.Format("{0} = '{1}'", info.Name, EscapeSelectValue(value)));
                            attributes++;
                        }
                    });
                }
            });

            return expression.ToString();
        }

        private List<SelectRequest> GetItemsContainingRequest<TValueType>(String domain, String attributeName, IEnumerable<TValueType> values)
        {
            // An empty values sequence produces no requests at all, so the callers wait on nothing
            // and return an empty list.
            List<SelectRequest> requests = new List<SelectRequest>();
            List<TValueType> splitValues = new List<TValueType>();
            int count = 0;

            foreach(TValueType value in values)
            {
                splitValues.Add(value);
                count++;

                // Values are cut into groups of MAX_ATTRIBUTES_IN_SELECT (15) so each select has at
                // most 14 "or" terms. For example, 32 values give three requests of 15, 15 and 2
                // values, and 30 values give exactly two requests.
                if (count % MAX_ATTRIBUTES_IN_SELECT == 0)
                {
                    SelectRequest request = new SelectRequest();
                    request.SelectExpression = BuildContainingExpression<TValueType>(domain, attributeName, splitValues);
                    requests.Add(request);
                    splitValues = new List<TValueType>();
                }
            }
            
            // This sends the leftover values that did not fill a whole group. When the count is an
            // exact multiple of 15 the list is empty here, so no empty request is made.
            if(splitValues.Count > 0)
            {
                SelectRequest request = new SelectRequest();
                request.SelectExpression = BuildContainingExpression<TValueType>(domain, attributeName, splitValues);
                requests.Add(request);
            }

            return requests;
        }

        private string GetFullShardedDomainName(string shardName)
        {
            // Maps a shard name to the domain that really holds it. The empty name means the root
            // domain itself; any other name is appended with a dash. For example, root "Orders"
            // and shard "east" give "Orders-east", and root "Orders" with shard "" gives "Orders".
            if (shardName.Equals(string.Empty))
            {
                return DomainName;
            }
            else
            {
                return String.Format("{0}-{1}", DomainName, shardName);
            }
        }

        private Boolean IsSharded
        {
            // This is fixed at construction by the constructor that was called.
            get { return m_isSharded; }
        }
        
        /// <summary>
        /// Retrieves the shards for the domain.
        /// </summary>
        /// <returns>A non null, but possibly empty list of shard names.</returns>
        private List<String> GetShardedDomains()
        {
            // Note if necessary this method could be cached.
            return m_shardNames;
        }

        /// <summary>
        /// Escapes single quotes in a value placed inside a quoted select expression literal.
        /// </summary>
        private static String EscapeSelectValue(String value)
        {
            // Single quotes are doubled so a value cannot end the quoted literal early; for
            // example, O'Hare becomes O''Hare. Attribute and domain names are inserted unescaped.
            return value == null ? null : value.Replace("'", "''");
        }

        private void LogException(Exception e, Int32 retries, String message)
        {
            // An empty string is used so the messages below never print a null domain name.
            if (m_domainName == null)
            {
                m_domainName = String.Empty;
            }

            String additionalMessage = String.Format("Domain Name: {0}", m_domainName);

            if (e is AmazonSimpleDBException)
            {
                AmazonSimpleDBException simpleDbE = e as AmazonSimpleDBException;
                // The request id is added only when the exception has all of these fields set.
                if (simpleDbE.InnerException != null &&
                    simpleDbE.StackTrace != null &&
                    simpleDbE.ErrorCode != null &&
                    simpleDbE.ErrorType != null)
                {
                    if (!String.IsNullOrEmpty(simpleDbE.RequestId))
                    {
                        additionalMessage = String.Format("Domain Name: {0}\nRequestID:{1}", m_domainName, simpleDbE.RequestId);
                    }
                }
            }

            // retries and m_maxRetries are passed along so the log can show which attempt failed.
            WelsaRa.Common.Utilities.LogException.Log(e, retries, m_maxRetries, message, m_eventSourceName, additionalMessage);
        }

        private bool AddItems(List<TItem> items, Boolean replaceable)
        {
            Boolean success = true;
            List<Int32> workIDs = new List<Int32>();

            items.ForEach(item =>
            {
                // One put request is made per item, and all of them are queued before the single
                // wait below.
                PutAttributesRequest request = new PutAttributesRequest();

                if (String.IsNullOrEmpty(item.Name))
                {
                    item.SetName();
                }

                if (IsSharded)
                {
                    String shardName = GetShardedDomain(item);
                    if (!string.IsNullOrEmpty(shardName))
                    {
                        if (!m_shardNames.Contains(shardName))
                        {
                            // An unknown shard is only logged here; the write still goes to the
                            // domain that GetFullShardedDomainName derives from that name.
                            WelsaRa.Common.Utilities.LogException.Log("Shard " + shardName + " does not exist in the initialized collection of shards. For itemName: " + item.Name + " shardName: " + shardName + " DomainName: " + m_domainName, "SDB-Domain");
                        }
                    }

                    // An empty shard name writes to the root domain, following
                    // GetFullShardedDomainName.
                    request.DomainName = GetFullShardedDomainName(shardName);
                }
                else
                {
                    request.DomainName = DomainName;
                }

                request.ItemName = item.Name;
                if (!String.IsNullOrEmpty(request.ItemName))
                {
                    // The attributes are built only after the name is known, because the name is
                    // not one of the attributes.
                    request.Attribute = CreateAttributesFromWelsaRaItem(item, replaceable);
                    AddItem addItem = new AddItem(m_simpleDBClient, request);
                    workIDs.Add(m_simpleDBWorkPool.AddWork(addItem));
                }
                else
                {
                    // Thrown only when SetName could not produce a name. SimpleDB requires an item
                    // name on every put.
                    throw new Exception(String.Format("Item Name is not set: {0}", m_type.Name));
                }
            });

            m_simpleDBWorkPool.WaitToFinish(workIDs);
            Dictionary<Int32, Response> results = m_simpleDBWorkPool.GetResults(workIDs);
            foreach (var response in results)
            {
                // One missing response is enough to report the whole batch as failed. Items that
                // succeeded are not rolled back.
                if(response.Value == null)
                {
                    success = false;
                    break;
                }
            }

            return success;
        }

        private Boolean AddItem(TItem item, Boolean replaceable)
        {
            return AddItem(item, replaceable, 0);
        }

        private Boolean AddItem(TItem item, Boolean replaceable, Int32 retries)
        {
            Boolean success = true;
            try
            {
                PutAttributesRequest request = new PutAttributesRequest();

                if (String.IsNullOrEmpty(item.Name))
                {
                    item.SetName();
                }

                if (IsSharded)
                {
                    String shardName = GetShardedDomain(item);
                    if (!string.IsNullOrEmpty(shardName))
                    {
                        if (!m_shardNames.Contains(shardName))
                        {
                            // An unknown shard is logged and the put is still attempted.
                            // ConditionalAddItem throws in the same situation.
                            WelsaRa.Common.Utilities.LogException.Log("Shard " + shardName + " does not exist in the initialized collection of shards. For itemName: " + item.Name + " shardName: " + shardName + " DomainName: " + m_domainName, "SDB-Domain");
                        }
                    }

                    request.DomainName = GetFullShardedDomainName(shardName);
                }
                else
                {
                    request.DomainName = DomainName;
                }

                request.ItemName = item.Name;
                if (!String.IsNullOrEmpty(request.ItemName))
                {
                    request.Attribute = CreateAttributesFromWelsaRaItem(item, replaceable);
                    AddItem addItem = new AddItem(m_simpleDBClient, request);
                    // This blocks until this single put finishes, so callers see the result
                    // immediately.
                    success = m_simpleDBWorkPool.AddWorkAndWait(addItem) != null;
                }
                else
                {
                    throw new Exception(String.Format("Item Name is not set: {0}", m_type.Name));
                }
            }
            catch (AmazonSimpleDBException e)
            {
                LogException(e, retries, "Method=AddItem");

                // Retries up to m_maxRetries (2) more times by calling itself recursively, giving
                // at most three attempts in this method. These attempts come on top of the SDK's
                // own retries.
                if (retries < m_maxRetries)
                {
                    retries++;
                    success = AddItem(item, replaceable, retries);
                }
                else
                {
                    success = false;
                }
            }
            catch(Exception e)
            {
                LogException(e, retries, "Method=AddItem");
                success = false;
            }

            if (!success)
            {
                WelsaRa.Common.Utilities.LogException.Log(String.Format("Count not add Item Name {0}, DomainName {1}",item.Name, DomainName), "SDB-Domain");
            }

            return success;
        }

        private Boolean ConditionalAddItem(TItem item, UpdateCondition updateCondition)
        {
            Boolean success = false;

            try
            {
                // The expected condition is attached when the request is created, and it applies
                // to this single put.
                PutAttributesRequest request = new PutAttributesRequest().WithExpected(updateCondition);

                if (String.IsNullOrEmpty(item.Name))
                {
                    item.SetName();
                }

                if (IsSharded)
                {
                    String shardName = GetShardedDomain(item);
                    if (!string.IsNullOrEmpty(shardName))
                    {
                        if (!m_shardNames.Contains(shardName))
                        {
                            // Unlike a plain add, a conditional add refuses an unknown shard, and
                            // the catch below turns that into a false result.
                            throw new Exception("Shard " + shardName + " does not exist in the initialized collection of shards. For itemName: " + item.Name + " and shardName: " + shardName);
                        }
                    }

                    request.DomainName = GetFullShardedDomainName(shardName);
                }
                else
                {
                    request.DomainName = DomainName;
                }

                request.ItemName = item.Name;
                if (!String.IsNullOrEmpty(request.ItemName))
                {
                    // Conditional adds always append instead of replacing, except for
                    // DateTimeModified.
                    request.Attribute = CreateAttributesFromWelsaRaItem(item, false);
                    ConditionalAddItem addItem = new ConditionalAddItem(m_simpleDBClient, request);
                    // A non-null response counts as success. A failed condition is expected to
                    // come back as null from the work item.
                    success = m_simpleDBWorkPool.AddWorkAndWait(addItem) != null;
                }
                else
                {
                    throw new Exception(String.Format("Item Name is not set: {0}", m_type.Name));
                }
            }
            catch (AmazonSimpleDBException e)
            {
                LogException(e, 0, "Method=ConditionalAddItem");
            }
            catch (Exception e)
            {
                LogException(e, 0, "Method=ConditionalAddItem");
            }

            return success;
        }

        private String BuildContainingExpression<TValueType>(String domain, String attributeName, IEnumerable<TValueType> values)
        {
            StringBuilder expression = new StringBuilder();

            if (values != null)
            {
                expression.Append("select * from `");
                expression.Append(domain);
                expression.Append('`');

                int index = 0;
                // A reserved attribute name produces a select with no where clause, which would
                // return every item.
                if(!m_reservedWords.Contains(attributeName))
                {
                    foreach (TValueType value in values)
                    {
                        // Null values are skipped, so a group of only nulls also produces a select
                        // without a where clause.
                        if(value != null)
                        {
                            if (index > 0)
                            {
                                // Values are joined with or, so an item matches when any one of
                                // them equals the attribute.
                                expression.Append(" or ");
                            }
                            else
                            {
                                expression.Append(" where ");
                            }

                            expression.Append(String.Format("{0} = '{1}'", attributeName, EscapeSelectValue(value.ToString())));
                            index++;
                        }
                    }
                }
            }

            return expression.ToString();
        }

        private String BuildQueryExpression(TItem item)
        {
            StringBuilder expression = new StringBuilder();

            if (item != null)
            {
                PropertyInfo[] properties = m_type.GetProperties();

                properties.ToList().ForEach(info =>
                    {
                        if (!m_reservedWords.Contains(info.Name))
                        {
                            List<String> values = ConvertPropertyToString(info, item, false);
                            values.ForEach(value =>
                                {
                                    if (value != String.Empty)
                                    {
                                        if (expression.Length > 0)
                                        {
                                            expression.Append(" intersection ");
                                        }

                                        // This query syntax uses intersection between bracketed
                                        // predicates.
                                        expression.Append(String.Format("['{0}' = '{1}']", info.Name, value));
                                    }
                                });
                        }
                    });
            }

            return expression.ToString();
        }

        private String BuildSelectNotNullExpression(String domain, String propertyName)
        {
            StringBuilder expression = new StringBuilder();

            expression.Append("select * from `");
            expression.Append(domain);
            expression.Append('`');
            expression.Append(" where ");
            expression.Append(propertyName);
            expression.Append(" is not null");
            
            return expression.ToString();
        }

        /// <summary>
        /// An item with no non-empty properties returns "select * from domain" with no where
        /// clause. A null item returns an empty string, and the date selects treat that as "no like
        /// constraint".
        /// </summary>
        private String BuildSelectExpression(String domain, TItem item)
        {
            StringBuilder expression = new StringBuilder();

            if (item != null)
            {
                PropertyInfo[] properties = m_type.GetProperties();

                expression.Append("select * from `");
                expression.Append(domain);
                expression.Append('`');

                int attributes = 0;

                properties.ToList().ForEach(info =>
                    {
                        if (!m_reservedWords.Contains(info.Name))
                        {
                            List<String> values = ConvertPropertyToString(info, item, false);
                            values.ForEach(value =>
                                {
                                    if (value != String.Empty)
                                    {
                                        if (attributes > 0)
                                        {
                                            expression.Append(" and ");
                                        }
                                        else
                                        {
                                            expression.Append(" where ");
                                        }

                                        expression.Append(String.Format("{0} = '{1}'", info.Name, EscapeSelectValue(value)));
                                        attributes++;
                                    }
                                });
                        }
                    });
            }

            return expression.ToString();
        }

        private TItem CreateWelsaRaItemFromAttributes(List<Amazon.SimpleDB.Model.Attribute> attributes)
        {            
            // An item with no attributes does not exist in SimpleDB, so an empty list yields null
            // rather than an empty TItem.
            if (attributes.Count > 0)
            {
                TItem item = new TItem();
                foreach (Amazon.SimpleDB.Model.Attribute attribute in attributes)
                {
                    PopulateWelsaRaItemFromStrings(item, attribute.Name, attribute.Value);
                }

                return item;
            }
            else
            {
                return default(TItem);
            }
        }

        /// <summary>
        /// The attribute variable is reset for each property, and each value creates a new
        /// attribute.
        /// </summary>
        private List<ReplaceableAttribute> CreateAttributesFromWelsaRaItem(TItem item, Boolean replaceable)
        {
            List<ReplaceableAttribute> attributes = new List<ReplaceableAttribute>();
            ReplaceableAttribute attribute = null;

            PropertyInfo[] properties = m_type.GetProperties();

            properties.ToList().ForEach(info =>
                {
                    if (!m_reservedWords.Contains(info.Name))
                    {
                        attribute = null;
                        // Only empty strings are skipped. Each value returned for a property
                        // becomes its own attribute with the same name.
                        List<String> values = ConvertPropertyToString(info, item, true);
                        values.ForEach(value =>
                            {
                                if (value != String.Empty)
                                {
                                    attribute = new ReplaceableAttribute();
                                    attribute.Value = value;

                                    // DateTimeModified is always written with Replace set, so it
                                    // keeps a single value even when other attributes are only
                                    // appended to an existing item.
                                    if (info.Name.Equals("DateTimeModified"))
                                    {
                                        attribute.Replace = true;
                                    }
                                    else
                                    {
                                        // With replaceable false, the values are added next to
                                        // existing values of the same attribute, which makes that
                                        // attribute multi-valued.
                                        attribute.Replace = replaceable;
                                    }

                                    attribute.Name = info.Name;
                                    attributes.Add(attribute);
                                }
                            });
                    }
                });

            return attributes;
        }

        /// <summary>
        /// Creates a sdb domain, can throw exceptions use properly.
        /// </summary>
        /// <param name="domain">Domain name to be created.</param>
        private void CreateDomain(String domain)
        {
            // This can throw; the public CreateDomain turns SimpleDB exceptions into false.
            CreateDomainRequest request = new CreateDomainRequest();
            request.DomainName = domain;
            m_simpleDBClient.CreateDomain(request);
        }

        /// <summary>
        /// Deletes a sdb domain.
        /// </summary>
        /// <param name="domain">The domain name to be deleted.</param>
        private void DeleteDomain(String domain)
        {
            DeleteDomainRequest request = new DeleteDomainRequest();
            request.DomainName = domain;

            m_simpleDBClient.DeleteDomain(request);
        }

        /// <summary>
        /// This is a synchronous call made outside the pool, once per domain.
        /// </summary>
        private DomainMetadataResponse GetDomainMetadata(String domain)
        {
            DomainMetadataRequest request = new DomainMetadataRequest();
            request.DomainName = domain;

            return m_simpleDBClient.DomainMetadata(request);
        }

        private void GetAllDomains(ListDomainsRequest request, ref String nextToken, List<String> results)
        {
            ListDomainsResponse response;
            request.NextToken = nextToken;
            response = m_simpleDBClient.ListDomains(request);
            if (response.IsSetListDomainsResult())
            {
                if (response.ListDomainsResult.IsSetNextToken())
                {
                    nextToken = response.ListDomainsResult.NextToken;
                }
                else
                {
                    // A missing token ends the paging loop in GetAllDomains.
                    nextToken = null;
                }

                response.ListDomainsResult.DomainName.ForEach(domain =>
                {
                    results.Add(domain);
                });
            }
        }
    }
}
