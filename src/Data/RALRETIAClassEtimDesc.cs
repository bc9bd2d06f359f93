using CalvoMex.GlobalClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CalvoMex.Data
{
    /// <summary>
    /// ETIM code-to-description table, loaded once from EFEV.json by the static constructor.
    /// </summary>
    public static class RALRETIAClassEtimDesc
    {
        public static Dictionary<string, SingleLanguage> EtimDescLang;
        static RALRETIAClassEtimDesc()
        {
            // The out call below replaces this instance, so the comparer of the final dictionary
            // comes from JSonTools.
            EtimDescLang = new(StringComparer.InvariantCultureIgnoreCase);

            JSonTools classJSonTools = new JSonTools();
            classJSonTools.LoadFromResource("EFEV.json", out EtimDescLang);
        }

        /// <summary>
        /// return the translation of an etimkey (ex: EV012334) or EtimDesc if cannot be found.
        /// </summary>
        /// <param name="etimKey"></param>
        /// <returns></returns>
        public static string GetEtimDesc(string etimKey)
        {
            // The key is upper-cased before lookup, and a null key throws. A missing key returns
            // the text "unknown EtimKey", which then appears inside the composed GUI descriptions.
            if (EtimDescLang.TryGetValue(etimKey.ToUpper(), out var _findValue))
            {
                return _findValue.GetLangDesc();
            }
            return "unknown EtimKey";
        }

        /// <summary>
        /// return the ectim key of an EtimDesc
        /// </summary>
        public static string GetEtimKeybyDesc(string etimDesc)
        {
            // Linear search in enumeration order, and the first matching entry wins. When nothing
            // matches, the sentinel text is returned instead of "".
            foreach (var etimAttribute in EtimDescLang)
            {
                if (etimAttribute.Value.FindLangByDesc(etimDesc))
                {
                    return etimAttribute.Key;
                }
            }
            return "unknown EtimDesc";
        }
    }
}
