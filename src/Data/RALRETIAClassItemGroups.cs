/*
 * Loads the piping system's routing groups from a resource file chosen by the user's assortment,
 * once, on first use of the class, and answers whether an item group code occurs in any of them.
 * The data is nested as an outer key, an inner key, then a list of routing groups, each with its
 * own item groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoMex.Data
{
    public static class RALRETIAClassItemGroups
    {
        public struct RoutingGroup
        {
            public List<string> ItemCollection;
            public string EndDiam;
            public bool Combined;
            public List<string> ItemGroups;
        }

        public struct RoutingGroupList
        {
            public List<RoutingGroup> RoutingGroups;
        }

        public static Dictionary<string, Dictionary<string, RoutingGroupList>> RALRETIA_ClassItemGroupsPipingSystem =
                new Dictionary<string, Dictionary<string, RoutingGroupList>>(StringComparer.InvariantCultureIgnoreCase);

        public static void LoadRALRETIAClassItemGroups()
        {
            JSonTools jSonTools = new JSonTools();

            // The out parameter replaces the dictionary created at the field's declaration; for
            // example, assortment "EU" reads "itemgroups_EU.json".
            jSonTools.LoadFromResource("itemgroups_" + GlobalClass.MyGlobals.MyUserSettings.Assortment + ".json", out RALRETIA_ClassItemGroupsPipingSystem);
        }

        static RALRETIAClassItemGroups()
        {
            LoadRALRETIAClassItemGroups();
        }

        /// <summary>
        /// Searches every routing group under every key and returns true on the first exact,
        /// case-sensitive match in its ItemGroups.
        /// </summary>
        public static bool FindItemGroup(string code)
        {
            foreach (KeyValuePair<string, Dictionary<string, RoutingGroupList>> kvp1 in RALRETIA_ClassItemGroupsPipingSystem)
            {
                foreach(KeyValuePair<string, RoutingGroupList> kvp in kvp1.Value)
                {
                    foreach(RoutingGroup routingGroup in kvp.Value.RoutingGroups)
                    {
                        if (routingGroup.ItemGroups.Contains(code))
                            return true;
                    }
                }
            }

            return false;
        }
    }
}
