/*
 * Describes the catalogue's item-level filter and tests single items against it. A filter is built
 * empty, copied from another filter, or derived from a CatalogusSettings, and the Set methods then
 * adjust single criteria. TestFilter checks an item and its two related records against the active
 * criteria in a fixed order and skips the rest once one fails. TestFilterOnlyItem applies only the
 * criteria that need nothing but the item itself. An empty string means no criterion, except for
 * ApplicationFilter, where "-" does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoMex.Data
{
    public class RALRETIAClassItemFilter
    {
        public string ColorFilter;
        public string FinishingFilter;
        public string ApprovalFilter;
        public string ApplicationFilter;
        public string MaterialQualityFilter;
        public string ConnSubFilter;
        /// <summary>
        /// A set skip flag excludes items whose connection type the matching AlgoliaDb test
        /// reports; SetThreading sets all three flags together.
        /// </summary>
        public bool ThreadSkipBSPT; 
        public bool ThreadSkipBSPP;
        public bool ThreadSkipNPT;
        public bool PipeCoilFilter;
        /// <summary>
        /// Only the dictionary's values are used, not its keys; they are parsed as
        /// invariant-culture numbers and compared with a tolerance.
        /// </summary>
        public Dictionary<string, string> PipeDiametersFilter;
        /// <summary>
        /// Passed as the second argument of the feature lookup when reading diameters; reset to
        /// true when there is no diameter filter.
        /// </summary>
        public bool PipeDiametersFilterMetric;
        /// <summary>
        /// Consulted only when OnlySelectedItemGroupItems is true, and must be non-null in that
        /// case.
        /// </summary>
        public List<string> FilterItems;
        public bool OnlySelectedItemGroupItems;
        public bool OnlyIfBIMReady;


        public RALRETIAClassItemFilter()
        {
            Clear();
        }

        /// <summary>
        /// Copies every field from orig. The diameter dictionary gets a fresh copy, while
        /// FilterItems is shared with orig, and a null orig resets this filter to the cleared
        /// state.
        /// </summary>
        public void CopyFilter(RALRETIAClassItemFilter orig)
        {
            if (orig != null)
            {
                ColorFilter = orig.ColorFilter;
                FinishingFilter = orig.FinishingFilter;
                ApprovalFilter = orig.ApprovalFilter;
                ApplicationFilter = orig.ApplicationFilter;
                MaterialQualityFilter = orig.MaterialQualityFilter;
                ConnSubFilter = orig.ConnSubFilter;
                PipeCoilFilter = orig.PipeCoilFilter;
                if (orig.PipeDiametersFilter != null)
                {
                    PipeDiametersFilter = new Dictionary<string, string>();

                    foreach (KeyValuePair<string, string> kvp in orig.PipeDiametersFilter)
                        PipeDiametersFilter.Add(kvp.Key, kvp.Value);

                    PipeDiametersFilterMetric = orig.PipeDiametersFilterMetric;
                }
                else
                {
                    // Without diameters, the metric flag returns to the same default that Clear
                    // uses.
                    PipeDiametersFilter = null;
                    PipeDiametersFilterMetric = true;
                }
                ThreadSkipBSPT = orig.ThreadSkipBSPT;
                ThreadSkipBSPP = orig.ThreadSkipBSPP;
                ThreadSkipNPT = orig.ThreadSkipNPT;
                OnlySelectedItemGroupItems = orig.OnlySelectedItemGroupItems;
                OnlyIfBIMReady = orig.OnlyIfBIMReady;
                FilterItems = orig.FilterItems;
            }
            else
                Clear();
        }

        /// <summary>
        /// Maps the settings onto criteria. Approval and application are skipped when they are "-",
        /// and the other text fields when they are "", so all of those fields must be non-null.
        /// </summary>
        public RALRETIAClassItemFilter(CatalogusSettings settings)
        {
            Clear();

            if (!settings.selectedApproval.Equals("-"))
                SetApproval(settings.selectedApproval);

            if (!settings.selectedApplication.Equals("-"))
                SetApplication(settings.selectedApplication);
            
            if(!settings.selectedFinishing.Equals(""))
                SetFinishing(settings.selectedFinishing, settings.selectedColor);

            if (!settings.selectedConnSub.Equals(""))
                SetConnSub(settings.selectedConnSub);
            
            if(!settings.selectedThreading.Equals(""))
                SetThreading(settings.selectedThreading);

            // Material quality is applied only when it begins with "EV", in any case; other values
            // are ignored here.
            if (settings.selectedMaterialQuality.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
                SetMaterialQuality(settings.selectedMaterialQuality);

            // The item list is copied, so later changes to the settings' list don't reach this
            // filter.
            if(settings.onlySelectedItemGroupItems && settings.selectedItemGroupItems !=null)
            {
                SetFilterItems(settings.selectedItemGroupItems);
                OnlySelectedItemGroupItems = settings.onlySelectedItemGroupItems;
            }

            // Whether BIM-ready items are required depends only on the brand serie key.
            string brandserieKey = settings.BrandserieKey;
            if (RALRETIAClassBrandSeries.GetBrandSerieOnlyIfBIMReady(brandserieKey))
            {
                SetOnlyIfBIMReadyFilter();
            }

        }

        /// <summary>
        /// ApplicationFilter defaults to "-" because the tests treat "-" as no application, while
        /// the other text criteria use "".
        /// </summary>
        public void Clear()
        {
            ColorFilter = "";
            FinishingFilter = "";
            ApprovalFilter = "";
            ApplicationFilter = "-";
            MaterialQualityFilter = "";
            ConnSubFilter = "";
            ThreadSkipBSPT = false;
            ThreadSkipBSPP = false;
            ThreadSkipNPT = false;
            PipeCoilFilter = false;
            OnlySelectedItemGroupItems = false;
            OnlyIfBIMReady = false;
            FilterItems = null;
            PipeDiametersFilter = null;
            PipeDiametersFilterMetric = true;
        }

        public void SetFilterItems(List<string> selectedItemGroupItems)
        {
            // The list is copied, so the caller can change its own list without affecting the
            // filter; a null argument throws.
            FilterItems = new List<string>(selectedItemGroupItems);
        }

        public void SetThreadSkipBSPTFilter(bool threadSkipBSPT)
        {
            ThreadSkipBSPT = threadSkipBSPT;
        }

        public void SetThreadSkipBSPPFilter(bool threadSkipBSPP)
        {
            ThreadSkipBSPP = threadSkipBSPP;
        }

        public void SetThreadSkipNPTFilter(bool threadSkipNPT)
        {
            ThreadSkipNPT = threadSkipNPT;
        }

        public void SetColorFilter(string color)
        {
            ColorFilter = color;
        }

        public void SetFinishing(string finishing, string color)
        {
            FinishingFilter = finishing;
            ColorFilter = color;
        }

        /// <summary>
        /// Only the first name found, checked by substring in the order BSPP, BSPT, ISO, NPT, is
        /// applied, and it sets all three flags. Example: "NPT" skips BSPT and BSPP, while "ISO"
        /// skips only NPT. A string containing none of the names leaves the flags unchanged.
        /// </summary>
        public void SetThreading(string threading)
        {
            if(threading.Contains("BSPP"))
            {
                ThreadSkipBSPP = false;
                ThreadSkipBSPT = true;
                ThreadSkipNPT = true;
            }
            else
            if (threading.Contains("BSPT"))
            {
                ThreadSkipBSPT = false;
                ThreadSkipBSPP = true;
                ThreadSkipNPT = true;
            }
            else
            if (threading.Contains("ISO"))
            {
                ThreadSkipBSPT = false;
                ThreadSkipBSPP = false;
                ThreadSkipNPT = true;
            }
            else
            if (threading.Contains("NPT"))
            {
                ThreadSkipNPT = false;
                ThreadSkipBSPT = true;
                ThreadSkipBSPP = true;
            }
        }

        public void SetConnSub(string connSub)
        {
            ConnSubFilter = connSub;
        }

        public void SetApproval(string approval)
        {
            ApprovalFilter = approval;
        }

        public void SetPipeCoilFilter()
        {
            PipeCoilFilter = true;
        }

        public void SetOnlyIfBIMReadyFilter()
        {
            OnlyIfBIMReady = true;
        }
        
        public void SetApplication(string application)
        {
            ApplicationFilter = application;
        }

        public void SetMaterialQuality(string materialQuality)
        {
            MaterialQualityFilter = materialQuality;
        }

        public void SetOuterDiameterFilter(Dictionary<string, string> pipeDiameters, bool pipeDiametersMetric)
        {
            // Stores the caller's dictionary itself, whereas CopyFilter makes a copy.
            PipeDiametersFilter = pipeDiameters;
            PipeDiametersFilterMetric = pipeDiametersMetric;
        }

        /// <summary>
        /// Returns false only when color, finishing, approval, diameters and all three thread flags
        /// are unset. Application, material quality, connection sub, coil, BIM and item-list
        /// criteria are not considered here.
        /// </summary>
        public bool ItemFilterActive()
        {
            if (ColorFilter.Equals("") && FinishingFilter.Equals("") && ApprovalFilter.Equals("") &&
                (PipeDiametersFilter == null || PipeDiametersFilter.Count == 0) && !ThreadSkipBSPT && !ThreadSkipBSPP && !ThreadSkipNPT)
                return false;

            return true;
        }

        /// <summary>
        /// Merges only the coil flag and the color from a pipe filter. The coil flag can only be
        /// switched on here, and a non-null color replaces the current one even when it is "".
        /// </summary>
        public void AddPipeFilter(RALRETIAClassItemFilter itemFilterPipes)
        {
            if (itemFilterPipes != null)
            {
                if (itemFilterPipes.PipeCoilFilter)
                    SetPipeCoilFilter();
                if (itemFilterPipes.ColorFilter != null)
                    SetColorFilter(itemFilterPipes.ColorFilter);
            }
        }

        /// <summary>
        /// Parses value and each dictionary value as invariant-culture numbers and returns true
        /// when any of them lies within 0.016 of value. Example: "0.028" against "0.035" differs by
        /// 0.007 and matches, while against "0.050" it differs by 0.022 and doesn't. An unparseable
        /// value returns false, unparseable entries are skipped, and PipeDiametersFilter must be
        /// non-null.
        /// </summary>
        public bool PipeDiametersContainsValueWithMarge(string value)
        {
            double marge = 0.016; // in meters

            double valueDouble;
            if (Double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out valueDouble))
            {
                foreach (var pd in PipeDiametersFilter)
                {
                    double pipeDiamDouble;
                    if (Double.TryParse(pd.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out pipeDiamDouble))
                    {
                        double diff = Math.Abs(pipeDiamDouble - valueDouble);
                        if (diff <= marge)
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Starts from a pass and narrows it, with each check running only while the item still
        /// fits. itemA is read only for the coil check, and itemD for material quality, connection
        /// sub, BIM and diameters.
        /// </summary>
        public bool TestFilter(AlgoliaClassItem item, AlgoliaClassItemMainA itemA, AlgoliaClassItemMainD itemD)
        {
            bool dataFit = true;

            if (OnlySelectedItemGroupItems)
            {
                dataFit = FilterItems.Contains(item.code);
            }

            if (dataFit && !FinishingFilter.Equals(""))
            {
                // Color is checked here only for items that already have the finishing; the next
                // block handles a color given without a finishing.
                dataFit = item.finishings.Contains(FinishingFilter, StringComparer.CurrentCultureIgnoreCase);
                if (dataFit && !ColorFilter.Equals(""))
                {
                    dataFit = item.colors.Contains(ColorFilter, StringComparer.CurrentCultureIgnoreCase);
                }
            }
            if (dataFit && FinishingFilter.Equals("") && !ColorFilter.Equals(""))
            {
                dataFit = item.colors.Contains(ColorFilter, StringComparer.CurrentCultureIgnoreCase);
            }
            
            if (dataFit && !ApprovalFilter.Equals(""))
                dataFit = AlgoliaDataConnect.AlgoliaDb.TestselectedApproval(ApprovalFilter, item);
            if (dataFit && !MaterialQualityFilter.Equals(""))
            {
                // If the item has no value for this feature code, dataFit is left unchanged and
                // the item passes the material criterion.
                string EF025618;
                if (itemD.FindEtimByCode("EF025618", true, false, out EF025618))
                    dataFit = EF025618.Equals(MaterialQualityFilter, StringComparison.InvariantCultureIgnoreCase);
            }
            // Both "" and "-" mean no connection sub here.
            if (dataFit && !ConnSubFilter.Equals("") && !ConnSubFilter.Equals("-"))
            {
                List<string> itemRunSizesA = null;
                // itemRunSizesA is passed in as null, and its value is not used afterwards.
                dataFit = AlgoliaDataConnect.AlgoliaDb.TestselectedConnSub(ConnSubFilter, item, itemD, ref itemRunSizesA);
            }
            if (dataFit && !ApplicationFilter.Equals("-"))
            {
                
                dataFit = AlgoliaDataConnect.AlgoliaDb.TestselectedApplication(ApplicationFilter, item);
            }
            if (dataFit && OnlyIfBIMReady)
            {
                dataFit = AlgoliaDataConnect.AlgoliaDb.TestselectedBIMReady(itemD);
            }
            // With the coil filter on, an item passes only when its shape is found and equals one
            // of the four words, ignoring case; a missing shape fails.
            if (dataFit && PipeCoilFilter)
            {
                dataFit = false;
                string shape;
                if (itemA.FindShape(out shape))
                    dataFit = shape.Equals("Rol", StringComparison.InvariantCultureIgnoreCase) || shape.Equals("Coil", StringComparison.InvariantCultureIgnoreCase) ||
                                shape.Equals("Rolle", StringComparison.InvariantCultureIgnoreCase) || shape.Equals("Bobine", StringComparison.InvariantCultureIgnoreCase);
            }
            // Each skip flag removes items that the matching test reports for the item's
            // connection type.
            if (dataFit && ThreadSkipBSPT && AlgoliaDataConnect.AlgoliaDb.TestskipBSPT(item.connectionType))
                dataFit = false;
            if (dataFit && ThreadSkipBSPP && AlgoliaDataConnect.AlgoliaDb.TestskipBSPP(item.connectionType))
                dataFit = false;
            if (dataFit && ThreadSkipNPT && AlgoliaDataConnect.AlgoliaDb.TestskipNPT(item.connectionType))
                dataFit = false;
            // Tries the four feature codes in turn, read in the form chosen by
            // PipeDiametersFilterMetric. A later code is consulted only while dataFit is false,
            // that is, after an earlier code was found and its value missed every diameter. If the
            // first code is not found at all, dataFit stays true and the item passes.
            if (dataFit && PipeDiametersFilter != null && PipeDiametersFilter.Count > 0)
            {
                string OuterNominalPipeDiameter;
                if (itemD.FindEtimByCode("EF020122", PipeDiametersFilterMetric, false, out OuterNominalPipeDiameter))
                    dataFit = PipeDiametersContainsValueWithMarge(OuterNominalPipeDiameter);
                if (!dataFit)
                {
                    if (itemD.FindEtimByCode("EF020123", PipeDiametersFilterMetric, false, out OuterNominalPipeDiameter))
                        dataFit = PipeDiametersContainsValueWithMarge(OuterNominalPipeDiameter);
                }
                if (!dataFit)
                {
                    if (itemD.FindEtimByCode("EF020124", PipeDiametersFilterMetric, false, out OuterNominalPipeDiameter))
                        dataFit = PipeDiametersContainsValueWithMarge(OuterNominalPipeDiameter);
                }
                if (!dataFit)
                {
                    if (itemD.FindEtimByCode("EF020125", PipeDiametersFilterMetric, false, out OuterNominalPipeDiameter))
                        dataFit = PipeDiametersContainsValueWithMarge(OuterNominalPipeDiameter);
                }
            }
            return dataFit;
        }

        /// <summary>
        /// A lighter test that uses only the item: finishing with color, color alone, approval and
        /// application. The item list, material quality, connection sub, BIM, coil, thread and
        /// diameter criteria are not checked.
        /// </summary>
        public bool TestFilterOnlyItem(AlgoliaClassItem item)
        {
            bool dataFit = true;
            
            if (dataFit && !FinishingFilter.Equals(""))
            {
                dataFit = item.finishings.Contains(FinishingFilter, StringComparer.CurrentCultureIgnoreCase);
                if (dataFit && !ColorFilter.Equals(""))
                {
                    dataFit = item.colors.Contains(ColorFilter, StringComparer.CurrentCultureIgnoreCase);
                }
            }
            if (dataFit && FinishingFilter.Equals("") && !ColorFilter.Equals(""))
            {
                dataFit = item.colors.Contains(ColorFilter, StringComparer.CurrentCultureIgnoreCase);
            }
            
            if (dataFit && !ApprovalFilter.Equals(""))
            {
                dataFit = AlgoliaDataConnect.AlgoliaDb.TestselectedApproval(ApprovalFilter, item);
            }
            if (dataFit && !ApplicationFilter.Equals("-"))
            {
                dataFit = AlgoliaDataConnect.AlgoliaDb.TestselectedApplication(ApplicationFilter, item);
            }
            return dataFit;
        }
    }
}
