/*
 * Loads per-assortment settings from an embedded JSON resource and answers questions about the
 * assortment and language chosen in the user settings. Each string getter does the same two-step
 * lookup: first the assortment code in Assortments, then the language in that entry's
 * LangAssortments. It returns the stored field, or an empty string when either step misses.
 * MechTeeCodes and the two group-code tests read the assortment level only. PluginTest is read
 * once, at load, so it has to be set before the class is first used; assortment and language are
 * read on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoMex.Data
{
    public static class RALRETIAClassAssortment
    {
        /// <summary>
        /// One entry per assortment code. The group-code tests upper-case their input before an
        /// exact Contains, so a code stored in lower or mixed case in these lists can never match.
        /// </summary>
        public struct AssortmentInfo
        {
            public SingleLanguage DescLang;
            public List<string> MechTeeCodes;
            public List<string> MechTeeCodesGrooved;
            public List<string> BalancingValveCalculationCodes;
            /// <summary>
            /// Keyed by the language value taken from MyUserSettings.Language; "en-GB" is one key
            /// read below.
            /// </summary>
            public Dictionary<string, LangInfo> LangAssortments;
        }

        /// <summary>
        /// Per-language settings within an assortment: the search database name, site addresses,
        /// the customer-service e-mail and the brand series to hide.
        /// </summary>
        public struct LangInfo
        {
            public string AlgoliaLangDB;
            public string Assortment;
            public string Language;
            public SingleLanguage DescLang;
            public string Website;
            public string WebsiteDesignService;
            public string WebsitePlugin;
            public string WebsiteProdDetails;
            public string WebsiteHelp;
            public string WebsiteUpdate;
            public string WebsiteBalancingValveCalculation;
            public string EmailCustomerService;
            /// <summary>
            /// GetAssortmentLangHiddenBrandSeries returns this list as is, so callers receive the
            /// shared list, and any change they make alters the loaded settings.
            /// </summary>
            public List<string> HiddenBrandSeries;
        }

        public static Dictionary<string, AssortmentInfo> Assortments = new Dictionary<string, AssortmentInfo>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// The out argument replaces the field's initial empty dictionary with the loaded one, and
        /// the pruning then works on that data. Calling this again reloads and prunes afresh, using
        /// the current value of PluginTest.
        /// </summary>
        public static void LoadRALRETIAClassAssortment()
        {
            JSonTools jt = new JSonTools();
            jt.LoadFromResource("assortment.json", out Assortments);

            //if test plugin not active then remove assortment SH AE
            if (!GlobalClass.MyGlobals.PluginTest)
            {
                // Remove on an absent key does nothing, so a resource without SH or AE loads the
                // same way.
                Assortments.Remove("SH");
                Assortments.Remove("AE");
            }
        }

        /// <summary>
        /// Runs once, before the first use of any member, so the first getter call is what triggers
        /// the resource load.
        /// </summary>
        static RALRETIAClassAssortment()
        {
            LoadRALRETIAClassAssortment();
        }

        public static List<string> GetAssortmentLangHiddenBrandSeries()
        {
            AssortmentInfo ai;
            // An unknown assortment or language gives a new empty list, not null.
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.HiddenBrandSeries;
                }
            }
            return new List<string>();
        }

        public static List<string> AssortmentMechTeeCodes()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                // Unlike the other getters, a missing assortment gives null here, so callers have
                // to check for null before use.
                return ai.MechTeeCodes;
            }
            return null;
        }

        public static bool AssortmentGroupcodeInMechTeeCodesGrooved(string groupcode)
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                if (ai.MechTeeCodesGrooved != null)
                {
                    // For example, group code "ab12" is tested as "AB12". An unknown assortment or
                    // a null list gives false.
                    if (ai.MechTeeCodesGrooved.Contains(groupcode.ToUpper()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool AssortmentGroupcodeInBalancingCalculationCodes(string groupcode)
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                // Same rule as the grooved tee codes: the input is upper-cased and must match
                // exactly, and the result is false when the assortment is unknown or the list is
                // null.
                if (ai.BalancingValveCalculationCodes != null)
                {
                    if (ai.BalancingValveCalculationCodes.Contains(groupcode.ToUpper()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static string AssortmentGetAlgoliaLangDB()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.AlgoliaLangDB;
                }
            }
            return "";
        }

        public static string AssortmentGetWebsite()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.Website;
                }
            }
            return "";
        }
        public static string AssortmentGetWebsiteDesignService()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.WebsiteDesignService;
                }
            }
            return "";
        }
        public static string AssortmentGetWebsitePlugin()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.WebsitePlugin;
                }
            }
            return "";
        }
        public static string AssortmentGetWebsiteHelp()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.WebsiteHelp;
                }
            }
            return "";
        }
        public static string AssortmentGetWebsite2()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    // Reads the same Website field as AssortmentGetWebsite, so the two always
                    // return the same value.
                    return li.Website;
                }
            }
            return "";
        }
        public static string AssortmentGetWebsiteUpdate()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    // Uses the user's assortment and language, unlike
                    // AssortmentGetWebsiteUpdateEU_enGB below, which reads a fixed entry.
                    return li.WebsiteUpdate;
                }
            }
            return "";
        }

        public static string AssortmentGetWebsiteProdDetails()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.WebsiteProdDetails;
                }
            }
            return "";
        }

        //Special for plugin update
        public static string AssortmentGetWebsiteUpdateEU_enGB()
        {
            // Ignores the user's assortment and language and always reads the en-GB entry of the
            // EU assortment. It returns an empty string if either is absent. Removing SH and AE at
            // load does not affect this lookup.
            AssortmentInfo ai;
            if (Assortments.TryGetValue("EU", out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue("en-GB", out li))
                {
                    return li.WebsiteUpdate;
                }
            }
            return "";
        }

        public static string AssortmentGetWebsiteBalancingValveCalculation()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.WebsiteBalancingValveCalculation;
                }
            }
            return "";
        }

        public static string AssortmentGetEmailCustomerService()
        {
            AssortmentInfo ai;
            if (Assortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Assortment, out ai))
            {
                LangInfo li;
                if (ai.LangAssortments.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out li))
                {
                    return li.EmailCustomerService;
                }
            }
            return "";
        }
    }
}
