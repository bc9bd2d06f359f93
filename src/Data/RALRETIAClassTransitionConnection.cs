/*
 * Loads transition-connection records from an embedded JSON resource when the class is first used,
 * and finds the record that links two brand series in either order. Each record names a brand
 * series, a group code and the brand series on the other side.
 */
using System;
using System.Collections.Generic;

namespace CalvoMex.Data
{
    public static class RALRETIAClassTransitionConnection
    {
        public struct TransitionConnectionInfo
        {
            public string BrandSerieKey;
            public string GroupCode;
            public string BrandSerieKeyOpposite;
        }
        
        public static List<TransitionConnectionInfo> RALRETIA_TransitionConnection = new List<TransitionConnectionInfo>();

        public static void LoadRALRETIAClassTransitionConnection()
        {
            JSonTools jt = new JSonTools();
            jt.LoadFromResource("transitionconnection.json", out RALRETIA_TransitionConnection);
        }

        static RALRETIAClassTransitionConnection()
        {
            LoadRALRETIAClassTransitionConnection();
        }

        /// <summary>
        /// Scans records in list order with case-sensitive Equals and returns the first hit. For a
        /// record {A, G, B}, (A, B) gives opposite true and (B, A) gives opposite false; both give
        /// brandserie A and groupcode G. With no match, every out value is empty or false.
        /// </summary>
        public static bool FindTransitionConnection(string brandseriekey1, string brandseriekey2, out bool opposite, out string brandserie, out string groupcode)
        {
            foreach (var tci in RALRETIA_TransitionConnection)
            {
                if (tci.BrandSerieKey.Equals(brandseriekey1) && tci.BrandSerieKeyOpposite.Equals(brandseriekey2))
                {
                    brandserie = tci.BrandSerieKey;
                    groupcode = tci.GroupCode;
                    opposite = true;
                    return true;
                }
                else if (tci.BrandSerieKey.Equals(brandseriekey2) && tci.BrandSerieKeyOpposite.Equals(brandseriekey1))
                {
                    brandserie = tci.BrandSerieKey;
                    groupcode = tci.GroupCode;
                    opposite = false;
                    return true;
                }
            }
            brandserie = "";
            groupcode = "";
            opposite = false;
            return false;
        }
    }
}
