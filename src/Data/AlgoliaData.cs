using Algolia.Search.Clients;
using Algolia.Search.Exceptions;
using Algolia.Search.Models.Search;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoMex.Data
{
    /// <summary>
    /// The manufacturer's product database: the Algolia index of the current assortment and language
    /// (assortment.json LangAssortments[Language].AlgoliaLangDB).
    /// Records share one distinctID per product and are split in parts: objectID = distinctID + ":" + partType,
    /// with partType "main" (AlgoliaClassItemGroup / AlgoliaClassItem), "a", "b" and "d".
    /// Item groups have distinctID "ig:&lt;groupcode&gt;", items "i:&lt;itemcode&gt;".
    /// </summary>
    public class AlgoliaData
    {
        // Application id and search-only key of the product database.
        private const string AlgoliaAppId = "CALVOMEX";
        private const string AlgoliaSearchKey = "";

        private SearchIndex algoliaIndex;
        private readonly Dictionary<string, AlgoliaClassItemGroup> itemGroupCache = new Dictionary<string, AlgoliaClassItemGroup>();
        private Dictionary<string, string> applicationList = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public bool ConnectedToAlgolia { get; private set; }

        /// <summary>Algolia approval key (approvalskey.json) → approval label in the index language.</summary>
        public Dictionary<string, string> ApprovalList { get; private set; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Objects are loaded only when the connection succeeded, through short-circuit &amp;&amp;.
        /// </summary>
        public AlgoliaData()
        {
            ConnectedToAlgolia = ConnectAlgolia() && LoadAlgoliaProductObjects();
        }

        #region Connection
        /// <summary>
        /// Connect to the index of the current MyUserSettings.Assortment and Language.
        /// </summary>
        public bool ConnectAlgolia()
        {
            // State is reset first so that a failed reconnect leaves no index or cached groups
            // from the previous assortment or language. ConnectAlgolia never sets
            // ConnectedToAlgolia to true; LoadAlgoliaProductObjects does.
            ConnectedToAlgolia = false;
            algoliaIndex = null;
            itemGroupCache.Clear();
            try
            {
                string indexName = RALRETIAClassAssortment.AssortmentGetAlgoliaLangDB();
                if (string.IsNullOrEmpty(indexName))
                {
                    return false;
                }
                SearchIndex index = new SearchClient(AlgoliaAppId, AlgoliaSearchKey).InitIndex(indexName);
                // A one-hit search makes a bad index name or key fail here, inside the try, rather
                // than on first use.
                index.Search<AlgoliaClassObjectCompressed>(new Query { HitsPerPage = 1 });
                algoliaIndex = index;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Load the objects every job needs: the filter records (approval and application labels) and the item groups.
        /// </summary>
        public bool LoadAlgoliaProductObjects()
        {
            if (algoliaIndex == null)
            {
                return false;
            }
            try
            {
                // The lists are built apart and swapped in only after every filter record is read.
                // An exception keeps the previous approval and application lists.
                var approvals = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                var applications = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (AlgoliaClassFilter filter in SearchAll<AlgoliaClassFilter>("objectType:filter"))
                {
                    // Only filter records keyed "approvals" or "applications" are used. A
                    // duplicate option key keeps the last label, and a null label becomes "".
                    var target = filter.key == "approvals" ? approvals : filter.key == "applications" ? applications : null;
                    if (target != null && filter.options != null)
                    {
                        foreach (Filter_Options option in filter.options.Where(o => o.key != null))
                        {
                            target[option.key] = option.label ?? "";
                        }
                    }
                }
                ApprovalList = approvals;
                applicationList = applications;

                itemGroupCache.Clear();
                foreach (AlgoliaClassItemGroup itemGroup in SearchAll<AlgoliaClassItemGroup>("objectType:itemgroup AND partType:main"))
                {
                    // Keyed by objectID, which includes ":main". GetAlgoliaItemGroup expects that
                    // form.
                    itemGroupCache[itemGroup.objectID] = itemGroup;
                }
                ConnectedToAlgolia = true;
            }
            catch (Exception)
            {
                ConnectedToAlgolia = false;
            }
            return ConnectedToAlgolia;
        }

        private List<T> SearchAll<T>(string filters) where T : class
        {
            // browse, not search: search pages stop at the index's pagination limit (1000 hits)
            var result = new List<T>();
            result.AddRange(algoliaIndex.Browse<T>(new BrowseIndexQuery { Filters = filters }));
            return result;
        }

        /// <summary>
        /// Null when there is no index, no id, or the record does not exist (HTTP 404). Other
        /// service errors propagate to the caller.
        /// </summary>
        private T GetObject<T>(string objectID) where T : class
        {
            if (algoliaIndex == null || string.IsNullOrEmpty(objectID))
            {
                return null;
            }
            try
            {
                return algoliaIndex.GetObject<T>(objectID);
            }
            catch (AlgoliaApiException e) when (e.HttpErrorCode == 404)
            {
                return null;
            }
        }

        private T GetPart<T>(string distinctID, string partType) where T : class
        {
            // The part id is distinctID + ":" + partType, so "i:X" with "a" reads "i:X:a".
            return string.IsNullOrEmpty(distinctID) ? null : GetObject<T>(distinctID + ":" + partType);
        }
        #endregion

        #region Item groups
        /// <summary>
        /// The item group main record "ig:&lt;groupcode&gt;:main", or null.
        /// </summary>
        public AlgoliaClassItemGroup GetAlgoliaItemGroup(string objectID)
        {
            if (string.IsNullOrEmpty(objectID))
            {
                return null;
            }
            // Misses are cached as null too, so an absent group is asked of the index only once
            // per connection. Without an index nothing is cached, so a later connection can still
            // fill the entry.
            if (!itemGroupCache.TryGetValue(objectID, out AlgoliaClassItemGroup itemGroup))
            {
                itemGroup = GetObject<AlgoliaClassItemGroup>(objectID);
                if (algoliaIndex != null)
                {
                    itemGroupCache[objectID] = itemGroup;
                }
            }
            return itemGroup;
        }

        public AlgoliaClassItemGroupMainA LoadItemGroupMainA(string distinctID)
        {
            return GetPart<AlgoliaClassItemGroupMainA>(distinctID, "a");
        }

        public AlgoliaClassItemGroupMainB LoadItemGroupMainB(string distinctID)
        {
            return GetPart<AlgoliaClassItemGroupMainB>(distinctID, "b");
        }

        /// <summary>
        /// The template key (templates.json) of the routing group in itemgroups_&lt;Assortment&gt;.json that holds the group
        /// for its brand serie and item collection ("" = any collection), or "".
        /// </summary>
        public string FindItemExactTemplateKey(AlgoliaClassItemGroup itemGroup, string itemCollection, bool onlyCompatibleTemplates, List<string> compatibleTemplates)
        {
            // "" when the group has no code, its brand serie has no key, or the brand serie has no
            // templates.
            if (itemGroup == null || itemGroup.code == null ||
                !RALRETIAClassBrandSeries.AlgoliaBrandSerieToBrandSerieKey(itemGroup.brandseries, out string brandSerieKey) ||
                !RALRETIAClassItemGroups.RALRETIA_ClassItemGroupsPipingSystem.TryGetValue(brandSerieKey, out var templates))
            {
                return "";
            }
            foreach (KeyValuePair<string, RALRETIAClassItemGroups.RoutingGroupList> template in templates)
            {
                // With onlyCompatibleTemplates and a null list, every template is skipped and the
                // result is "".
                if (onlyCompatibleTemplates && (compatibleTemplates == null || !compatibleTemplates.Contains(template.Key)))
                {
                    continue;
                }
                if (template.Value.RoutingGroups == null)
                {
                    continue;
                }
                foreach (RALRETIAClassItemGroups.RoutingGroup routingGroup in template.Value.RoutingGroups)
                {
                    if ((string.IsNullOrEmpty(itemCollection) || (routingGroup.ItemCollection != null && routingGroup.ItemCollection.Contains(itemCollection)))
                        && routingGroup.ItemGroups != null && routingGroup.ItemGroups.Contains(itemGroup.code))
                    {
                        // The first template with a routing group that holds the group code wins.
                        // An empty itemCollection matches any routing group.
                        return template.Key;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// True if a Revit family can be made of the group: it is in the routing groups of its brand serie (itemgroups_&lt;Assortment&gt;.json).
        /// </summary>
        public bool TestItemGroupRevit(AlgoliaClassItemGroup itemGroup)
        {
            return itemGroup != null && !itemGroup.deleted && !FindItemExactTemplateKey(itemGroup, "", false, null).Equals("");
        }

        /// <summary>
        /// True if a family may be generated for the group; templateKey is its template key ("" if none).
        /// Groups made from the embedded data (generic brand series, pipe types) have no index record and always pass.
        /// </summary>
        public bool CanExportToRevit(AlgoliaClassItemGroup itemGroup, out string templateKey)
        {
            // templateKey is set even when the group is rejected. It is "" for a null group.
            templateKey = FindItemExactTemplateKey(itemGroup, "", false, null);
            // A group with null distinctID passes even with templateKey "".
            return itemGroup != null && (itemGroup.distinctID == null || (!itemGroup.deleted && !templateKey.Equals("")));
        }
        #endregion

        #region Items
        /// <summary>
        /// The item "i:&lt;itemcode&gt;", or null ("i:" means no item).
        /// </summary>
        public AlgoliaClassItem LoadItem(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Equals("i:"))
            {
                return null;
            }
            return GetPart<AlgoliaClassItem>(id, "main");
        }

        public IEnumerable<AlgoliaClassItem> LoadItemList()
        {
            if (algoliaIndex == null)
            {
                return new List<AlgoliaClassItem>();
            }
            return SearchAll<AlgoliaClassItem>("objectType:item AND partType:main");
        }

        /// <summary>
        /// The items of the group in the order of its A part, or found by their groupCode; null on failure.
        /// </summary>
        public List<AlgoliaClassItem> LoadItemsFromItemGroup(AlgoliaClassItemGroup itemGroup, AlgoliaClassItemGroupMainA itemGroupMainA)
        {
            if (itemGroup == null || algoliaIndex == null)
            {
                return null;
            }
            try
            {
                // Codes in the A part that no longer load are dropped, so the list can be shorter
                // than the A part list.
                if (itemGroupMainA != null && itemGroupMainA.items != null && itemGroupMainA.items.Count > 0)
                {
                    return itemGroupMainA.items.Select(i => LoadItem("i:" + i.code)).Where(i => i != null).ToList();
                }
                // The group code goes in quotes so that the filter treats it as a single value.
                return SearchAll<AlgoliaClassItem>("objectType:item AND partType:main AND groupCode:\"" + itemGroup.code + "\"");
            }
            catch (Exception)
            {
                return null;
            }
        }

        public AlgoliaClassItemMainD LoadItemMainD(string distinctID)
        {
            return GetPart<AlgoliaClassItemMainD>(distinctID, "d");
        }

        public List<AlgoliaClassItemMainA> LoadItemMainAsFromItemList(List<AlgoliaClassItem> itemList)
        {
            return LoadPartsFromItemList<AlgoliaClassItemMainA>(itemList, "a");
        }

        public List<AlgoliaClassItemMainB> LoadItemMainBsFromItemList(List<AlgoliaClassItem> itemList)
        {
            return LoadPartsFromItemList<AlgoliaClassItemMainB>(itemList, "b");
        }

        public List<AlgoliaClassItemMainD> LoadItemMainDsFromItemList(List<AlgoliaClassItem> itemList)
        {
            return LoadPartsFromItemList<AlgoliaClassItemMainD>(itemList, "d");
        }

        // One part per item, same count and order; null entries for missing items or parts; null on failure.
        private List<T> LoadPartsFromItemList<T>(List<AlgoliaClassItem> itemList, string partType) where T : class
        {
            if (itemList == null || algoliaIndex == null)
            {
                return null;
            }
            try
            {
                return itemList.Select(i => i == null ? null : GetPart<T>(i.distinctID, partType)).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region Filters
        /// <summary>
        /// Label of an English application name (applicationskey.json → Algolia key → label), or "".
        /// </summary>
        public string GetApplicationLangDesc(string application)
        {
            string key = application == null ? "" : RALRETIAClassApplications.GetApplicationLangAlgoliaKey(application);
            if (key != null && !key.Equals("") && applicationList.TryGetValue(key, out string desc))
            {
                return desc;
            }
            return "";
        }

        /// <summary>
        /// True if the item carries the approval named in approvals_&lt;Assortment&gt;.json ("-" = no approval asked).
        /// </summary>
        public bool TestselectedApproval(string approvalFilter, AlgoliaClassItem item)
        {
            // "" is treated like "-": no approval is required.
            if (approvalFilter == null || approvalFilter.Equals("") || approvalFilter.Equals("-"))
            {
                return true;
            }
            return item != null && item.approvals != null
                && RALRETIAClassApprovals.GetApprovalsAlgoliaKey(approvalFilter, out string key)
                && RALRETIAClassApprovals.TestApprovalsContains(item.approvals, key);
        }

        /// <summary>
        /// True if the item is for the English application name ("-" = any application).
        /// </summary>
        public bool TestselectedApplication(string applicationFilter, AlgoliaClassItem item)
        {
            if (applicationFilter == null || applicationFilter.Equals("-"))
            {
                return true;
            }
            string key = RALRETIAClassApplications.GetApplicationLangAlgoliaKey(applicationFilter);
            return item != null && item.applications != null && key != null && !key.Equals("") && item.applications.Contains(key, StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// True if the item has the connection sub-type (an ETIM EV code) in its connection types or on one of its ports;
        /// itemRunSizesA gets the outer diameters of the run ports (1 and 2).
        /// </summary>
        public bool TestselectedConnSub(string connSubFilter, AlgoliaClassItem item, AlgoliaClassItemMainD itemD, ref List<string> itemRunSizesA)
        {
            // The list is replaced even when the result is false.
            itemRunSizesA = new List<string>();
            if (item == null)
            {
                return false;
            }
            bool found = item.connectionType != null && item.connectionType.Contains(connSubFilter, StringComparer.InvariantCultureIgnoreCase);
            if (itemD != null)
            {
                // Codes are compared undecoded, as EV codes. Because FindConnectionCode falls back
                // to its general codes, a port without its own code can still match through them.
                for (int port = 1; port <= 4 && !found; port++)
                {
                    found = itemD.FindConnectionCode(port.ToString(), false, "", out string connection) && connection.Equals(connSubFilter, StringComparison.InvariantCultureIgnoreCase);
                }
                // Run port sizes are read metric and undecoded. They are collected whether or not
                // a match was found.
                foreach (string code in new[] { "EF020122", "EF020123" })
                {
                    if (itemD.FindEtimByCode(code, true, false, out string size))
                    {
                        itemRunSizesA.Add(size);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// True if the item is BIM ready: its D part has bim-status "ready".
        /// </summary>
        public bool TestselectedBIMReady(AlgoliaClassItemMainD itemD)
        {
            // A missing D part or bim-status counts as not ready. The comparison ignores case.
            return itemD != null && "ready".Equals(itemD.bimstatus, StringComparison.InvariantCultureIgnoreCase);
        }

        public bool TestskipBSPT(List<string> connectionType)
        {
            return HasThread(connectionType, "BSPT");
        }

        public bool TestskipBSPP(List<string> connectionType)
        {
            return HasThread(connectionType, "BSPP");
        }

        public bool TestskipNPT(List<string> connectionType)
        {
            return HasThread(connectionType, "NPT");
        }

        // A connection type (ETIM EV code) is of the thread family when its code or its description (EFEV.json) names it.
        private static bool HasThread(List<string> connectionType, string thread)
        {
            // This is a substring match on either text, so any code or description containing the
            // thread name counts. For example, "NPT" also matches longer names that contain it.
            return connectionType != null && connectionType.Any(c => c != null &&
                (c.IndexOf(thread, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                 RALRETIAClassEtimDesc.GetEtimDesc(c).IndexOf(thread, StringComparison.InvariantCultureIgnoreCase) >= 0));
        }
        #endregion
    }
}
