/*
 * Holds the catalogue's current selection as public fields and converts it to and from a
 * semicolon-separated filter string of two-letter tagged tokens. Init gives the fields their
 * defaults, and both constructors call it before anything else; some fields use "-" to mean no
 * selection and others use "". InitByContent_filter parses a filter string back into the fields.
 * GetContent_filterString writes them out, falling back to an item filter's values where a field
 * is empty. InitAtStartCatalogue picks a default brand serie from the user's assortment, and two
 * properties keep the brand serie display name and its key in step.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CalvoMex.Data
{
    public class CatalogusSettings
    {
        public CatalogusMode catalogusMode;
        /// <summary>
        /// Application and approval use "-" for no selection, and RALRETIAClassItemFilter's
        /// constructor checks for "-" before applying them.
        /// </summary>
        public string selectedApplication;
        public string selectedApproval;
        public string selectedItemGroupObjectID;
        /// <summary>
        /// Item codes of the chosen item group; Init and CopySettings clear and refill this same
        /// list instance when it exists rather than replacing it.
        /// </summary>
        public List<string> selectedItemGroupItems;
        public string selectedConn;
        public string selectedConnFit;
        public string selectedConnSub;
        public string selectedClass;
        public string selectedProductGroup;
        /// <summary>
        /// Display name of the brand serie; it is private so that code outside the class writes it
        /// only through SelectedBrandserie or BrandserieKey, which keep it paired with
        /// brandserieKey.
        /// </summary>
        string selectedBrandserie;
        public string selectedFilterBrandserie;
        public string selectedFinishing;
        public string selectedThreading;
        public string selectedColor;
        public string selectedMaterialQuality;
        public string secundaryBrandserieKey;
        public string selectedPipeType;
        public bool selectedPipeTypeThickWalled;
        string brandserieKey;
        public bool regenerateFamily;
        public bool placeByInsert;
        public string searchBox;
        public bool onlySelectedItemGroupItems;
        public string filterTemplateKey;
        public bool onlyCompatibleTemplates;
        public List<string> compatibleTemplates;

        public CatalogusSettings(CatalogusMode catMode)
        {
            Init(catMode);
        }

        public CatalogusSettings(CatalogusMode catMode, string productgroup)
        {
            Init(catMode);
            selectedProductGroup = productgroup;
        }

        /// <summary>
        /// Setting a display name looks up its key. If the lookup fails, both the name and the key
        /// become "", so an unknown name clears the brand serie instead of leaving a stale key.
        /// </summary>
        public string SelectedBrandserie 
        {
            get { return selectedBrandserie; }
            set
            {
                string BrandSerieKey;
                if (RALRETIAClassBrandSeries.AlgoliaBrandSerieToBrandSerieKey(value, out BrandSerieKey))
                {
                    selectedBrandserie = value;
                    brandserieKey = BrandSerieKey;
                    
                }
                
                else
                {
                    selectedBrandserie = "";
                    brandserieKey = "";
                }

            } 
        }

        /// <summary>
        /// Setting the key derives the display name from it, but the key itself is stored as given
        /// whatever name comes back.
        /// </summary>
        public string BrandserieKey 
        { 
            get { return brandserieKey; } 
            set 
            {
                selectedBrandserie = RALRETIAClassBrandSeries.GetAlgoliaBrandSerie(value);
                brandserieKey = value;
            }
        }

        public void Init(CatalogusMode catMode)
        {
            catalogusMode = catMode;

            selectedApplication = "-";
            selectedApproval = "-";
            selectedItemGroupObjectID = "";
            // Reusing the existing list means any other holder of this reference sees it emptied.
            if (selectedItemGroupItems == null)
                selectedItemGroupItems = new List<string>();
            else
                selectedItemGroupItems.Clear();

            selectedProductGroup = "";
            selectedBrandserie = "";
            selectedFilterBrandserie = "";
            selectedConnFit = "-";
            selectedConn = "-";
            selectedConnSub = "";
            selectedClass = "-";
            selectedFinishing = "";
            selectedThreading = "";
            selectedMaterialQuality = "";
            selectedColor = "";
            brandserieKey = "";
            secundaryBrandserieKey = "";
            selectedPipeType = "";
            selectedPipeTypeThickWalled = false;
            regenerateFamily = true;
            searchBox = "";
            filterTemplateKey = "";
            onlySelectedItemGroupItems = false;

            compatibleTemplates = new List<string>();

            placeByInsert = false;

            // Also clears onlyCompatibleTemplates, which the assignments above leave untouched.
            ResetCompatibleTemplates();
        }

        /// <summary>
        /// Replaces compatibleTemplates with the list returned for the template key and turns the
        /// compatibility restriction on; ResetCompatibleTemplates undoes both.
        /// </summary>
        public void SetCompatibleTemplates(string templateKey)
        {
            RALRETIAClassTemplate.GetCompatibleCategories(templateKey, out compatibleTemplates);
            onlyCompatibleTemplates = true;
        }

        public void ResetCompatibleTemplates()
        {
            onlyCompatibleTemplates = false;
            compatibleTemplates = new List<string>();
        }

        /// <summary>
        /// Copies the selection fields from another instance. catalogusMode, the pipe type fields,
        /// secundaryBrandserieKey, searchBox, filterTemplateKey, onlyCompatibleTemplates,
        /// regenerateFamily and placeByInsert keep their current values.
        /// </summary>
        public void CopySettings(CatalogusSettings settings)
        {
            selectedApplication = settings.selectedApplication;
            selectedApproval = settings.selectedApproval;
            selectedItemGroupObjectID = settings.selectedItemGroupObjectID;
            if (settings.selectedItemGroupItems == null)
                selectedItemGroupItems = new List<string>();
            else
            {
                // This list must already exist, which Init ensures. Codes are copied one by one so
                // the two instances don't share a list.
                selectedItemGroupItems.Clear();
                foreach (string itemCode in settings.selectedItemGroupItems)
                    selectedItemGroupItems.Add(itemCode);
            }

            selectedProductGroup = settings.selectedProductGroup;
            // Both private brand serie fields are copied directly, without the property lookups.
            selectedBrandserie = settings.selectedBrandserie;
            brandserieKey = settings.brandserieKey;
            selectedFilterBrandserie = settings.selectedFilterBrandserie;
            selectedConnFit = settings.selectedConnFit;
            selectedConn = settings.selectedConn;
            selectedConnSub = settings.selectedConnSub;
            selectedClass = settings.selectedClass;
            selectedFinishing = settings.selectedFinishing;
            selectedThreading = settings.selectedThreading;
            selectedMaterialQuality = settings.selectedMaterialQuality;
            selectedColor = settings.selectedColor;
            // Unlike the item list, compatibleTemplates is assigned by reference, so both
            // instances then share one list.
            compatibleTemplates = settings.compatibleTemplates;

            onlySelectedItemGroupItems = settings.onlySelectedItemGroupItems;
        }
        
        /// <summary>
        /// Parses a string such as "AL:Heating;CN:x;BS:key" token by token, matching each token by
        /// its two-letter prefix. Unknown tokens are ignored, and fields without a token keep
        /// whatever value they had.
        /// </summary>
        public void InitByContent_filter(string content_filters)
        {
            var filters = content_filters.Split(';');

            foreach (var filter in filters)
            {
                // The product group is not read from the string and stays as it was.
                if (filter.StartsWith("PG:"))
                {
                    continue;
                }
                if (filter.StartsWith("AL:"))
                {
                    // Replace removes every occurrence of the tag text in the token, not only the
                    // leading one.
                    selectedApplication = filter.Replace("AL:", "");
                    continue;
                }
                if (filter.StartsWith("AP:"))
                {
                    selectedApproval = filter.Replace("AP:", "");
                    continue;
                }
                if (filter.StartsWith("CN:"))
                {
                    selectedConn = filter.Replace("CN:", "");
                    continue;
                }
                if (filter.StartsWith("CS:"))
                {
                    selectedConnSub = filter.Replace("CS:", "");
                    continue;
                }
                if (filter.StartsWith("CA:"))
                {
                    selectedClass = filter.Replace("CA:", "");
                    continue;
                }
                if (filter.StartsWith("BS:"))
                {
                    // Goes through the key property so the display name is derived, then copies
                    // that name into the filter field.
                    BrandserieKey = filter.Replace("BS:", "");
                    selectedFilterBrandserie = selectedBrandserie;
                    continue;
                }
                if (filter.StartsWith("FN:"))
                {
                    selectedFinishing = filter.Replace("FN:", "");
                    continue;
                }
                if (filter.StartsWith("TH:"))
                {
                    selectedThreading = filter.Replace("TH:", "");
                    continue;
                }
                if (filter.StartsWith("MQ:"))
                {
                    selectedMaterialQuality = filter.Replace("MQ:", "");
                    continue;
                }
                if (filter.StartsWith("IT:"))
                {
                    string itemsCodes = filter.Replace("IT:", "");
                    // Empty entries from doubled or trailing commas are dropped, and "IT:" with no
                    // codes leaves the list empty.
                    string[] items = itemsCodes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    selectedItemGroupItems.Clear();
                    foreach (string itemCode in items)
                        selectedItemGroupItems.Add(itemCode);

                    continue;
                }
                if (filter.StartsWith("CL:"))
                {
                    selectedColor = filter.Replace("CL:", "");
                    continue;
                }
                if (filter.StartsWith("IG:"))
                {
                    selectedItemGroupObjectID = filter.Replace("IG:", "");

                    // Example: "IG:123_456" gives "123_456", then "123", then "ig:123:main";
                    // without an underscore, "IG:123" gives "ig:123:main" directly.
                    if (selectedItemGroupObjectID.Contains("_"))
                    {
                        // multiple components
                        string[] components_arr = selectedItemGroupObjectID.Split('_');
                        if (components_arr.Count() > 0)
                            selectedItemGroupObjectID = components_arr.First(); // first one is the main one, so that should be selected
                    }

                    selectedItemGroupObjectID = "ig:" + selectedItemGroupObjectID + ":main";
                    continue;
                }
            }
        }
        
        /// <summary>
        /// Applies a default brand serie for the user's assortment only when neither an item group
        /// nor a brand serie key is set, and in that case also sets the application to "Heating".
        /// An assortment outside the listed cases sets an empty key.
        /// </summary>
        public void InitAtStartCatalogue()
        {
            if (selectedItemGroupObjectID == "" && BrandserieKey.Equals(""))
            {
                // selectedProductGroup must be non-null here. Only the EU and UK assortments
                // choose differently for valves.
                bool valve = selectedProductGroup.Equals("valve");

                string brandserieKeyUser = "";
                switch (GlobalClass.MyGlobals.MyUserSettings.Assortment)
                {
                    case ("SH"):
                        brandserieKeyUser = "vsh-shurjoint";
                        break;

                    case ("US"):
                        brandserieKeyUser = "apollopress";
                        break;

                    case ("EU"):
                    case ("UK"):
                        if(valve)
                            brandserieKeyUser = "vsh-xpress-fullflow-carbon";
                        else
                            brandserieKeyUser = "vsh-xpress-carbon";
                        break;
                    default:
                        break;
                }

                // Setting the key through the property fills selectedBrandserie, which the next
                // line copies into the filter field.
                BrandserieKey = brandserieKeyUser;

                selectedFilterBrandserie = selectedBrandserie;
                selectedApplication = "Heating";
            }

            // This runs on every call, so the display name is refreshed from the key even when the
            // defaults above were skipped.
            BrandserieKey = BrandserieKey; // to init filter text layout
        }

        /// <summary>
        /// Builds the string that InitByContent_filter reads, with tags in a fixed order from PG to
        /// IG; the IG tag is written with no value. For finishing, threading, material quality and
        /// color, an explicit selection wins, and otherwise the item filter's value is used, so
        /// itemFilter must be non-null.
        /// </summary>
        public string GetContent_filterString(RALRETIAClassItemFilter itemFilter)
        {
            string content_filter = "";

            content_filter += "PG:" + selectedProductGroup + ";";
            content_filter += "AL:" + selectedApplication + ";";
            content_filter += "AP:" + selectedApproval + ";";
            content_filter += "CN:" + selectedConn + ";";
            content_filter += "CS:" + selectedConnSub + ";";
            content_filter += "CA:" + selectedClass + ";";
            content_filter += "BS:" + BrandserieKey + ";";
            content_filter += "FN:";

            if (!selectedFinishing.Equals(""))
                content_filter += selectedFinishing;
            else
            if (!itemFilter.FinishingFilter.Equals(""))
                content_filter += itemFilter.FinishingFilter;

            content_filter += ";";
            content_filter += "TH:";

            // Without an explicit threading, the token is taken from the skip flags in this order:
            // BSPT and BSPP both skipped gives "ISO", then BSPT alone gives "BSPT", BSPP gives
            // "BSPP", and NPT gives "NPT". With no flag set the token is left empty. Example: only
            // ThreadSkipBSPP set writes "TH:BSPP;".
            if (!selectedThreading.Equals(""))
                content_filter += selectedThreading;
            else
            if (itemFilter.ThreadSkipBSPT && itemFilter.ThreadSkipBSPP)
                content_filter += "ISO";
            else
            if (itemFilter.ThreadSkipBSPT)
                content_filter += "BSPT";
            else
            if (itemFilter.ThreadSkipBSPP)
                content_filter += "BSPP";
            else
            if (itemFilter.ThreadSkipNPT)
                content_filter += "NPT";

            content_filter += ";";
            content_filter += "MQ:";

            if (!selectedMaterialQuality.Equals(""))
                content_filter += selectedMaterialQuality;
            else
            if (!itemFilter.MaterialQualityFilter.Equals(""))
                content_filter += itemFilter.MaterialQualityFilter;
            

            content_filter += ";";
            content_filter += "CL:";

            if (!selectedColor.Equals(""))
                content_filter += selectedColor;
            else
            if (!itemFilter.ColorFilter.Equals(""))
                content_filter += itemFilter.ColorFilter;
            

            content_filter += ";";
            content_filter += "IT:";

            foreach (var itemCode in selectedItemGroupItems)
            {
                content_filter += itemCode + ",";
            } 
            
            // Each code is followed by a comma and TrimEnd drops the final one, so ["A","B"] gives
            // "IT:A,B".
            content_filter = content_filter.TrimEnd(',');

            content_filter += ";";
            content_filter += "IG:";

            return content_filter;
        }

    }
}
