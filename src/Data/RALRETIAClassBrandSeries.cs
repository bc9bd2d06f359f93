/*
 * Keeps static tables of brand series and product series, loaded from embedded JSON resources
 * chosen by the user's assortment, and answers lookups on them. The static constructor fills
 * BrandSerieInfo and ProductSeries. GetAllProductSeries can swap in another assortment's data for
 * a moment and then reload the user's. Most lookups take a brand-series key and return an empty
 * string, false, null or -1 when the key is absent. Images are fetched from the item-group store
 * on first request and cached on the entry, and descriptions are assembled from ETIM keys through
 * RALRETIAClassEtimDesc.
 */
using CalvoMex.BLogic;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace CalvoMex.Data
{
    public static class RALRETIAClassBrandSeries
    {
        /// <summary>
        /// One brand series entry as read from the brandseries JSON; the image fields are set at
        /// run time by GetBrandSerieImage.
        /// </summary>
        public class BrandSerieInfoStruct
        {
            /// <summary>
            /// Its language text is matched by AlgoliaBrandSerieToBrandSerieKey and supplies the
            /// description returned by the lookup methods.
            /// </summary>
            public SingleLanguage BrandSerieLang;
            /// <summary>
            /// ETIM key of the connection; empty means the description builders leave out the
            /// connection part.
            /// </summary>
            public string BrandSerieConnection;

            /// <summary>
            /// ETIM keys written after the connection text; empty entries are skipped.
            /// </summary>
            public string[] BrandSerieContour;
            /// <summary>
            /// ETIM keys of materials, joined with commas in the GUI descriptions; empty entries
            /// are skipped.
            /// </summary>
            public string[] BrandSerieMaterial;
            public bool BrandSerieThickWalled;
            /// <summary>
            /// Returned by GetBrandSerieCSVName.
            /// </summary>
            public string ProductSeries_in_CSV_Name;
            /// <summary>
            /// Key into ProductSeries; it links this brand series to a product series for
            /// visibility and for GetAllProductSeries.
            /// </summary>
            public string ProductSeries;
            /// <summary>
            /// Chooses the unit of the PipesMinLength keys and values: millimetres when true,
            /// inches otherwise.
            /// </summary>
            public bool LengthInMM;
            /// <summary>
            /// Group codes used to build the item group id "ig:&lt;code&gt;:main"; an empty code
            /// means no image is fetched.
            /// </summary>
            public string ImageCodeValve;
            public string ImageCodeFitting;
            /// <summary>
            /// Left out of JSON by the attribute, so it is only ever set at run time.
            /// </summary>
            [JsonIgnore]
            public BitmapImage ImageValve;
            public BitmapImage ImageFitting;
            public bool OnlyIfBIMReady;
            /// <summary>
            /// Keys and values are number strings parsed with the invariant culture, in the unit
            /// chosen by LengthInMM.
            /// </summary>
            public Dictionary<string, string> PipesMinLength;//fromOuterDiameter:MinLength

        }
        /// <summary>
        /// The loaders assign this field through an out parameter, so each load replaces the
        /// dictionary created here.
        /// </summary>
        public static Dictionary<string, BrandSerieInfoStruct> BrandSerieInfo = new Dictionary<string, BrandSerieInfoStruct>(StringComparer.InvariantCultureIgnoreCase);

        public static Dictionary<string, SingleLanguage> ProductSeries = new Dictionary<string, SingleLanguage>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Product series keys that GetBrandSerieVisible treats as hidden.
        /// </summary>
        public static List<string> ProductSeriesHidden = new List<string>();
        /// <summary>
        /// Brand series keys that GetBrandSerieVisible treats as hidden.
        /// </summary>
        public static List<string> BrandSeriesHidden = new List<string>();

        /// <summary>
        /// Runs on first use of the class, so the loaded data follows the assortment in the user
        /// settings at that moment.
        /// </summary>
        static RALRETIAClassBrandSeries()
        {
            LoadRALRETIAClassBrandSeries();
        }

        /// <summary>
        /// Builds resource names from the assortment; for example, assortment A gives
        /// "productseries_A.json" and "brandseries_A.json". Calling it again reloads both tables
        /// for the current assortment.
        /// </summary>
        public static void LoadRALRETIAClassBrandSeries()
        {
            JSonTools classJSonTools = new JSonTools();
            string productSeriesJSon = "productseries_" + GlobalClass.MyGlobals.MyUserSettings.Assortment + ".json";
            classJSonTools.LoadFromResource(productSeriesJSon, out ProductSeries);
            string brandSeriesJSon = "brandseries_" + GlobalClass.MyGlobals.MyUserSettings.Assortment + ".json";
            classJSonTools.LoadFromResource(brandSeriesJSon, out BrandSerieInfo);
        }

        /// <summary>
        /// Scans BrandSerieInfo in dictionary order and returns the key of the first entry whose
        /// language text matches desc. A null desc or no match gives an empty key and false.
        /// </summary>
        public static bool AlgoliaBrandSerieToBrandSerieKey(string desc, out string brandSerieKey)
        {
            if (desc != null)
            {
                foreach (var brandSerieInfo in BrandSerieInfo)
                {
                    if (brandSerieInfo.Value.BrandSerieLang.FindBrandseriesByDesc(desc))
                    {
                        brandSerieKey = brandSerieInfo.Key;
                        return true;
                    }
                }
            }
            brandSerieKey = "";
            return false;
        }

        /// <summary>
        /// Maps each product series key to its description, but only for product series used by at
        /// least one brand series. For an assortment other than the user's, both shared tables are
        /// loaded for that assortment during the scan and reloaded for the user's afterwards. Other
        /// readers of these static fields see the swapped data in between.
        /// </summary>
        public static Dictionary<string, string> GetAllProductSeries(string assortment)
        {
            if (!assortment.Equals(GlobalClass.MyGlobals.MyUserSettings.Assortment))
            {
                JSonTools classJSonTools = new JSonTools();
                string productSeriesJSon = "productseries_" + assortment + ".json";
                classJSonTools.LoadFromResource(productSeriesJSon, out ProductSeries);
                string brandSeriesJSon = "brandseries_" + assortment + ".json";
                classJSonTools.LoadFromResource(brandSeriesJSon, out BrandSerieInfo);
            }
            Dictionary<string, string> productSerieLang = new Dictionary<string, string>();
            foreach (var productSerie in ProductSeries)
            {
                foreach (var brandSerie in BrandSerieInfo)
                {
                    // The break stops at the first matching brand series, so Add never meets the
                    // same product key twice.
                    if (brandSerie.Value.ProductSeries.Equals(productSerie.Key))
                    {
                        productSerieLang.Add(productSerie.Key, productSerie.Value.GetLangDesc());
                        break;
                    }
                }
            }
            // Restores the user's assortment so that later lookups use it again.
            if (!assortment.Equals(GlobalClass.MyGlobals.MyUserSettings.Assortment))
            {
                JSonTools classJSonTools = new JSonTools();
                string productSeriesJSon = "productseries_" + GlobalClass.MyGlobals.MyUserSettings.Assortment + ".json";
                classJSonTools.LoadFromResource(productSeriesJSon, out ProductSeries);
                string brandSeriesJSon = "brandseries_" + GlobalClass.MyGlobals.MyUserSettings.Assortment + ".json";
                classJSonTools.LoadFromResource(brandSeriesJSon, out BrandSerieInfo);
            }
            return productSerieLang;
        }

        /// <summary>
        /// Returns the valve or fitting image of a brand series and fetches it on first request.
        /// When the cached image is null and the entry has a group code, it reads item group
        /// "ig:&lt;code&gt;:main" and builds a BitmapImage from its image URL with "?W=86"
        /// appended. A missing group, an empty code or an empty URL leaves the image null, so the
        /// fetch runs again on the next call. An unknown key returns null.
        /// </summary>
        public static BitmapImage GetBrandSerieImage(string brandSerieKey, bool valve)
        {
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                // Fetches only when the requested kind of image is not yet cached.
                if ((valve && _findBrandSerie.ImageValve == null) || (!valve && _findBrandSerie.ImageFitting == null))
                {
                    string groupCode;
                    if (valve)
                        groupCode = _findBrandSerie.ImageCodeValve;
                    else
                        groupCode = _findBrandSerie.ImageCodeFitting;
                    if (!groupCode.Equals(""))
                    {
                        // Appended as-is to the image URL.
                        string sExt = "?W=86";
                        AlgoliaClassItemGroup algoliaItemGroupMain = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + groupCode + ":main");
                        if (algoliaItemGroupMain != null)
                        {
                            if (valve)
                            {
                                if (algoliaItemGroupMain.image != null && !algoliaItemGroupMain.image.Equals(""))
                                    _findBrandSerie.ImageValve = new BitmapImage(new Uri(algoliaItemGroupMain.image + sExt, UriKind.Absolute));
                                else
                                    _findBrandSerie.ImageValve = null;
                            }
                            else
                            {
                                if (algoliaItemGroupMain.image != null && !algoliaItemGroupMain.image.Equals(""))
                                    _findBrandSerie.ImageFitting = new BitmapImage(new Uri(algoliaItemGroupMain.image + sExt, UriKind.Absolute));
                                else
                                    _findBrandSerie.ImageFitting = null;
                            }
                            // The entry is a class, so the image is already set on the stored
                            // object; this line stores the same reference again.
                            BrandSerieInfo[brandSerieKey] = _findBrandSerie;
                        }
                    }
                }
                if (valve)
                    return _findBrandSerie.ImageValve;
                return _findBrandSerie.ImageFitting;
            }
            return null;
        }

        /// <summary>
        /// Get the brandserie is visible or not in the catalogus
        /// </summary>
        public static bool GetBrandSerieVisible(string brandSerieKey)
        {
            bool visible = false;
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                // True only when the key exists and neither the key nor its product series is in a
                // hidden list.
                visible = (!BrandSeriesHidden.Contains(brandSerieKey)) && (!ProductSeriesHidden.Contains(_findBrandSerie.ProductSeries));
            }
            return visible;
        }

        /// <summary>
        /// return the name of the brandserie as used in algolia else return ""
        /// </summary>
        public static string GetAlgoliaBrandSerie(string brandSerieKey)
        {
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                // Turns the description into slug form. It lowercases the text, then replaces " -
                // " with "-", then replaces the remaining spaces with "-". Example: "Alpha - Beta
                // Gamma" becomes "alpha-beta-gamma". Replacing single spaces first would give
                // "alpha---beta-gamma".
                return _findBrandSerie.BrandSerieLang.GetLangDesc().ToLower().Replace(" - ", "-").Replace(" ", "-");
            }
            return "";
        }

        /// <summary>
        /// return the name of the brandserie from the json else return ""
        /// </summary>
        public static string GetBrandSerieLangDesc(string brandSerieKey)
        {
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                return _findBrandSerie.BrandSerieLang.GetLangDesc();
            }
            return "";
        }
        /// <summary>
        /// return the connection of the brandserie from the json else return ""
        /// </summary>
        public static string GetBrandSerieConnection(string brandSerieKey)
        {
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                // An empty connection returns the same "" as a missing key.
                if (!_findBrandSerie.BrandSerieConnection.Equals(""))
                    return _findBrandSerie.BrandSerieConnection;
            }
            return "";
        }

        /// <summary>
        /// Builds the description and, when a connection exists, appends " (", the connection text,
        /// a space, the contour texts joined by commas, and ")". Example: description D, connection
        /// C and contours [K1, "", K2] give "D (C K1,K2)".
        /// </summary>
        public static string GetBrandSerieGUILangDescOld(string brandSerieKey)
        {
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                string langDesc = _findBrandSerie.BrandSerieLang.GetLangDesc();

                if (!_findBrandSerie.BrandSerieConnection.Equals(""))
                {
                    langDesc += " (";
                    langDesc += CalvoMex.Data.RALRETIAClassEtimDesc.GetEtimDesc(_findBrandSerie.BrandSerieConnection);

                    bool First = true;
                    foreach (string etimKey in _findBrandSerie.BrandSerieContour)
                    {
                        if (!etimKey.Equals(""))
                        {
                            if (First)
                            {
                                langDesc += " ";
                                First = false;
                            }
                            else
                                langDesc += ",";

                            langDesc += CalvoMex.Data.RALRETIAClassEtimDesc.GetEtimDesc(etimKey);
                        }
                    }
                    langDesc += ")";
                }
                return langDesc;
            }
            return "";
        }

        /// <summary>
        /// return the GUI langDesc
        /// </summary>
        public static string GetBrandSerieGUILangDesc(string brandSerieKey)
        {
            // Builds "wall - materials - connection contours". The wall text comes from GUI
            // strings according to the thick-walled flag. The material texts are joined with
            // commas and followed by " - " when the material array is not empty. The connection
            // and its contours come last, as in the old variant but without parentheses. Example:
            // thin-walled, materials [M1, M2], connection C and contours [K1] give "<thin> - M1,M2
            // - C K1". Without a connection the text ends in " - ".
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                string langDesc = "";

                if (_findBrandSerie.BrandSerieThickWalled)
                    langDesc += GUIStrings.GetGUIString("catalogus_thickwalled");
                else
                    langDesc += GUIStrings.GetGUIString("catalogus_thinwalled");
                langDesc += " - ";

                if (_findBrandSerie.BrandSerieMaterial != null && _findBrandSerie.BrandSerieMaterial.Count() > 0)
                {
                    bool First = true;
                    foreach (string etimKey in _findBrandSerie.BrandSerieMaterial)
                    {
                        if (!etimKey.Equals(""))
                        {
                            if (First)
                                First = false;
                            else
                                langDesc += ",";

                            langDesc += CalvoMex.Data.RALRETIAClassEtimDesc.GetEtimDesc(etimKey);
                        }
                    }
                    // Added even when every material key is empty, because only the array length
                    // is checked.
                    langDesc += " - ";
                }

                if (!_findBrandSerie.BrandSerieConnection.Equals(""))
                {
                    langDesc += CalvoMex.Data.RALRETIAClassEtimDesc.GetEtimDesc(_findBrandSerie.BrandSerieConnection);

                    bool First = true;
                    foreach (string etimKey in _findBrandSerie.BrandSerieContour)
                    {
                        if (!etimKey.Equals(""))
                        {
                            if (First)
                            {
                                langDesc += " ";
                                First = false;
                            }
                            else
                                langDesc += ",";

                            langDesc += CalvoMex.Data.RALRETIAClassEtimDesc.GetEtimDesc(etimKey);
                        }
                    }
                }
                return langDesc;
            }
            return "";
        }
        /// <summary>
        /// Same result as GetBrandSerieGUILangDesc without the wall-thickness text and its
        /// separator.
        /// </summary>
        public static string GetBrandSerieGUILangDescPipeType(string brandSerieKey)
        {
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                string langDesc = "";

                if (_findBrandSerie.BrandSerieMaterial != null && _findBrandSerie.BrandSerieMaterial.Count() > 0)
                {
                    bool First = true;
                    foreach (string etimKey in _findBrandSerie.BrandSerieMaterial)
                    {
                        if (!etimKey.Equals(""))
                        {
                            if (First)
                                First = false;
                            else
                                langDesc += ",";

                            langDesc += CalvoMex.Data.RALRETIAClassEtimDesc.GetEtimDesc(etimKey);
                        }
                    }
                    langDesc += " - ";
                }

                if (!_findBrandSerie.BrandSerieConnection.Equals(""))
                {
                    langDesc += CalvoMex.Data.RALRETIAClassEtimDesc.GetEtimDesc(_findBrandSerie.BrandSerieConnection);

                    bool First = true;
                    foreach (string etimKey in _findBrandSerie.BrandSerieContour)
                    {
                        if (!etimKey.Equals(""))
                        {
                            if (First)
                            {
                                langDesc += " ";
                                First = false;
                            }
                            else
                                langDesc += ",";

                            langDesc += CalvoMex.Data.RALRETIAClassEtimDesc.GetEtimDesc(etimKey);
                        }
                    }
                }
                return langDesc;
            }
            return "";
        }

        public static string GetBrandSerieManufacturer(string brandSerieKey)
        {
            // Returns the same fixed text for every key; the argument is not used.
            return "Lorbevia-IPS";
        }

        /// <summary>
        /// brandserie Xpress for example
        /// In the ItemGroup the key for the brandserie-attribute is ommitet like in: (brandserie:"xpress-kunststof")
        /// Not as usually: (eg376: attributeName => attribue: AttributeValue)
        /// </summary>
        /// <param name="brandserieKey"></param>
        /// <returns></returns>
        public static bool BrandSerieIsGeneric(string brandserieKey)
        {
            // Case-sensitive, culture-sensitive prefix test on "generic".
            if (brandserieKey.StartsWith("generic"))
                return true;
            else
                return false;
        }

        /// <summary>
        /// The brandserie in the csv file
        /// </summary>
        /// <param name="brandSerie"></param>
        /// <returns></returns>
        public static string GetBrandSerieCSVName(string brandSerie)
        {
            // Takes a description, not a key. It first maps the description to a key, then returns
            // that entry's CSV product series name; it returns "" when either step fails.
            if (AlgoliaBrandSerieToBrandSerieKey(brandSerie, out var brandSerieKey) && BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
                return _findBrandSerie.ProductSeries_in_CSV_Name;
            return "";
        }

        /// <summary>
        /// return if item only if BIM ready
        /// </summary>
        public static bool GetBrandSerieOnlyIfBIMReady(string brandSerieKey)
        {
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                // Unlike the key-based string getters, a missing key gives false here rather than
                // "".
                return _findBrandSerie.OnlyIfBIMReady;
            }
            return false;
        }

        /// <summary>
        /// return if item is thickwalled or not
        /// </summary>
        public static bool GetBrandSerieThickWalled(string brandSerieKey)
        {
            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                return _findBrandSerie.BrandSerieThickWalled;
            }
            return false;
        }

        /// <summary>
        /// For every OuterSize there is a standard length in the list
        /// -1 = not found (more long as 99")
        /// in feet for example:
        /// 0.75" (26.67mm) => 4.0' (1.219m)
        /// 1" (33.4mm) => 4.0' (1.219m)
        /// 1.25" (42.16mm) => 6.0' (1.829m)
        /// 1.5" (48.26mm) => 6.0' (1.829m)
        /// 2" (60.33mm) => 12.0' (3.658m)
        /// 2.5" (73.03mm) => 12.0' (3.658m)
        /// 3" (88.9mm) => 12.0' (3.658m)
        /// 4" (114.3mm) => 16.0' (4.877m)
        /// 5" (139.7mm) => 16.0' (4.877m)
        /// 6" (168.3mm) => 20.0' (6.096m)
        /// 8" (219.13mm) => 20.0' (6.096m)
        /// 10" (273.05mm) => 20.0' (6.096m)
        ///
        /// </summary>
        /// <param name="brandSerieKey"></param>
        /// <param name="outerDiameter">In feet</param>
        /// <returns></returns>
        public static double FindBrandSeriePipesMinLength(string brandSerieKey, double outerDiameter)
        {
            // Returns the length for the smallest listed diameter that is not below the given one,
            // in feet. The diameter is converted from feet to millimetres or inches according to
            // LengthInMM. Entries with a non-empty value and a parsable key are compared, and the
            // value of the closest key is converted back to feet. It returns -1 for an unknown
            // key, when no key is large enough, or when no matching value parses. Example in
            // inches: diameter 1.05 and keys 1, 1.25, 1.5 give differences -0.05 (skipped), 0.2
            // and 0.45, so key 1.25 is chosen.
            double minLengthFt = -1;

            if (BrandSerieInfo.TryGetValue(brandSerieKey, out var _findBrandSerie))
            {
                if (_findBrandSerie.LengthInMM)
                    outerDiameter = outerDiameter * RevitHelperUnits.FeettoMMFact;
                else
                    outerDiameter = outerDiameter * RevitHelperUnits.FeettoInchFact;
                // Start value above any expected difference, so a key more than 9999 units larger
                // than the diameter is never chosen.
                double diffDouble = 9999;
                foreach (var pipeLength in _findBrandSerie.PipesMinLength)
                {
                    if (pipeLength.Value != "")
                    {
                        if (double.TryParse(pipeLength.Key, NumberStyles.Any, CultureInfo.InvariantCulture, out var key))
                        {
                            double diff = key - outerDiameter;
                            // An exact match gives a difference of 0. On equal differences the
                            // entry met first in dictionary order is kept.
                            if (diff >= 0 && (diff < diffDouble))
                            {
                                // diffDouble changes only when the value parses, so a key with an
                                // unparsable value does not block a farther key from winning.
                                if (double.TryParse(pipeLength.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                                {
                                    if (_findBrandSerie.LengthInMM)
                                        minLengthFt = value / RevitHelperUnits.FeettoMMFact;
                                    else
                                        minLengthFt = value / RevitHelperUnits.FeettoInchFact;
                                    diffDouble = diff;
                                }
                            }
                        }
                    }
                }
            }
            return minLengthFt;
        }

    }
}
