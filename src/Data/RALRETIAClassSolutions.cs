/*
 * Loads the embedded Solutions.json into a map from solution key to texts per language tag on
 * first use. It returns the text for the user's language, or "" when either the key or that
 * language is missing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CalvoMex.Data
{
    public static class RALRETIAClassSolutions
    {
        /// <summary>
        /// Outer key is the solution key; the inner map is keyed by culture tag such as "en-GB".
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> SolutionsLang = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);

        static RALRETIAClassSolutions()
        {
            JSonTools jsonTools = new JSonTools();
            jsonTools.LoadFromResource("Solutions.json", out SolutionsLang);
        }

        public static string GetSolutionLangDesc(string key)
        {
            if (SolutionsLang.TryGetValue(key, out var language))
            {
                if (language.TryGetValue(GlobalClass.MyGlobals.MyUserSettings.Language, out string langdesc))
                {
                    return langdesc;
                }
            }
            return "";
        }
    }
}
