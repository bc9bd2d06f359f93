/*
 * Decides how pipe diameter text is treated when matching catalogue data. It covers which outer
 * diameters are rewritten to a nominal size, and which values are skipped for a brand serie. Fixed
 * metric and imperial replacement tables are picked by assortment. UpdateReplaceNominalOuter
 * rebuilds the shared ReplaceNominalOuter table from the diameters a pipe type actually has and
 * from global user and model settings. TestSkipNominalOuter is a plain lookup over two static skip
 * tables, one keyed by millimetre text and one by inch fraction prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoMex.Data
{
    public static class RALRETIAClassNominalDiameters
    {
        /// <summary>
        /// Shared map from outer-diameter text to nominal text. It is null until
        /// UpdateReplaceNominalOuter first runs, and each call then replaces it with a new
        /// dictionary.
        /// </summary>
        public static Dictionary<string, string> ReplaceNominalOuter;

        public static Dictionary<string, string> ReplaceNominalOuterInitialMetric = new Dictionary<string, string>()
        {
            { "66.7","65"},
            { "73","65"},
            { "141.3","125"},
            { "165.1","150"}
        };
        /// <summary>
        /// Differs from the metric table in two keys, and both tables map to the same four nominal
        /// values. Keys are compared as exact strings, so "76.10" would not match "76.1".
        /// </summary>
        public static Dictionary<string, string> ReplaceNominalOuterInitialImperial = new Dictionary<string, string>()
        {
            { "66.7","65"},
            { "76.1","65"},
            { "139.7","125"},
            { "165.1","150"}
        };

        /// <summary>
        /// Only the exact, case-sensitive text "US" selects the imperial table, and any other
        /// assortment gets the metric one. A null assortment throws. The shared static instance is
        /// returned, not a copy, so a caller that edits it changes it for every later caller.
        /// </summary>
        public static Dictionary<string, string> GetReplaceNominalOuterCatalogus(string assortment)
        {
            if (assortment.Equals("US"))
            {
                return ReplaceNominalOuterInitialImperial;
            }
            else
            {
                return ReplaceNominalOuterInitialMetric;
            }
        }

        /// <summary>
        /// Maps millimetre text to the brand serie keys for which that value is skipped. An empty
        /// list means the value is skipped for every brand serie. Lookup is by exact text, which is
        /// why both "108" and "108.0", "133" and "133.0", and "159" and "159.0" are listed.
        /// </summary>
        public static Dictionary<string, List<string>> SkipNominalOuterMM = new Dictionary<string, List<string>>()
        {
            { "14", new List<string>(){ "vsh-sudopress-copper", "vsh-sudopress-copper-gas", "vsh-xpress-copper", "vsh-xpress-copper-gas"} },
            { "16", new List<string>(){ "vsh-sudopress-copper", "vsh-sudopress-copper-gas", "vsh-xpress-copper", "vsh-xpress-copper-gas"} },
            { "64", new List<string>() { "vsh-xpress-copper" } },
            { "101.6", new List<string>() },
            { "108.0", new List<string>() { "vsh-shurjoint", "vsh-shurjoint-fire", "vsh-shurjoint-orange", "vsh-shurjoint-stainless-304", "vsh-powerpress", "vsh-smartpress", "vsh-shurjoint-stainless-steel", "apollo-smartpress", "apollo-powerpress", "vsh-powerpress-gas"} },
            { "108", new List<string>() { "vsh-shurjoint", "vsh-shurjoint-fire", "vsh-shurjoint-orange", "vsh-shurjoint-stainless-304", "vsh-powerpress", "vsh-smartpress", "vsh-shurjoint-stainless-steel", "apollo-smartpress", "apollo-powerpress", "vsh-powerpress-gas"} },
            { "133.0", new List<string>() },
            { "133", new List<string>() },
            { "159", new List<string>() },
            { "159.0", new List<string>() }
        };
        /// <summary>
        /// Prefixes are checked with StartsWith, so each fraction is listed twice: with a dot and
        /// with a space between the whole number and the fraction.
        /// </summary>
        public static List<string> SkipNominalOuterInches = new List<string>()
        {
            "1.3/4",
            "1 3/4",
            "1.1/8",
            "1 1/8",
            "2.3/8",
            "2 3/8",
        };

        /// <summary>
        /// Returns true when value is skipped for brandserieKey. For example, "101.6" has an empty
        /// list, so it is skipped for any key, while "64" is skipped only for the one key in its
        /// list. Text containing '/' is then checked against the inch prefixes, so "1 3/4"" and
        /// "2.3/8 inch" both return true, and "3/4" returns false.
        /// </summary>
        public static bool TestSkipNominalOuter(string brandserieKey, string value)
        {
            if (SkipNominalOuterMM.TryGetValue(value, out List<string> brandSeriesKeys))
            {
                if (brandSeriesKeys.Count() == 0 || brandSeriesKeys.Contains(brandserieKey))
                {
                    return true;
                }
            }
            if (value.Contains('/'))
            {
                foreach (string skipInch in SkipNominalOuterInches)
                {
                    if (value.StartsWith(skipInch))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a fresh map from the 65, 125 and 150 outer diameters a pipe type does not use to
        /// the nominal they should read as. When outer-diameter naming is on, the model is metric
        /// and the caller allows it, pipeDiameters is read by its outer-diameter keys; otherwise it
        /// is read as nominal to outer. For example, keys containing "76.1" give {"66.7"-&gt;"65",
        /// "73"-&gt;"65"}.
        /// </summary>
        public static void UpdateReplaceNominalOuter(Dictionary<string, string> pipeDiameters, bool nominalUseOuterAllowed)
        {
            Dictionary<string, string> rno = new Dictionary<string, string>();
            if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric && nominalUseOuterAllowed)
            {
                // The if/else-if chain gives "76.1" priority, then "66.7", then "73". When several
                // 65 variants are present only the first one decides, so at most two entries per
                // nominal are added and Add never meets a duplicate key.
                if (pipeDiameters.ContainsKey("76.1"))
                {
                    rno.Add("66.7", "65");
                    rno.Add("73", "65");
                }
                else if (pipeDiameters.ContainsKey("66.7"))
                {
                    rno.Add("76.1", "65");
                    rno.Add("73", "65");
                }
                else if (pipeDiameters.ContainsKey("73"))
                {
                    rno.Add("66.7", "65");
                    rno.Add("76.1", "65");
                }
                if (pipeDiameters.ContainsKey("168.3"))
                {
                    rno.Add("165.1", "150");
                }
                else if (pipeDiameters.ContainsKey("165.1"))
                {
                    rno.Add("168.3", "150");
                }
                if (pipeDiameters.ContainsKey("141.3"))
                {
                    rno.Add("139.7", "125");
                }
                else if (pipeDiameters.ContainsKey("139.7"))
                {
                    rno.Add("141.3", "125");
                }
            }
            else
            {
                // Here pipeDiameters maps nominal to outer. A value of "66.7" under key "65"
                // yields {"76.1"->"65", "73"->"65"}, while an outer value not listed adds nothing
                // for that nominal.
                if (pipeDiameters.TryGetValue("65", out string value))
                {
                    if(value.Equals("76.1"))
                    {
                        rno.Add("66.7", "65");
                        rno.Add("73", "65");
                    }
                    else if (value.Equals("66.7"))
                    {
                        rno.Add("76.1", "65");
                        rno.Add("73", "65");
                    }
                    else if (value.Equals("73"))
                    {
                        rno.Add("66.7", "65");
                        rno.Add("76.1", "65");
                    }
                }
                if (pipeDiameters.TryGetValue("150", out value))
                {
                    if (value.Equals("168.3"))
                    {
                        rno.Add("165.1", "150");
                    }
                    else if (value.Equals("165.1"))
                    {
                        rno.Add("168.3", "150");
                    }
                }
                if (pipeDiameters.TryGetValue("125", out value))
                {
                    if (value.Equals("141.3"))
                    {
                        rno.Add("139.7", "125");
                    }
                    else if (value.Equals("139.7"))
                    {
                        rno.Add("141.3", "125");
                    }
                }
            }
            // Replaces the whole table; if no case matched it becomes empty, which clears earlier
            // replacements.
            ReplaceNominalOuter = rno;
        }

    }
}
