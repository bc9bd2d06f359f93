/*
 * Maps a selected product group to the item-group categories it covers, and tests whether an item
 * group or a single item falls under that selection.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace CalvoMex.Data
{
    public static class RALRETIAClassProductGroup
    {
        /// <summary>
        /// The selection key is looked up ignoring case. "meters-toebehoren" is listed under both
        /// "valve" and "other", so such items fit either selection.
        /// </summary>
        public static Dictionary<string, List<string>> ProductGroupKey = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase)
                    { { "pipe", new List<string>() { "buizen" } }
                    , { "fitting", new List<string>() { "fittingen" } }
                    , { "valve", new List<string> { "afsluiters", "strangregelventielen", "meters-toebehoren", "beveiligingen" } }
                    , {"other", new List<string>(){ "beugels", "bevestigingsaccessoires", "pv-bevestigingen", "radiator-bevestigingen",
                                                "onderblokken", "vloersystemen", "doorvoeren", "douchebedieningen", "douchekoppen", "douchepluggen", "kranen", "ketelaansluitsets", "radiatorkranen", "meters-toebehoren", "pompgroepen", "railsystemen", "zeepdispensers", "besturingen","verdelers","gereedschappen" } }
                    };

        /// <summary>
        /// Returns false for a selection key not in the map, such as "". Otherwise the item group's
        /// productGroup must equal a listed category exactly, because List.Contains compares with
        /// case.
        /// </summary>
        public static bool TestselectedProductGroupItemGroup(string selectedProductGroup, AlgoliaClassItemGroup itemGroup)
        {
            bool fit = ProductGroupKey.TryGetValue(selectedProductGroup, out List<string> productGroupsToFit);
            if (fit)
            {
                fit = productGroupsToFit.Contains(itemGroup.productGroup);
            }
            return fit;
        }

        /// <summary>
        /// The same test as above, applied to a single item's productGroup.
        /// </summary>
        public static bool TestselectedProductGroupItem(string selectedProductGroup, AlgoliaClassItem item)
        {
            bool fit = ProductGroupKey.TryGetValue(selectedProductGroup, out List<string> productGroupsToFit);
            if (fit)
            {
                fit = productGroupsToFit.Contains(item.productGroup);
            }
            return fit;
        }
    }
}
