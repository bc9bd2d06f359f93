/*
 * Loads warnings for pairs of application and brand series from an embedded JSON resource when the
 * class is first used. GetWarning reports whether a pair has a warning and returns its short or
 * long localized text. GUIComboItem is a separate plain holder of an image, a text and a tooltip
 * for list display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CalvoMex;
using static CalvoMex.Data.AlgoliaDataConnect;

namespace CalvoMex.Data
{
public class GUIComboItem
    {
        public System.Windows.Media.ImageSource Image { get; set; }
        public string Text { get; set; }

        public string ToolTipText { get; set; }
    }
    
    public static class RALRETIAClassApplicationBrandSerieWarning
    {
        /// <summary>
        /// The static constructor fills this list. Entries are searched in list order, so the first
        /// matching entry wins.
        /// </summary>
        public static List<WarningStruct> RALRETIA_ClassApplicationBrandSerieWarning = new List<WarningStruct>();

        public struct WarningStruct
        {
            public string Application;
            public List<string> BrandSeries;
            public SingleLanguage WarningLong;
            public SingleLanguage WarningShort;
        }

        static RALRETIAClassApplicationBrandSerieWarning()
        {
            JSonTools jt = new JSonTools();
            jt.LoadFromResource("applbrandwarning.json", out RALRETIA_ClassApplicationBrandSerieWarning);
        }

        public static bool GetWarning(string application, string brandserie, bool shortstring, out string warningstring)
        {
            warningstring = "";
            foreach (var ws in RALRETIA_ClassApplicationBrandSerieWarning)
            {
                // The application matches ignoring case, but the brand series below matches only
                // exactly, because List.Contains uses case-sensitive string equality. So "Heating"
                // and "heating" both hit, while a brand series with different casing misses.
                if (ws.Application.Equals(application, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (ws.BrandSeries.Contains(brandserie))
                    {
                        if (shortstring)
                        {
                            warningstring = ws.WarningShort.GetLangDesc();
                        }
                        else
                        {
                            warningstring = ws.WarningLong.GetLangDesc();
                        }
                        return true;
                    }
                }
            }
            return false;
        }
    }

}
