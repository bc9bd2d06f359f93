/*
 * Holds the pipe connection catalogue, loaded from a per-assortment JSON resource and keyed by
 * pipe type and then by connection key, and answers GUI queries about it. Each connection lists
 * brand series, and each brand serie lists approval entries with a diameter range for each
 * application. Most queries skip a connection unless every one of its brand series is visible.
 * They then match the requested application and approval, where some treat "-" as any real
 * application. From the matches they build display texts, material or pipe type lists, or a merged
 * diameter range. The static constructor loads the data on first use of the class.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace CalvoMex.Data
{
    public static class RALRETIAClassPipeConnection
    {
        #region Properties

        /// <summary>
        /// Pipe serie data of one connection; within this class only BeginDiamPipe is read, by
        /// GetDiametersForPipecon.
        /// </summary>
        public struct PipeSerieInfo
        {
            public RALRETIAClassItemFilter ItemFilter;
            public bool CreateFlexPipe;
            public string BeginDiamFlex;
            public string EndDiamFlex;
            public bool FlexPrimair;
            public string PipeTypeForFittings;
            public string BeginDiamPipe;
            public string EndDiamPipe;
        }

        /// <summary>
        /// One brand serie inside a connection. DescAddition is either literal text or a code
        /// starting with "EV" that is looked up for a description. ApplicationInfo maps an
        /// application key to its approval entries.
        /// </summary>
        public struct PipeBrandSerieInfo
        {
            public string ItemCollection;
            public string ItemCollectionBasic;
            public string DescAddition;
            public string ImageCode;
            public RALRETIAClassItemFilter ItemFilter;
            public Dictionary<string, PipeApplication> ApplicationInfo;

            /// <summary>
            /// Marked JsonIgnore, so the JSON load never fills it.
            /// </summary>
            [JsonIgnore]
            public BitmapImage Image;
        }

        public struct PipeApplication
        {
            public List<PipeApplicationApproval> ApplicationApproval;
        }

        /// <summary>
        /// One approval entry: the approval names it covers and the diameter range, as text, that
        /// they apply to.
        /// </summary>
        public struct PipeApplicationApproval
        {
            public List<string> Approvals;
            public string BeginDiam;
            public string EndDiam;
        }

        public struct PipeConnectionInfo
        {
            public PipeSerieInfo PipeSerieInfo;
            public Dictionary<string, PipeBrandSerieInfo> BrandSerieInfo;
        }

        /// <summary>
        /// Pipe type key → connection key → connection. Each LoadRALRETIAClassPipeConnection call
        /// replaces the whole dictionary through its out parameter.
        /// </summary>
        public static Dictionary<string, Dictionary<string, PipeConnectionInfo>> RALRETIA_ClassPipeConnDictionary;

        #endregion
        /// <summary>
        /// The resource name is built from the current assortment setting, so calling this again
        /// after that setting changes loads the matching catalogue.
        /// </summary>
        public static void LoadRALRETIAClassPipeConnection()
        {
            JSonTools jSonTools = new JSonTools();
            jSonTools.LoadFromResource("pipeconnection_" + GlobalClass.MyGlobals.MyUserSettings.Assortment + ".json", out RALRETIA_ClassPipeConnDictionary);
        }
        /// <summary>
        /// Runs once, on first access to the class, so the catalogue first loaded is the one for
        /// the assortment setting in effect at that moment.
        /// </summary>
        static RALRETIAClassPipeConnection()
        {
            RALRETIA_ClassPipeConnDictionary = new Dictionary<string, Dictionary<string, PipeConnectionInfo>>();
            LoadRALRETIAClassPipeConnection();
        }

        /// <summary>
        /// Returns pipe type key → display name for pipe types of the given material that have at
        /// least one visible connection whose brand serie approves approval for application. With
        /// application "-", any application key other than "-" counts. For example, a matching pipe
        /// type whose material name is not exactly material adds nothing.
        /// </summary>
        public static Dictionary<string, string> GetPipetypesForApplication(string application, string approval, string material)
        {
            Dictionary<string, string> pipetypeKeyAndItem = new Dictionary<string, string>();
            foreach (KeyValuePair<string, Dictionary<string, PipeConnectionInfo>> pipetype in RALRETIA_ClassPipeConnDictionary)
            {
                // Reset per pipe type, not per connection, so one matching connection is enough
                // and later connections cannot clear it.
                bool found = false;
                foreach (KeyValuePair<string, PipeConnectionInfo> pipeconn in pipetype.Value)
                {
                    bool visible = true;
                    foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconn.Value.BrandSerieInfo)
                    {
                        // The visibility flags are ANDed over all brand series. One hidden serie
                        // hides the whole connection, while a connection with no brand series
                        // stays visible.
                        visible = visible && RALRETIAClassBrandSeries.GetBrandSerieVisible(pipeBrandserie.Key);
                    }
                    if (!visible) { continue; }
                    foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconn.Value.BrandSerieInfo)
                    {
                        if (application.Equals("-"))
                        {
                            // With "-", every application except the "-" entry itself is tried,
                            // and the first one holding the approval ends the search for this
                            // serie.
                            foreach (KeyValuePair<string, PipeApplication> pipeApplication in pipeBrandserie.Value.ApplicationInfo)
                            {
                                if (pipeApplication.Key.Equals("-")) { continue; }
                                foreach (PipeApplicationApproval pipeApplicationApproval in pipeApplication.Value.ApplicationApproval)
                                {
                                    if (pipeApplicationApproval.Approvals.Contains(approval))
                                    {
                                        found = true;
                                        // This break only leaves the approval loop; the outer
                                        // loops keep running with found already true.
                                        break;
                                    }
                                }
                                if (found) { break; }
                            }
                        }
                        else
                        {
                            if (pipeBrandserie.Value.ApplicationInfo.TryGetValue(application, out PipeApplication pipeApplication))
                            {
                                foreach (PipeApplicationApproval pipeApplicationApproval in pipeApplication.ApplicationApproval)
                                {
                                    if (pipeApplicationApproval.Approvals.Contains(approval))
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                if (found)
                {
                    // The material filter is applied after matching, as an exact text comparison
                    // with the pipe type's material name.
                    if (material.Equals(RALRETIAClassPipetype.GetPipetypeMaterialName(pipetype.Key)))
                    {
                        pipetypeKeyAndItem.Add(pipetype.Key, RALRETIAClassPipetype.GetPipetypeName(pipetype.Key, true, true));
                    }
                }
            }
            return pipetypeKeyAndItem;
        }

        /// <summary>
        /// Returns the distinct, non-empty material names of pipe types that have a matching
        /// visible connection, each name used as both key and value. Application "-" accepts every
        /// pipe type without looking at approvals or visibility.
        /// </summary>
        public static Dictionary<string, string> GetMaterialsForApplication(string application, string approval)
        {
            Dictionary<string, string> material = new Dictionary<string, string>();
            foreach (KeyValuePair<string, Dictionary<string, PipeConnectionInfo>> pipetype in RALRETIA_ClassPipeConnDictionary)
            {
                // For "-", found starts true and the connection search below is not entered, so
                // every pipe type's material becomes a candidate.
                bool found = application.Equals("-");
                if (!found)
                {
                    foreach (KeyValuePair<string, PipeConnectionInfo> pipeconn in pipetype.Value)
                    {
                        bool visible = true;
                        foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconn.Value.BrandSerieInfo)
                        {
                            visible = visible && RALRETIAClassBrandSeries.GetBrandSerieVisible(pipeBrandserie.Key);
                        }
                        if (!visible) { continue; }
                        foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconn.Value.BrandSerieInfo)
                        {
                            if (application.Equals("-"))
                            {
                                foreach (KeyValuePair<string, PipeApplication> pipeApplication in pipeBrandserie.Value.ApplicationInfo)
                                {
                                    if (pipeApplication.Key.Equals("-")) { continue; }
                                    foreach (PipeApplicationApproval pipeApplicationApproval in pipeApplication.Value.ApplicationApproval)
                                    {
                                        if (pipeApplicationApproval.Approvals.Contains(approval))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (found) { break; }
                                }
                            }
                            else
                            {
                                if (pipeBrandserie.Value.ApplicationInfo.TryGetValue(application, out PipeApplication pipeApplication))
                                {
                                    foreach (PipeApplicationApproval pipeApplicationApproval in pipeApplication.ApplicationApproval)
                                    {
                                        if (pipeApplicationApproval.Approvals.Contains(approval))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (found)
                {
                    string materialName = RALRETIAClassPipetype.GetPipetypeMaterialName(pipetype.Key);
                    // Several pipe types can share a material; the ContainsKey check keeps Add
                    // from throwing on the second one, and empty names are left out.
                    if (!materialName.Equals("") && !material.ContainsKey(materialName))
                    {
                        material.Add(materialName, RALRETIAClassPipetype.GetPipetypeMaterialName(pipetype.Key));
                    }
                }
            }
            return material;
        }

        /// <summary>
        /// Builds a suffix in which each part carries a leading space, so callers append it
        /// straight onto a name; a null filter gives "". Parts come in a fixed order: material
        /// quality, finishing, thread, colour. Codes starting with "EV" are turned into text by the
        /// description lookup.
        /// </summary>
        public static string GetItemFilterDesc(RALRETIAClassItemFilter itemFilter)
        {
            string description = "";
            if (itemFilter != null)
            {
                if (itemFilter.MaterialQualityFilter.Equals("EV022652")) // DZR
                {
                    description = description + " DZR";
                }
                else if (itemFilter.MaterialQualityFilter.Equals("EV016522"))
                {
                    // This one code is shown with the description of a different code, not its
                    // own.
                    description = description + " " + RALRETIAClassEtimDesc.GetEtimDesc("EV000149");
                }
                else if (itemFilter.MaterialQualityFilter.StartsWith("EV"))
                {
                    description = description + " " + RALRETIAClassEtimDesc.GetEtimDesc(itemFilter.MaterialQualityFilter);
                }
                // One specific finishing code adds no text.
                if (itemFilter.FinishingFilter.StartsWith("EV") && !itemFilter.FinishingFilter.Equals("EV006034"))
                {
                    description = description + " " + RALRETIAClassEtimDesc.GetEtimDesc(itemFilter.FinishingFilter);
                }
                // The thread label follows the skip flags. Skipping BSPP and NPT gives " BSPT",
                // skipping BSPP alone gives " NPT", and skipping BSPT and NPT gives " BSPP".
                // Skipping BSPT alone gives " NPT", skipping only NPT gives " ISO", and no skip
                // flags add nothing.
                if (itemFilter.ThreadSkipBSPP)
                {
                    if (itemFilter.ThreadSkipNPT)
                    {
                        description += " BSPT";
                    }
                    else
                    {
                        description += " NPT";
                    }
                }
                else if (itemFilter.ThreadSkipBSPT)
                {
                    if (itemFilter.ThreadSkipNPT)
                    {
                        description += " BSPP";
                    }
                    else
                    {
                        description += " NPT";
                    }
                }
                else if (itemFilter.ThreadSkipNPT)
                {
                    if (itemFilter.ThreadSkipBSPT)
                    {
                        description += " BSPP";
                    }
                    else if (itemFilter.ThreadSkipBSPP)
                    {
                        description += " BSPT";
                    }
                    else
                    {
                        description += " ISO";
                    }
                }
                if (itemFilter.ColorFilter.StartsWith("EV"))
                {
                    description = description + " " + RALRETIAClassEtimDesc.GetEtimDesc(itemFilter.ColorFilter);
                }
            }
            return description;
        }

        /// <summary>
        /// Returns connection key → combo item for visible connections of pipetype that have a
        /// brand serie approving approval for application. Here "-" means the first application
        /// other than "-" that holds such an approval. Each matching approval appends "&lt;GUI
        /// text&gt;&lt;addition&gt;&lt;filter&gt; - (&lt;serie text&gt;
        /// &lt;begin&gt;..&lt;end&gt;)", and the parts are joined with " &amp; ".
        /// </summary>
        public static Dictionary<string, GUIComboItem> GetConnForPipetype(string pipetype, string application, string approval)
        {
            Dictionary<string, GUIComboItem> pipeconnkeyAndItem = new Dictionary<string, GUIComboItem>();
            if (RALRETIA_ClassPipeConnDictionary.TryGetValue(pipetype, out Dictionary<string, PipeConnectionInfo> pipeconndict))
            {
                foreach (KeyValuePair<string, PipeConnectionInfo> pipeconn in pipeconndict)
                {
                    bool visible = true;
                    foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconn.Value.BrandSerieInfo)
                    {
                        visible = visible && RALRETIAClassBrandSeries.GetBrandSerieVisible(pipeBrandserie.Key);
                    }
                    if (!visible) { continue; }

                    BitmapImage bitmapimage = null;
                    bool found = false;
                    // Counts matching approvals appended so far; comparing it with the number of
                    // brand series decides between appending " & " and picking the image.
                    int count = 1;
                    string desc = "";
                    foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconn.Value.BrandSerieInfo)
                    {
                        bool foundApplication = false;
                        PipeApplication pipeApplication = new PipeApplication();
                        if (application.Equals("-"))
                        {
                            foreach (KeyValuePair<string, PipeApplication> pipeApp in pipeBrandserie.Value.ApplicationInfo)
                            {
                                if (!pipeApp.Key.Equals("-"))
                                {
                                    foreach (PipeApplicationApproval pipeApplicationApproval in pipeApp.Value.ApplicationApproval)
                                    {
                                        if (pipeApplicationApproval.Approvals.Contains(approval))
                                        {
                                            pipeApplication = pipeApp.Value;
                                            foundApplication = true;
                                            break;
                                        }
                                    }
                                    if (foundApplication)
                                    {
                                        break;
                                    }
                                }
                            }
                            // With "-", a brand serie without an approving application is skipped
                            // before count or desc change.
                            if(!foundApplication) continue;
                        }
                        else
                        {
                            if (pipeBrandserie.Value.ApplicationInfo.TryGetValue(application, out pipeApplication))
                            {
                                foundApplication = true;
                            }
                        }
                        if (foundApplication)
                        {
                            foreach (PipeApplicationApproval pipeApplicationApproval in pipeApplication.ApplicationApproval)
                            {
                                if (pipeApplicationApproval.Approvals.Contains(approval))
                                {
                                    found = true;
                                    
                                    string text = RALRETIAClassBrandSeries.GetBrandSerieGUILangDescPipeType(pipeBrandserie.Key);
                                    // An empty GUI text clears found, but a later matching
                                    // approval sets it true again, so found reflects the last
                                    // match.
                                    if (text.Equals(""))
                                    {
                                        found = false;
                                    }
                                    desc += text;
                                    if (pipeBrandserie.Value.DescAddition != null)
                                    {
                                        if(pipeBrandserie.Value.DescAddition.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            desc = desc + " " + RALRETIAClassEtimDesc.GetEtimDesc(pipeBrandserie.Value.DescAddition);
                                        }
                                        else
                                        {
                                            desc = desc + " " + pipeBrandserie.Value.DescAddition;
                                        }
                                    }
                                    if (pipeBrandserie.Value.ItemFilter != null)
                                    {
                                        desc += GetItemFilterDesc(pipeBrandserie.Value.ItemFilter);
                                    }
                                    string beginUnit;
                                    string beginDiam = RALRETIAClassPipetype.GetSinglePipetypeDiametersDescription(pipetype, pipeApplicationApproval.BeginDiam, out beginUnit);
                                    string endUnit;
                                    string endDiam = RALRETIAClassPipetype.GetSinglePipetypeDiametersDescription(pipetype, pipeApplicationApproval.EndDiam, out endUnit);

                                    // Dropping the begin unit only when both units are "mm" turns
                                    // "15mm..54mm" into "15..54mm"; mixed or non-mm units stay on
                                    // both ends.
                                    if (beginUnit.Equals(endUnit) && beginUnit.Equals("mm"))
                                    {
                                        beginUnit = "";
                                    }
                                    desc += " - (";
                                    desc += RALRETIAClassBrandSeries.GetBrandSerieLangDesc(pipeBrandserie.Key);
                                    desc = desc + " " + beginDiam + beginUnit + ".." + endDiam + endUnit;
                                    desc += ")";

                                    // With two brand series each matching once, the first sees
                                    // count 1 < 2 and appends " & ". The second sees 2 and picks
                                    // the image, so the image comes from the last match.
                                    if (count < pipeconn.Value.BrandSerieInfo.Count())
                                    {
                                        desc += " & ";
                                    }
                                    else if (bitmapimage == null)
                                    {
                                        // When Image is null, an item-group lookup by a non-empty
                                        // ImageCode runs, and "?W=86" is appended to the returned
                                        // image URL. The brand serie image from GetBrandSerieImage
                                        // is the fallback when the code is empty, nothing is
                                        // found, or Image was already set.
                                        if (pipeBrandserie.Value.Image == null)
                                        {
                                            string imageCode = pipeBrandserie.Value.ImageCode;
                                            if (!imageCode.Equals(""))
                                            {
                                                string scaleImageWebpage = "?W=86";
                                                AlgoliaClassItemGroup algoliaClassItemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + imageCode + ":main");
                                                if (algoliaClassItemGroup != null)
                                                {
                                                    bitmapimage = new BitmapImage(new Uri(algoliaClassItemGroup.image + scaleImageWebpage, UriKind.Absolute));
                                                }
                                            }
                                        }
                                        if (bitmapimage == null)
                                        {
                                            bitmapimage = RALRETIAClassBrandSeries.GetBrandSerieImage(pipeBrandserie.Key, false);
                                        }
                                    }
                                    count++;
                                }
                            }
                        }
                    }
                    // Only connections with found still true become combo entries, and Text and
                    // ToolTipText carry the same string.
                    if (found)
                    {
                        GUIComboItem guiComboItem = new GUIComboItem();
                        guiComboItem.Text = desc;
                        guiComboItem.ToolTipText = desc;
                        guiComboItem.Image = bitmapimage;
                        pipeconnkeyAndItem.Add(pipeconn.Key, guiComboItem);
                    }
                }
            }
            return pipeconnkeyAndItem;
        }
        /// <summary>
        /// Returns the display name of one connection: each serie's text with its addition and
        /// filter suffix, plus a "(begin..end)" range for every approval matching application
        /// exactly, joined by " &amp; ". When the connection is unknown or any of its brand series
        /// is hidden, the key itself is returned unchanged.
        /// </summary>
        public static string GetConnNameForPipecon(string pipetype, string PipeConnectionInfokey, string application, string approval)
        {
            string connName = PipeConnectionInfokey;
            if (RALRETIA_ClassPipeConnDictionary.TryGetValue(pipetype, out Dictionary<string, PipeConnectionInfo> pipeconndict) &&
                pipeconndict.TryGetValue(PipeConnectionInfokey, out PipeConnectionInfo pipeconninfo))
            {
                bool visible = true;
                foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconninfo.BrandSerieInfo)
                {
                    visible = visible && RALRETIAClassBrandSeries.GetBrandSerieVisible(pipeBrandserie.Key);
                }
                if (visible)
                {
                    int count = 1;
                    connName = "";
                    foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconninfo.BrandSerieInfo)
                    {
                        connName += RALRETIAClassBrandSeries.GetBrandSerieLangDesc(pipeBrandserie.Key);
                        if (pipeBrandserie.Value.DescAddition != null)
                        {
                            if (pipeBrandserie.Value.DescAddition.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
                            {
                                connName = connName + " " + RALRETIAClassEtimDesc.GetEtimDesc(pipeBrandserie.Value.DescAddition);
                            }
                            else
                            {
                                connName = connName + " " + pipeBrandserie.Value.DescAddition;
                            }
                        }
                        if (pipeBrandserie.Value.ItemFilter != null)
                        {
                            connName += GetItemFilterDesc(pipeBrandserie.Value.ItemFilter);
                        }

                        // There is no "-" handling here; if the application key is not present as
                        // given, the serie name appears without a range.
                        if (pipeBrandserie.Value.ApplicationInfo.TryGetValue(application, out PipeApplication pipeApplication))
                        {
                            foreach (PipeApplicationApproval pipeApplicationApproval in pipeApplication.ApplicationApproval)
                            {
                                if (pipeApplicationApproval.Approvals.Contains(approval))
                                {
                                    string beginUnit;
                                    string beginDiam = RALRETIAClassPipetype.GetSinglePipetypeDiametersDescription(pipetype, pipeApplicationApproval.BeginDiam, out beginUnit);
                                    string endUnit;
                                    string endDiam = RALRETIAClassPipetype.GetSinglePipetypeDiametersDescription(pipetype, pipeApplicationApproval.EndDiam, out endUnit);

                                    if (beginUnit.Equals(endUnit) && beginUnit.Equals("mm"))
                                    {
                                        beginUnit = "";
                                    }
                                    connName = connName + " (" + beginDiam + beginUnit + ".." + endDiam + endUnit + ")";
                                }
                            }
                        }
                        // Here count advances once per brand serie, so every serie but the last is
                        // followed by " & ".
                        if (count < pipeconninfo.BrandSerieInfo.Count())
                        {
                            connName += " & ";
                        }
                        count++;
                    }
                }
            }
            return connName;
        }

        /// <summary>
        /// Returns the same fixed text for any arguments; neither parameter is read.
        /// </summary>
        public static string GetManufacturerForPipecon(string pipetype, string PipeConnectionInfokey)
        {
            return "Lorbevia-IPS";
        }

        /// <summary>
        /// Lists a connection's brand serie keys in dictionary order. The list is empty when the
        /// connection is unknown or any of its series is hidden.
        /// </summary>
        public static List<string> GetBrandSeriesForPipecon(string pipetype, string PipeConnectionInfokey)
        {
            List<string> brandSeries = new List<string>();
            if (RALRETIA_ClassPipeConnDictionary.TryGetValue(pipetype, out Dictionary<string, PipeConnectionInfo> pipeconndict) &&
                pipeconndict.TryGetValue(PipeConnectionInfokey, out PipeConnectionInfo pipeconninfo))
            {
                bool visible = true;
                foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconninfo.BrandSerieInfo)
                {
                    visible = visible && RALRETIAClassBrandSeries.GetBrandSerieVisible(pipeBrandserie.Key);
                }
                if (visible)
                {
                    foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconninfo.BrandSerieInfo)
                    {
                        brandSeries.Add(pipeBrandserie.Key);
                    }
                }
            }
            return brandSeries;
        }

        /// <summary>
        /// Merges the ranges of all approvals matching application and approval into the widest
        /// begin and end, keeping the original text. Keys must match exactly and no visibility
        /// check is made. For example, with BeginDiamPipe "12", a first match "15".."54" gives
        /// "12".."54", and a second match "10".."108" widens it to "10".."108".
        /// </summary>
        public static bool GetDiametersForPipecon(string pipetype, string PipeConnectionInfokey, string application, string approval, out string beginDiam, out string endDiam)
        {
            beginDiam = "";
            endDiam = "";
            if (RALRETIA_ClassPipeConnDictionary.TryGetValue(pipetype, out Dictionary<string, PipeConnectionInfo> pipeconndict) &&
                pipeconndict.TryGetValue(PipeConnectionInfokey, out PipeConnectionInfo pipeconninfo))
            {
                string pipeconnBeginDiam = "";
                if (pipeconninfo.PipeSerieInfo.BeginDiamPipe != "")
                {
                    pipeconnBeginDiam = pipeconninfo.PipeSerieInfo.BeginDiamPipe;
                }
                bool setFirst = true;
                foreach (KeyValuePair<string, PipeBrandSerieInfo> pipeBrandserie in pipeconninfo.BrandSerieInfo)
                {
                    if (pipeBrandserie.Value.ApplicationInfo.TryGetValue(application, out PipeApplication pipeApplication))
                    {
                        foreach (PipeApplicationApproval pipeApplicationApproval in pipeApplication.ApplicationApproval)
                        {
                            if (pipeApplicationApproval.Approvals.Contains(approval))
                            {
                                if (setFirst)
                                {
                                    beginDiam = pipeApplicationApproval.BeginDiam;
                                    // BeginDiamPipe can only lower the first begin value, and only
                                    // when both texts parse as invariant-culture numbers.
                                    if (pipeconnBeginDiam != "" &&
                                        double.TryParse(pipeconnBeginDiam, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out double pipeconnbeginDiam) &&
                                        double.TryParse(pipeApplicationApproval.BeginDiam, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out double applicapprovalbeginDiam)
                                        )
                                    {
                                        if (pipeconnbeginDiam < applicapprovalbeginDiam)
                                        {
                                            beginDiam = pipeconnBeginDiam;
                                        }
                                    }
                                    endDiam = pipeApplicationApproval.EndDiam;
                                    setFirst = false;
                                }
                                else
                                {
                                    // All four texts must parse; if any fails, this approval
                                    // leaves the range as it was.
                                    if (double.TryParse(beginDiam, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out double beginDiamInch) &&
                                    double.TryParse(endDiam, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out double endDiamInch) &&
                                    double.TryParse(pipeApplicationApproval.BeginDiam, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out double beginDiamInchNext) &&
                                    double.TryParse(pipeApplicationApproval.EndDiam, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out double endDiamInchNext))
                                    {
                                        if (beginDiamInchNext < beginDiamInch)
                                        {
                                            beginDiam = pipeApplicationApproval.BeginDiam;
                                        }
                                        if (endDiamInchNext > endDiamInch)
                                        {
                                            endDiam = pipeApplicationApproval.EndDiam;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Empty text never parses, so if the first match had an empty begin or end, later
            // matches cannot fill it and the result is false; no match at all also gives false.
            return ((beginDiam != "") && (endDiam != ""));
        }

    }
}
