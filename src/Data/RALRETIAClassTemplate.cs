/*
 * Holds a table of fitting and valve templates loaded from the embedded templates.json on first
 * use, keyed by template key, and answers lookups on it. The lookups return names, CSV settings,
 * connection counts and category data, mostly as a bool found flag with the value in an out
 * argument that is set to "", null, 0 or false on a miss. GetFamilyName combines the localized
 * template name with a localized category suffix through GetTemplateRevitCategory.
 * GetTemplateNameOfElem works the other way, from a Revit pipe fitting or accessory element to a
 * fixed template name chosen by the family's part type.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Autodesk.Revit.DB;

namespace CalvoMex.Data
{
    public static class RALRETIAClassTemplate
    {
        /// <summary>
        /// Describes one CSV column of a template.
        /// </summary>
        public struct CSVInfoStruct
        {
            public string CSVHeader;

            public string ETIMCode;

            public string ETIMMCCode;
            public string DrawingCode;
            public string PortNo;
        }

        /// <summary>
        /// One template as read from the JSON resource; NumberOfCon and SmartConn are returned
        /// together by GetTemplateNamelangNCon.
        /// </summary>
        public struct TemplateInfo
        {
            public string TemplateName;
            public string DefaultTypeName;
            public SingleLanguage TemplateNamelang;

            public string CSVName;
            public string MCCode;
            public string ECCode;
            public bool SwapDuplicate;
            public string Revit_Category;
            public string Compatible_Category;
            public string ProductGroup;
            public int NumberOfCon;
            public bool SmartConn;
            public List<CSVInfoStruct> CSVInfo;
        }

        /// <summary>
        /// Template key to its data; replaced as a whole by the static constructor through the out
        /// argument.
        /// </summary>
        public static Dictionary<string, TemplateInfo> RALRETIA_ClassTemplateInfo = new Dictionary<string, TemplateInfo>(StringComparer.InvariantCultureIgnoreCase);

        static RALRETIAClassTemplate()
        {
            JSonTools jsonTools = new JSonTools();
            jsonTools.LoadFromResource("templates.json", out RALRETIA_ClassTemplateInfo);
        }

        /// <summary>
        /// Sets every field to "", since a fresh struct starts with null strings.
        /// </summary>
        public static void CSVInfoStructInit(ref CSVInfoStruct infoStruct)
        {
            infoStruct.CSVHeader = "";
            infoStruct.ETIMCode = "";
            infoStruct.ETIMMCCode = "";
            infoStruct.DrawingCode = "";
            infoStruct.PortNo = "";
        }

        public static bool TestTemplateProductGroup(string templateKey, string productGroup)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                return value.ProductGroup.Equals(productGroup);
            }
            return false;
        }

        /// <summary>
        /// Compares the text form of the stored count, so 3 matches "3" but not "03" or " 3".
        /// </summary>
        public static bool TestTemplateNumberOfCon(string templateKey, string numberOfCon)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                return value.NumberOfCon.ToString().Equals(numberOfCon);
            }
            return false;
        }

        public static bool TemplateExists(string templateKey)
        {
            return RALRETIA_ClassTemplateInfo.ContainsKey(templateKey);
        }

        /// <summary>
        /// Returns the stored, non-localized name; GetTemplateNamelang gives the localized one.
        /// </summary>
        public static bool GetTemplateName(string templateKey, out string templateName)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                templateName = value.TemplateName;
                return true;
            }
            templateName = "";
            return false;
        }

        public static bool GetTemplateSwapDuplicate(string templateKey)
        {
            return RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value) && value.SwapDuplicate;
        }

        /// <summary>
        /// Turns the stored category into a GUI string key, e.g. "Pipe" looks up
        /// "revit_category_Pipe". It returns true for any known template, whatever text that lookup
        /// yields.
        /// </summary>
        public static bool GetTemplateRevitCategory(string templateKey, out string revitCategory)
        {

            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                revitCategory = GUIStrings.GetGUIString("revit_category_" + value.Revit_Category);
                return true;
            }
            revitCategory = "";
            return false;
        }

        /// <summary>
        /// Builds "localized name (localized category)". For example, name "Elbow" with category
        /// text "Pipe Fittings" gives "Elbow (Pipe Fittings)". When a non-empty brand already
        /// contains the name, ignoring case, the name is dropped, giving "(Pipe Fittings)". An
        /// empty category text leaves no suffix.
        /// </summary>
        public static bool GetFamilyName(string templateKey, string brand, out string familyname)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                familyname = value.TemplateNamelang.GetLangDesc();
                if (!brand.Equals("") && brand.ToUpper().Contains(familyname.ToUpper()))
                {
                    familyname = "";
                }
                GetTemplateRevitCategory(templateKey, out string family_suffix);
                if (family_suffix != "")
                {
                    if (familyname != "")
                    {
                        familyname += " ";
                    }
                    familyname += "(" + family_suffix + ")";
                }
                return true;
            }
            familyname = "";
            return false;
        }

        public static bool GetDefaultTypeName(string templateKey, out string defaultTypeName)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                defaultTypeName = value.DefaultTypeName;
                return true;
            }
            defaultTypeName = "";
            return false;
        }

        public static bool GetCSVName(string templateKey, out string csvName)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                csvName = value.CSVName;
                return true;
            }
            csvName = "";
            return false;
        }

        /// <summary>
        /// Hands out the List instance stored in the table, so changes the caller makes to it show
        /// up in later lookups.
        /// </summary>
        public static bool GetCSVInfo(string templateKey, out List<CSVInfoStruct> csvInfo)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                csvInfo = value.CSVInfo;
                return true;
            }
            csvInfo = null;
            return false;
        }

        /// <summary>
        /// Joins the column headers with commas, e.g. ["A", "B"] gives "A,B," and then "A,B".
        /// TrimEnd strips every trailing comma, so empty headers at the end vanish: ["A", ""] gives
        /// "A".
        /// </summary>
        public static bool GetCSVHeader(string templateKey, out string csvHeader)
        {
            csvHeader = "";
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                foreach (var headerinfo in value.CSVInfo)
                {
                    csvHeader = csvHeader + headerinfo.CSVHeader + ",";
                }
                csvHeader = csvHeader.TrimEnd(',');
                return true;
            }
            csvHeader = "";
            return false;
        }

        public static bool GetTemplateNamelang(string templateKey, out string templateNamelang)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                templateNamelang = value.TemplateNamelang.GetLangDesc();
                return true;
            }
            templateNamelang = "";
            return false;
        }

        /// <summary>
        /// Matches the non-localized TemplateName case-insensitively and returns the first key
        /// found in dictionary order.
        /// </summary>
        public static bool FindTemplateKeybyName(string templateName, out string templateKey)
        {
            templateKey = "";
            foreach (var kvp in RALRETIA_ClassTemplateInfo)
            {
                if (kvp.Value.TemplateName.Equals(templateName, StringComparison.InvariantCultureIgnoreCase))
                {
                    templateKey = kvp.Key;
                    return true;
                }
            }
            return false;
        }

        public static bool GetTemplateNamelangNCon(string templateKey, out string templateNamelang, out int templateNumberOfCon, out bool templateSmartConn)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                templateNamelang = value.TemplateNamelang.GetLangDesc();
                templateNumberOfCon = value.NumberOfCon;
                templateSmartConn = value.SmartConn;
                return true;
            }
            templateNamelang = "";
            templateNumberOfCon = 0;
            templateSmartConn = false;
            return false;
        }

        public static bool GetCSVMCCode(string templateKey, out string csvMCCode)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                csvMCCode = value.MCCode;
                return true;
            }
            csvMCCode = "";
            return false;
        }

        public static bool GetCSVECCode(string templateKey, out string csvECCode)
        {
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                csvECCode = value.ECCode;
                return true;
            }
            csvECCode = "";
            return false;
        }

        /// <summary>
        /// Collects every template key whose Compatible_Category equals this template's, using a
        /// case-sensitive comparison. The template itself always matches, so its own key is in the
        /// list and a known key gives true.
        /// </summary>
        public static bool GetCompatibleCategories(string templateKey, out List<string> compatibleCategories)
        {
            compatibleCategories = new List<string>();
            if (RALRETIA_ClassTemplateInfo.TryGetValue(templateKey, out var value))
            {
                string comparecat = value.Compatible_Category;
                foreach (var kvp in RALRETIA_ClassTemplateInfo)
                {
                    if (kvp.Value.Compatible_Category.Equals(comparecat))
                    {
                        compatibleCategories.Add(kvp.Key);
                    }
                }
                return compatibleCategories.Count > 0;
            }
            return false;
        }

        /// <summary>
        /// Maps a placed Revit family instance to a template name. A pipe fitting is mapped by its
        /// family's part type; a pipe accessory always gives "BallValve". Any other element,
        /// category or part type gives "".
        /// </summary>
        public static string GetTemplateNameOfElem(Element elem, bool valve)
        {
            if (elem is FamilyInstance elemfi && elem.Category != null)
            {
                if ((!valve && elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting))
                    || (valve && elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeAccessory))
                    )
                {
                    FamilySymbol famsym = elemfi.Symbol;
                    if (famsym != null)
                    {
                        Family fhdr = famsym.Family;
                        if (fhdr != null)
                        {
                            // The part type is read from the family, not from the instance or
                            // type, and compared as a raw integer.
                            int famkind = fhdr.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE).AsInteger();
                            if (!valve)
                            {
                                // The checks run in order and the first match wins; the plain
                                // numbers 32 and 28 are compared alongside the PartType members.
                                if (famkind == (int)PartType.SpudPerpendicular || famkind == (int)PartType.SpudAdjustable)
                                {
                                    return "Mechanical tee";
                                }
                                if (famkind == (int)PartType.Cap)
                                {
                                    return "EndCap";
                                }
                                if (famkind == (int)PartType.Union)
                                {
                                    return "Coupling standard";
                                }
                                if (famkind == (int)PartType.Cross)
                                {
                                    return "Cross";
                                }
                                if (famkind == (int)PartType.Elbow)
                                {
                                    return "Elbow standard";
                                }
                                if (famkind == 32)
                                {
                                    return "Coupling grooved flange Sh";
                                }
                                if (famkind == 28)
                                {
                                    return "Multiport 2 connections";
                                }
                                if (famkind == (int)PartType.Transition)
                                {
                                    return "Reducer standard";
                                }
                                if (famkind == (int)PartType.Tee)
                                {
                                    return "Tee standard";
                                }
                            }
                            else
                            {
                                return "BallValve";
                            }
                        }
                    }
                }
            }
            return "";
        }
    }
}
