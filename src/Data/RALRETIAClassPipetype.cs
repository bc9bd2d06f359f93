/*
 * Loads a table of pipe types from an embedded JSON resource chosen by the user's assortment, and
 * answers lookups against it by pipe type key. The lookups build display names, product group
 * codes, diameter lists and per-diameter values, several of which switch to outer diameters when
 * the user setting NominalUseOuter and the global rvt_Metric flag are both set. The table is
 * filled by the static constructor on first use of the class, and a product group image is fetched
 * lazily and cached back into it. SingleLanguage holds one text per language tag and picks the one
 * matching the user's language setting.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Media.Imaging;

namespace CalvoMex.Data
{
    public static class RALRETIAClassPipetype
    {
        /// <summary>
        /// One entry of a pipe type's size table; both values are kept as text and parsed with the
        /// invariant culture where a number is needed, so a decimal point, not a comma, is
        /// expected.
        /// </summary>
        public struct PipeInfo
        {
            public string OuterDiameter;
            public string WallThickness;
        }
        /// <summary>
        /// Everything known about one pipe type, as read from the JSON resource; being a struct, a
        /// value taken out of the dictionary is a copy, so changes must be stored back under its
        /// key to persist.
        /// </summary>
        public struct PipeTypeInfo
        {
            public string ProductGroupName;
            public string ProductGroupCode;
            public string ProductGroupFlexCode;
            public SingleLanguage DescLang;
            public SingleLanguage MaterialNameLang;
            public string EtimColorCode;
            public string EtimMaterialCode;
            public string Roughness;
            public RALRETIAClassItemFilter ItemFilter;
            /// <summary>
            /// Decides the unit reported for this type's diameters: true gives "mm", false gives
            /// the inch mark in GetSinglePipetypeDiametersDescription.
            /// </summary>
            public bool LengthInMM;
            /// <summary>
            /// Keyed by the nominal diameter text; GetPipetypeDiametersMM and the single-diameter
            /// lookups use that key to reach the outer diameter.
            /// </summary>
            public Dictionary<string, PipeInfo> Pipes;
            /// <summary>
            /// Not read from the JSON, so it starts null and is filled only by
            /// GetPipetypeProductGroupImage.
            /// </summary>
            [JsonIgnore]
            public BitmapImage Image;
        }

        /// <summary>
        /// Pipe type key to its data; replaced as a whole by LoadRALRETIAClassPipetype through the
        /// out argument.
        /// </summary>
        public static Dictionary<string, PipeTypeInfo> RALRETIA_ClassPipetype = new Dictionary<string, PipeTypeInfo>();

        /// <summary>
        /// Replaces the whole table; call it again after Assortment changes, because the static
        /// constructor runs only once.
        /// </summary>
        public static void LoadRALRETIAClassPipetype()
        {
            JSonTools jsonTools = new JSonTools();
            // The resource name is built from the assortment, e.g. Assortment "EU" reads
            // "pipetype_EU.json".
            jsonTools.LoadFromResource("pipetype_" + GlobalClass.MyGlobals.MyUserSettings.Assortment + ".json", out RALRETIA_ClassPipetype);
        }

        /// <summary>
        /// Builds a list with each type's description followed by one "nominal;inner;outer;wall"
        /// line per size. For example, nominal "15" with outer "22" and wall "1.2" gives inner 22 -
        /// 2 × 1.2 = 19.6 and the line "15;19.6;22;1.2".
        /// </summary>
        public static void EnumeratePipetypes()
        {
            List<string> debuglist = new List<string>();
            foreach (var kvp in RALRETIA_ClassPipetype)
            {
                debuglist.Add(kvp.Value.DescLang.GetLangDesc());
                foreach (var kvp2 in kvp.Value.Pipes)
                {
                    double outDia;
                    // A value that fails to parse leaves 0, so a bad wall thickness yields inner
                    // equal to outer.
                    Double.TryParse(kvp2.Value.OuterDiameter, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out outDia);
                    double wallThickness;
                    Double.TryParse(kvp2.Value.WallThickness, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out wallThickness);
                    double innerDia = outDia - 2 * wallThickness;
                    // innerDia is formatted with the current culture, so a decimal comma is turned
                    // into a point to match the invariant texts beside it.
                    string debugstr1 = kvp2.Key + ";" + innerDia.ToString().Replace(",", ".") + ";" + kvp2.Value.OuterDiameter + ";" + kvp2.Value.WallThickness;
                    debuglist.Add(debugstr1);

                }
            }


        }

        /// <summary>
        /// Runs before the first access to any member, so every lookup sees the table loaded for
        /// the Assortment in effect at that moment.
        /// </summary>
        static RALRETIAClassPipetype()
        {
            LoadRALRETIAClassPipetype();
        }

        /// <summary>
        /// Builds "description - (group code,flex)" from the non-empty parts. For example,
        /// description "Press pipe", group "Alpha", code "AB1" and flex "X2" give "Press pipe -
        /// (Alpha AB1,X2)"; the flex code is still appended after an empty code, giving "(Alpha
        /// ,X2)". An unknown key gives "".
        /// </summary>
        public static string GetPipetypeName(string key, bool hidematerial, bool inGUI)
        {
            string result = "";
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                if (!value.DescLang.GetLangDesc().Equals(""))
                {
                    result = result + value.DescLang.GetLangDesc() + " ";
                }
                if (!value.ProductGroupName.Equals(""))
                {
                    result = result + "- (" + value.ProductGroupName + " ";
                    if (!value.ProductGroupCode.Equals(""))
                    {
                        result += value.ProductGroupCode;
                    }
                    if (!value.ProductGroupFlexCode.Equals(""))
                    {
                        result = result + "," + value.ProductGroupFlexCode;
                    }
                    result += ") ";
                }
                // Trim removes the trailing space left by the description or by ") " before any
                // suffix is added.
                result = result.Trim();
                // The " od" suffix is added only when hidematerial is set and outer diameters are
                // in use, matching the diameters GetPipetypeDiametersMM returns in that mode.
                if (hidematerial && GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric)
                {
                    result += " od";
                }
            }
            return result;
        }

        /// <summary>
        /// Joins material (unless hidematerial), group name, group code and description with single
        /// spaces, skipping empty parts; unlike GetPipetypeName, the " od" suffix here does not
        /// depend on hidematerial.
        /// </summary>
        public static string GetPipetypeNameOld(string key, bool hidematerial)
        {
            string result = "";
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                if (!hidematerial && !value.MaterialNameLang.GetLangDesc().Equals(""))
                {
                    result = result + value.MaterialNameLang.GetLangDesc() + " ";
                }
                if (!value.ProductGroupName.Equals(""))
                {
                    result = result + value.ProductGroupName + " ";
                }
                if (!value.ProductGroupCode.Equals(""))
                {
                    result = result + value.ProductGroupCode + " ";
                }
                if (!value.DescLang.GetLangDesc().Equals(""))
                {
                    result = result + value.DescLang.GetLangDesc() + " ";
                }
                result = result.Trim();
                if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric)
                {
                    result += " od";
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the material text in the user's language, trimmed, or "" for an unknown key or
        /// empty text.
        /// </summary>
        public static string GetPipetypeMaterialName(string key)
        {
            string result = "";
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                if (!value.MaterialNameLang.GetLangDesc().Equals(""))
                {
                    result = value.MaterialNameLang.GetLangDesc();
                }
                result = result.Trim();
            }
            return result;
        }

        /// <summary>
        /// Returns the trimmed product group code, or "" when the key is unknown or the code is
        /// empty.
        /// </summary>
        public static string GetPipetypeProductGroupCode(string key)
        {
            string result = "";
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                if (!value.ProductGroupCode.Equals(""))
                {
                    result = value.ProductGroupCode;
                }
                result = result.Trim();
            }
            return result;
        }

        /// <summary>
        /// Lists the flex code first, when present, then the group code unless it equals the flex
        /// code. For example, flex "X2" and code "AB1" give ["X2", "AB1"], while both "AB1" give
        /// ["AB1"].
        /// </summary>
        public static List<string> GetPipetypeProductGroupFlexCodes(string key)
        {
            List<string> result = new List<string>();
            string tempresult = "";
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                if (!value.ProductGroupFlexCode.Equals(""))
                {
                    tempresult = value.ProductGroupFlexCode;
                    tempresult = tempresult.Trim();
                    result.Add(tempresult);
                }
                // The group code is added even when it is empty, so a type with neither code
                // yields a list holding one "".
                tempresult = value.ProductGroupCode;
                tempresult = tempresult.Trim();
                if (!result.Contains(tempresult))
                {
                    result.Add(tempresult);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the cached image, or on a first call fetches the item group for the type's
        /// product group code and builds the image from its URL; returns null for an unknown key or
        /// when no item group is found.
        /// </summary>
        public static BitmapImage GetPipetypeProductGroupImage(string key)
        {
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                // A failed lookup stores nothing, so the fetch is retried on every later call
                // until it succeeds.
                if (value.Image == null)
                {
                    string result = "";
                    if (!value.ProductGroupCode.Equals(""))
                    {
                        result = value.ProductGroupCode;
                        result = result.Trim();
                        if (!result.Equals("")
                            && value.Image == null
                            )
                        {
                            string ImageQuery = "?W=86";
                            // The item group is looked up by the key "ig:" + code + ":main", e.g.
                            // code "AB1" gives "ig:AB1:main".
                            AlgoliaClassItemGroup itemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + result + ":main");
                            if (itemGroup != null)
                            {
                                value.Image = new BitmapImage(new Uri(itemGroup.image + ImageQuery, UriKind.Absolute));
                                // value is a copy of the struct, so without writing it back the
                                // image would be fetched again on every call.
                                RALRETIA_ClassPipetype[key] = value;
                            }


                        }
                    }

                }
                return value.Image;
            }
            return null;
        }


        /// <summary>
        /// Maps each size's nominal diameter to its outer diameter and reports in metric whether
        /// the type is measured in mm; an unknown key gives an empty map and metric false.
        /// </summary>
        public static Dictionary<string, string> GetPipetypeDiametersMM(string key, out bool metric)
        {
            metric = false;
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                metric = value.LengthInMM;
                foreach (KeyValuePair<string, PipeInfo> kvp in value.Pipes)
                {
                    var nominaldiameter = kvp.Key;
                    var outerdiameter = kvp.Value.OuterDiameter;

                    // In outer-diameter mode the key becomes the outer diameter too, e.g. "15" →
                    // "22" turns into "22" → "22".
                    if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric)
                    {
                        nominaldiameter = kvp.Value.OuterDiameter;
                    }
                    // Dictionary.Add throws if two sizes produce the same key, which in
                    // outer-diameter mode happens when two sizes share an outer diameter.
                    result.Add(nominaldiameter, outerdiameter);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns diamstr unchanged unless outer-diameter mode is on and diamstr is a known size
        /// of this type, in which case its outer diameter is returned.
        /// </summary>
        public static string GetSinglePipetypeDiameters(string key, string diamstr, out bool lengthInMM)
        {
            string diameter = diamstr;
            // An unknown key reports mm, the same default as GetPipetypeLengthInMM.
            lengthInMM = true;
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                lengthInMM = value.LengthInMM;
                if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric
                    && value.Pipes.TryGetValue(diamstr, out var pipeInfo)
                    )
                {
                    diameter = pipeInfo.OuterDiameter;
                }
            }
            return diameter;
        }

        /// <summary>
        /// Same conversion as GetSinglePipetypeDiameters without reporting the unit.
        /// </summary>
        public static string GetSinglePipetypeDiameterConverted(string key, string diamstr)
        {
            string diameter = diamstr;
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric
                    && value.Pipes.TryGetValue(diamstr, out var pipeInfo)
                    )
                {
                    diameter = pipeInfo.OuterDiameter;
                }
            }

            return diameter;
        }

        /// <summary>
        /// units is the inch mark for types not measured in mm and "mm" otherwise, including for an
        /// unknown key.
        /// </summary>
        public static string GetSinglePipetypeDiametersDescription(string key, string diamstr, out string units)
        {
            bool lengthInMM;
            string result = GetSinglePipetypeDiameters(key, diamstr, out lengthInMM);
            if (!lengthInMM)
            {
                units = "\"";
                return result;
            }
            units = "mm";
            return result;
        }

        public static RALRETIAClassItemFilter GetPipetypeItemFilter(string key)
        {
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                return value.ItemFilter;
            }
            return null;
        }

        /// <summary>
        /// Unknown keys count as measured in mm.
        /// </summary>
        public static bool GetPipetypeLengthInMM(string key)
        {
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                return value.LengthInMM;
            }
            return true;
        }

        /// <summary>
        /// Null and missing codes both come back as "", as in GetPipetypeItemEtimMaterialCode.
        /// </summary>
        public static string GetPipetypeItemEtimColorCode(string key)
        {
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                if (value.EtimColorCode != null)
                {
                    return value.EtimColorCode;
                }
            }
            return "";
        }

        public static string GetPipetypeItemEtimMaterialCode(string key)
        {
            if (RALRETIA_ClassPipetype.TryGetValue(key, out var value))
            {
                if (value.EtimMaterialCode != null)
                {
                    return value.EtimMaterialCode;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the first key, in dictionary order, whose description in the user's language
        /// occurs anywhere in name, compared case-insensitively through ToUpper; "" when none
        /// matches.
        /// </summary>
        public static string FindLANDELIAPipetypeByPipeTypeName(string name, double pipeDiameter)
        {
            foreach (var kvp in RALRETIA_ClassPipetype)
            {
                string dsclangsearch = kvp.Value.DescLang.GetLangDesc();
                // An empty description is contained in every name, so such an entry matches
                // whatever name is passed.
                if (name.ToUpper().Contains(dsclangsearch.ToUpper()))
                {
                    return kvp.Key;
                }
            }
            return "";
        }

        //returns the key of the first pipe type whose description occurs in the given pipe type name
        public static string FindOuterDiameterinLANDELIAPipetypes(string pipeTypeName, double pipeDiameter)
        {
            string productkey = FindLANDELIAPipetypeByPipeTypeName(pipeTypeName, pipeDiameter);
            if (!productkey.Equals(""))
            {
                RALRETIA_ClassPipetype.TryGetValue(productkey, out var value);
            }
            foreach (var kvp in RALRETIA_ClassPipetype)
            {
                string dsclangsearch = kvp.Value.DescLang.GetLangDesc();
                if (pipeTypeName.ToUpper().Contains(dsclangsearch.ToUpper()))
                {
                    return kvp.Key;
                }
            }

            return "";
        }
    }

    /// <summary>
    /// One text per supported language, read from JSON properties named by their culture tags.
    /// </summary>
    public class SingleLanguage
    {
        [JsonProperty(PropertyName = "nl-NL")]
        public string nlNL { get; set; }

        [JsonProperty(PropertyName = "de-DE")]
        public string deDE { get; set; }

        [JsonProperty(PropertyName = "fr-FR")]
        public string frFR { get; set; }

        [JsonProperty(PropertyName = "en-GB")]
        public string enGB { get; set; }

        [JsonProperty(PropertyName = "sv-SE")]
        public string svSE { get; set; }



        /// <summary>
        /// Picks the text for the user's language, with nl-BE sharing nlNL, de-CH sharing deDE, and
        /// fr-BE and fr-CH sharing frFR. An empty text or an unlisted language falls back to enGB.
        /// </summary>
        public string GetLangDesc()
        {
            switch (GlobalClass.MyGlobals.MyUserSettings.Language)
            {
                case "nl-NL":
                    if (!String.IsNullOrEmpty(nlNL))
                        return nlNL;
                    break;
                case "nl-BE":
                    if (!String.IsNullOrEmpty(nlNL))
                        return nlNL;
                    break;
                // en-GB returns enGB as it is, with no emptiness check.
                case "en-GB":
                    return enGB;
                case "de-DE":
                    if (!String.IsNullOrEmpty(deDE))
                        return deDE;
                    break;
                case "de-CH":
                    if (!String.IsNullOrEmpty(deDE))
                        return deDE;
                    break;
                case "fr-FR":
                    if (!String.IsNullOrEmpty(frFR))
                        return frFR;
                    break;
                case "fr-BE":
                    if (!String.IsNullOrEmpty(frFR))
                        return frFR;
                    break;
                case "fr-CH":
                    if (!String.IsNullOrEmpty(frFR))
                        return frFR;
                    break;


                case "sv-SE":
                    if (!String.IsNullOrEmpty(svSE))
                        return svSE;
                    break;
            }




            return enGB;
        }

        /// <summary>
        /// Compares desc case-insensitively with the text for the user's language only. Unlike
        /// GetLangDesc there is no fallback to enGB, so an empty slot or an unlisted language gives
        /// false.
        /// </summary>
        public bool FindLangByDesc(string desc)
        {
            switch (GlobalClass.MyGlobals.MyUserSettings.Language)
            {
                case "nl-NL":
                    return !String.IsNullOrEmpty(nlNL) && nlNL.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
                case "nl-BE":
                    return !String.IsNullOrEmpty(nlNL) && nlNL.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
                case "en-GB":
                    return !String.IsNullOrEmpty(enGB) && enGB.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
                case "de-DE":
                    return !String.IsNullOrEmpty(deDE) && deDE.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
                case "de-CH":
                    return !String.IsNullOrEmpty(deDE) && deDE.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
                case "fr-FR":
                    return !String.IsNullOrEmpty(frFR) && frFR.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
                case "fr-BE":
                    return !String.IsNullOrEmpty(frFR) && frFR.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
                case "fr-CH":
                    return !String.IsNullOrEmpty(frFR) && frFR.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
                case "sv-SE":
                    return !String.IsNullOrEmpty(svSE) && svSE.Equals(desc, StringComparison.InvariantCultureIgnoreCase);



            }
            return false;
        }

        /// <summary>
        /// Compares desc with the user's language text after both have their dashes turned into
        /// spaces. For example, "Alpha-Pro" matches "Alpha – Pro", since both become "Alpha Pro".
        /// </summary>
        public bool FindBrandseriesByDesc(string desc)
        {
            desc = desc.Replace("-", " ");
            string checkdesc = GetLangDesc();
            if (!checkdesc.Equals(""))
            {
                // Spaced dashes are replaced before bare ones so that " – " collapses to one
                // space; replacing "–" first would leave three spaces and break the match.
                checkdesc = checkdesc.Replace(" – ", " ");
                checkdesc = checkdesc.Replace(" - ", " ");
                checkdesc = checkdesc.Replace("–", " ");
                checkdesc = checkdesc.Replace("-", " ");
                return checkdesc.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
            }
            return false;
        }


        /// <summary>
        /// True when desc equals any non-empty language text, ignoring case and the user's language
        /// setting.
        /// </summary>
        public bool TestAnyLang(string desc)
        {
            return !String.IsNullOrEmpty(nlNL) && nlNL.Equals(desc, StringComparison.InvariantCultureIgnoreCase)
                || !String.IsNullOrEmpty(enGB) && enGB.Equals(desc, StringComparison.InvariantCultureIgnoreCase)
                || !String.IsNullOrEmpty(deDE) && deDE.Equals(desc, StringComparison.InvariantCultureIgnoreCase)
                || !String.IsNullOrEmpty(frFR) && frFR.Equals(desc, StringComparison.InvariantCultureIgnoreCase)
                || !String.IsNullOrEmpty(svSE) && svSE.Equals(desc, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
