/*
 * Writes catalogue data into Revit family and pipe type parameters, and rebuilds a pipe type's
 * routing preference rules from connection-series and template configuration.
 * SetTypeParametersFman and SetPipeTypeParameters read item groups from the Algolia data source
 * and write manufacturer, description, URL and family-name values. AddRoutingPreferences is the
 * entry point for routing: it clears every mapped rule group, then adds rules in a fixed order
 * through AddRoutingFlexPipe, AddRoutingGenericTypes and AddRoutingPreferencesGroup. Diameters
 * pass between nominal inch and millimetre text depending on the pipe type and the project's
 * metric flag. TeeIsUp, FindRoutingRuleOfDiameterAndTemplatekey and GetSizeOfPartType inspect
 * fittings and rules that already exist in a document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Globalization;
using CalvoMex.Data;

namespace CalvoMex.BLogic
{
    public partial class RevitImport
    {
        #region SetProperties
        /******************** SetProperties ************************/
        private void SetTypeParametersFman(Document famDoc, FamilyManager fman, List<AlgoliaClassItemGroup> itemGroupList, AlgoliaClassItem firstItem, string tableName, string templateKey)
        {
            // First throws on an empty list, so callers must pass at least one item group, and
            // only that first group feeds the values written here.
            AlgoliaClassItemGroup itemGroup = itemGroupList.First();
            // Item main data exists only when a first item is given, so every step that needs it
            // also checks it for null.
            AlgoliaClassItemMainD itemMainD = null;
            if (firstItem != null)
            {
                itemMainD = AlgoliaDataSource.LoadItemMainD(firstItem.distinctID);
            }

            if (itemGroup != null)
            {
                // Each lookup below is checked for null before setting, so a family without a
                // given parameter is skipped rather than failing.
                FamilyParameter param = GetEditableParameter(fman, "Main_color");
                if (param != null)
                {
                    SetParameterMain_color(famDoc, fman, itemGroup, firstItem, itemMainD, param);
                }
                param = GetEditableParameter(fman, "Main_material_text");
                if (param != null)
                {
                    SetParameterMain_material_text(fman, itemGroup, firstItem, itemMainD, param);
                }

                // The six connection parameters all go through the same setter, which receives the
                // parameter itself and decides what to write for it.
                if (firstItem != null && itemMainD != null)
                {
                    param = GetEditableParameter(fman, "Material_connection_01");
                    if (param != null)
                    {
                        SetParameterMain_material_connection(famDoc, fman, firstItem, itemMainD, param);
                    }
                    param = GetEditableParameter(fman, "Material_connection_01_text");
                    if (param != null)
                    {
                        SetParameterMain_material_connection(famDoc, fman, firstItem, itemMainD, param);
                    }
                    param = GetEditableParameter(fman, "Material_connection_02");
                    if (param != null)
                    {
                        SetParameterMain_material_connection(famDoc, fman, firstItem, itemMainD, param);
                    }
                    param = GetEditableParameter(fman, "Material_connection_02_text");
                    if (param != null)
                    {
                        SetParameterMain_material_connection(famDoc, fman, firstItem, itemMainD, param);
                    }
                    param = GetEditableParameter(fman, "Material_connection_03");
                    if (param != null)
                    {
                        SetParameterMain_material_connection(famDoc, fman, firstItem, itemMainD, param);
                    }
                    param = GetEditableParameter(fman, "Material_connection_03_text");
                    if (param != null)
                    {
                        SetParameterMain_material_connection(famDoc, fman, firstItem, itemMainD, param);
                    }

                    param = GetEditableParameter(fman, "material_finish");
                    if (param != null && firstItem != null && firstItem.materials != null)
                    {
                        // Writes the first listed material, or null when the list is empty.
                        fman.Set(param, firstItem.materials.FirstOrDefault());
                    }
                }

                param = GetEditableParameter(fman, "Lookup Table Name");
                if (param != null)
                {
                    string tableNameValue = tableName;
                    // The suffix check is ordinal and case-sensitive: "Tees.csv" becomes "Tees",
                    // but "Tees.CSV" is written unchanged.
                    if (tableNameValue.EndsWith(".csv", StringComparison.Ordinal))
                    {
                        tableNameValue = tableNameValue.Substring(0, tableNameValue.Length - ".csv".Length);
                    }
                    // try-except is here, because in the case of the test FraggleMR50 there had already
                    // been a seperate Lookup Table Name.
                    try
                    {
                        fman.Set(param, tableNameValue);
                    }
                    catch { }
                }

                // The manufacturer is written only when the group's brand series maps to a known
                // key; otherwise the parameter keeps its existing value.
                param = GetEditableBuiltInParameter(fman, BuiltInParameter.ALL_MODEL_MANUFACTURER);
                string brandSerieKey;
                if (param != null && RALRETIAClassBrandSeries.AlgoliaBrandSerieToBrandSerieKey(itemGroup.brandseries, out brandSerieKey))
                {
                    if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandSerieKey))
                    {
                        fman.Set(param, "generic");
                    }
                    else
                    {
                        fman.Set(param, "Lorbevia integrated piping systems");
                    }
                }
                param = GetEditableBuiltInParameter(fman, BuiltInParameter.ALL_MODEL_DESCRIPTION);
                if (param != null)
                {
                    // Any failure to write the description is swallowed so the remaining
                    // parameters still get set.
                    try
                    {
                        fman.Set(param, itemGroup.label);
                    }
                    catch { }
                }
                param = GetEditableParameter(fman, "item_description");
                // The alternative German parameter name is tried only when the English one is
                // missing and the user language is exactly "de-DE".
                if (param == null && GlobalClass.MyGlobals.MyUserSettings.Language.Equals("de-DE"))
                {
                    param = GetEditableParameter(fman, "item_beschreibung");
                }
                if (param != null)
                {
                    fman.Set(param, itemGroup.label);
                }
                // Generic brand series get an empty string here and the others get the products
                // URL for the group code, using the same brand series mapping as the manufacturer.
                param = GetEditableBuiltInParameter(fman, (BuiltInParameter)(-1010104L));
                string brandSerieKey2;
                if (param != null && RALRETIAClassBrandSeries.AlgoliaBrandSerieToBrandSerieKey(itemGroup.brandseries, out brandSerieKey2))
                {
                    if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandSerieKey2))
                    {
                        fman.Set(param, "");
                    }
                    else
                    {
                        fman.Set(param, GlobalClass.MyGlobals.MyUserSettings.GetProductsURL(itemGroup.code));
                    }
                }

                param = GetEditableBuiltInParameter(fman, (BuiltInParameter)(-1010103L));
                if (param != null)
                {
                    string familyNaam = "";
                    string familyNameN;
                    // The template's family name is used only if the lookup succeeds; otherwise an
                    // empty string is written, and any failure to set it is ignored.
                    if (RALRETIAClassTemplate.GetFamilyName(templateKey, "", out familyNameN))
                    {
                        familyNaam = familyNameN;
                    }
                    try
                    {
                        fman.Set(param, familyNaam);
                    }
                    catch { }
                }
            }
        }
        /******************** End SetProperties ************************/
        #endregion

        #region SetPipeTypeProperties

        /******************** SetPipeTypeProperties ************************/
        private void SetPipeTypeParameters(PipeType newType, string selectedPipeType, string selectedApplication)
        {
            // Fills the writable built-in parameters of a new pipe type from the selected pipe
            // type and application.
            ParameterSet paramSet = newType.Parameters;
            string productGroupCode = RALRETIAClassPipetype.GetPipetypeProductGroupCode(selectedPipeType);
            AlgoliaClassItemGroup itemGroup = null;
            // An empty product group code leaves itemGroup null, which later switches the URL
            // parameter to the assortment website.
            if (!productGroupCode.Equals(""))
            {
                itemGroup = AlgoliaDataSource.GetAlgoliaItemGroup("ig:" + productGroupCode + ":main");
                if (itemGroup != null)
                {
                    // Called for its loading effect only; the return value is not used.
                    AlgoliaDataSource.LoadItemGroupMainB(itemGroup.distinctID);
                }
            }
            // Only parameters that are writable and backed by a built-in definition are
            // considered, and each matches at most one branch below.
            foreach (Parameter p in paramSet)
            {
                BuiltInParameter bip = (p.Definition as InternalDefinition).BuiltInParameter;
                if (!p.IsReadOnly && // Only if writable
                    (bip != BuiltInParameter.INVALID)) // and has built-in defintion
                {
                    if (bip == BuiltInParameter.ALL_MODEL_MANUFACTURER)//Manufacturer
                    {
                        p.Set("Lorbevia integrated piping systems");
                    }
                    else if ((long)bip == (-1002500L))//ApplAssemblyCode
                    {
                        string applBeginVersion;
                        string sfbCode;
                        string sfbName;
                        RALRETIAClassApplications.ApplicationSfbName(selectedApplication, out sfbCode, out sfbName);
                        applBeginVersion = sfbCode + ".0.0.0";
                        p.Set(applBeginVersion);
                    }
                    else if ((long)bip == (-1010103L))//Family name
                    {
                        // Written as the pipe type's name with both optional flags of the name
                        // lookup set to false.
                        string pipetypeName = RALRETIAClassPipetype.GetPipetypeName(selectedPipeType, false, false);
                        p.Set(pipetypeName);
                    }
                    else if ((long)bip == (-1010104L))//URL
                    {
                        if (itemGroup != null)
                        {
                            p.Set(GlobalClass.MyGlobals.MyUserSettings.GetProductsURL(itemGroup.code));
                        }
                        else
                        {
                            p.Set(RALRETIAClassAssortment.AssortmentGetWebsite());
                        }
                    }
                    else if (bip == BuiltInParameter.ALL_MODEL_DESCRIPTION)//Description
                    {
                        p.Set("Pipe");
                    }
                }
            }
        }

        /******************** End SetPipeTypeProperties ************************/
        #endregion

        #region RoutingPreferences
        /******************** RoutingPreferences ************************/
        public string GetRevitCategoryDescLang(String revit_Category)
        {
            // Builds a localisation key from the category: "Pipes" looks up
            // "revit_category_Pipes".
            return GUIStrings.GetGUIString("revit_category_" + revit_Category);
        }
        /// <summary>
        /// Empties every routing rule group reached through the template-to-group map before new
        /// rules are added.
        /// </summary>
        private void ClearAllPreferences(PipeType newType)
        {
            foreach (KeyValuePair<string, RoutingPreferenceRuleGroupType> rpGroupType in RevitImport.RALRETIA_ClasstoRALRETIA_RoutingPref)
            {
                RoutingPreferenceRuleGroupType groupType = rpGroupType.Value;
                // The group count is read before removal begins, since it changes as rules are
                // removed.
                RoutingPreferenceManager rpm = newType.RoutingPreferenceManager;
                int nRules = rpm.GetNumberOfRules(groupType);

                // Index 0 is removed each time because the remaining rules shift down; removing at
                // idx would skip every second rule and run past the end. A group mapped from
                // several templates is found empty on later passes.
                for (int idx = 0; idx != nRules; idx++)
                {
                    rpm.RemoveRule(groupType, 0);
                }
            }
        }
        /// <summary>
        /// Empties only the rule group that templateKey maps to; a key missing from the map changes
        /// nothing.
        /// </summary>
        private void ClearPreferencesGroup(string templateKey, string selectedPipeType, PipeType newType)
        {
            RoutingPreferenceRuleGroupType routingRuleGroupType;
            if (RevitImport.RALRETIA_ClasstoRALRETIA_RoutingPref.TryGetValue(templateKey, out routingRuleGroupType))
            {
                RoutingPreferenceManager rpm = newType.RoutingPreferenceManager;
                int nRules = rpm.GetNumberOfRules(routingRuleGroupType);

                for (int idx = 0; idx != nRules; idx++)
                {
                    rpm.RemoveRule(routingRuleGroupType, 0);
                }
            }
        }

        /// <summary>
        /// Adds the bendable pipe rule to the "pipes" group, covering the flex diameter range of
        /// the connection's pipe series.
        /// </summary>
        private bool AddRoutingFlexPipe(string selectedProductGroup, string selectedApplication, string selectedApproval, string selectedConnseries, string selectedPipeType, bool onlyStandardFittings, PipeType newType, Dictionary<string, string> minDiamDict, Dictionary<string, string> maxDiamDict, RALRETIAClassPipeConnection.PipeConnectionInfo conInfo)
        {
            var itemGroupList = new List<AlgoliaClassItemGroup>();
            RALRETIAClassItemFilter globFilter = new RALRETIAClassItemFilter();
            // The global filter starts empty and receives the pipe type's own item filter, which
            // is then passed on to the rule group.
            RALRETIAClassItemFilter fittingFilter = RALRETIAClassPipetype.GetPipetypeItemFilter(selectedPipeType);
            globFilter.AddPipeFilter(fittingFilter);

            var selectedProductGroupFlexes = RALRETIAClassPipetype.GetPipetypeProductGroupFlexCodes(selectedPipeType);

            // Only the first brand series of the connection is used; with none the key stays
            // empty.
            string brandSerieKey = "";
            foreach (var brandSerieInfo in conInfo.BrandSerieInfo)
            {
                brandSerieKey = brandSerieInfo.Key;
                break;
            }
            // A leading empty flex code means the pipe type needs an item group built from the
            // pipe type itself rather than one read from the catalogue.
            if (selectedProductGroupFlexes.Count() > 0 && selectedProductGroupFlexes.First().Equals(""))
            {
                AlgoliaClassItemGroup tempitemGroup = CreatePipeTypeItemGroup(selectedPipeType, brandSerieKey);
                if (tempitemGroup != null)
                {
                    itemGroupList.Add(tempitemGroup);
                }
            }
            // Each flex code is looked up as "ig:<code>:main", and codes with no catalogue entry
            // are skipped.
            foreach (var selectedProductGroupFlex in selectedProductGroupFlexes)
            {
                AlgoliaClassItemGroup tempitemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + selectedProductGroupFlex + ":main");
                if (tempitemGroup != null)
                {
                    itemGroupList.Add(tempitemGroup);
                }
            }

            string minDiam_;
            string maxDiam_;
            // The range comes from the series' flex begin and end diameters, converted for the
            // selected pipe type.
            minDiam_ = RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted(selectedPipeType, conInfo.PipeSerieInfo.BeginDiamFlex);
            maxDiam_ = RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted(selectedPipeType, conInfo.PipeSerieInfo.EndDiamFlex);
            bool pipetypeInMM = RALRETIAClassPipetype.GetPipetypeLengthInMM(selectedPipeType);
            // The unit flag reduces to pipe type in mm or project metric. The final false argument
            // is the opposite of the one AddRoutingGenericTypes passes.
            return AddRoutingPreferencesGroup(
                "pipes",
                selectedApplication,
                selectedApproval,
                brandSerieKey,
                globFilter,
                "Bendable pipe",
                selectedPipeType,
                newType,
                CreateCriterion(minDiam_, maxDiam_, pipetypeInMM || (!pipetypeInMM && GlobalClass.MyGlobals.rvt_Metric)),
                itemGroupList,
                false);
        }

        /// <summary>
        /// Adds standard elbow, tee and reducer rules that all share one criterion built from the
        /// pipe series' begin and end pipe diameters.
        /// </summary>
        private bool AddRoutingGenericTypes(string selectedPipeType, PipeType newType, RALRETIAClassPipeConnection.PipeConnectionInfo conInfo)
        {
            string minDiam_;
            string maxDiam_;
            minDiam_ = RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted(selectedPipeType, conInfo.PipeSerieInfo.BeginDiamPipe);
            maxDiam_ = RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted(selectedPipeType, conInfo.PipeSerieInfo.EndDiamPipe);
            bool pipetypeInMM = RALRETIAClassPipetype.GetPipetypeLengthInMM(selectedPipeType);
            PrimarySizeCriterion critRange = CreateCriterion(minDiam_, maxDiam_, pipetypeInMM || (!pipetypeInMM && GlobalClass.MyGlobals.rvt_Metric));

            // The three calls pass empty application, approval and brand values and no filter or
            // item groups. The result of the first two calls is discarded, so only the reducer
            // call's result is returned.
            AddRoutingPreferencesGroup("fitting", "", "", "", null, "Elbow standard", selectedPipeType, newType, critRange, null, true);
            AddRoutingPreferencesGroup("fitting", "", "", "", null, "Tee standard", selectedPipeType, newType, critRange, null, true);
            return AddRoutingPreferencesGroup("fitting", "", "", "", null, "Reducer standard", selectedPipeType, newType, critRange, null, true);
        }

        /// <summary>
        /// Rebuilds the pipe type's routing rules for a selected connection series. Nothing happens
        /// unless the pipe type and connection series both resolve and both diameter dictionaries
        /// are non-empty.
        /// </summary>
        private void AddRoutingPreferences(string selectedProductGroup, string selectedApplication, string selectedApproval, string selectedConnseries, string selectedPipeType, bool onlyStandardFittings, PipeType newType, Dictionary<string, string> minDiamDict, Dictionary<string, string> maxDiamDict)
        {
            var returnBool = false;

            RALRETIAClassPipeConnection.PipeConnectionInfo conInfo = new RALRETIAClassPipeConnection.PipeConnectionInfo();
            // The connection info is found in two steps: first by pipe type, then by connection
            // series inside that pipe type's entry.
            if (RALRETIAClassPipeConnection.RALRETIA_ClassPipeConnDictionary.TryGetValue(selectedPipeType, out var conInfoCon)
                && conInfoCon.TryGetValue(selectedConnseries, out conInfo))
            {
                returnBool = minDiamDict.Count > 0 && maxDiamDict.Count > 0;
            }
            if (returnBool)
            {
                // All mapped rule groups are emptied first, so the rules below replace rather than
                // extend what the pipe type had.
                ClearAllPreferences(newType);
                var itemGroupList = new List<AlgoliaClassItemGroup>();
                bool criterionInMM = true;
                // Both criteria are built once with literal arguments and shared by every rule
                // that uses them.
                PrimarySizeCriterion critNone = CreateCriterion("None", "None", criterionInMM);
                PrimarySizeCriterion critAll = CreateCriterion("All", "", criterionInMM);

                // Rules are added to a group in sequence, so the flex pipe goes in here when it is
                // primary and after all fittings when it is not.
                if (conInfo.PipeSerieInfo.CreateFlexPipe && conInfo.PipeSerieInfo.FlexPrimair)
                {
                    returnBool = AddRoutingFlexPipe(selectedProductGroup, selectedApplication, selectedApproval, selectedConnseries, selectedPipeType, onlyStandardFittings, newType, minDiamDict, maxDiamDict, conInfo);
                }
                // Standard generic fittings are added only when the series defines a begin pipe
                // diameter.
                if (conInfo.PipeSerieInfo.BeginDiamPipe != "")
                {
                    returnBool = AddRoutingGenericTypes(selectedPipeType, newType, conInfo);
                }
                foreach (var brandSerieInfo in conInfo.BrandSerieInfo)
                {
                    var brandSerieKey = brandSerieInfo.Key;

                    // The basic collection is used when only standard fittings are requested; it
                    // later selects which template routing groups apply.
                    string itemCollectionString;
                    if (onlyStandardFittings)
                    {
                        itemCollectionString = brandSerieInfo.Value.ItemCollectionBasic;
                    }
                    else
                    {
                        itemCollectionString = brandSerieInfo.Value.ItemCollection;
                    }
                    // A brand series with no entry in the piping-system item group table adds no
                    // rules.
                    if (RALRETIAClassItemGroups.RALRETIA_ClassItemGroupsPipingSystem.TryGetValue(brandSerieKey, out var itemGroupDirectionList))
                    {
                        RALRETIAClassItemFilter itemFilter = new RALRETIAClassItemFilter();
                        // Each brand series gets its own copy of its filter, so rules for
                        // different series do not share one filter object.
                        itemFilter.CopyFilter(brandSerieInfo.Value.ItemFilter);

                        bool usePipeSerieInfo = false;
                        string minDiam_ = "";
                        string maxDiam_ = "";
                        // The first application-approval entry that lists the selected approval
                        // supplies the diameter range. Without one, usePipeSerieInfo stays false
                        // and the series is skipped.
                        if (brandSerieInfo.Value.ApplicationInfo.TryGetValue(selectedApplication, out RALRETIAClassPipeConnection.PipeApplication pipeApplication))
                        {
                            foreach (RALRETIAClassPipeConnection.PipeApplicationApproval pai in pipeApplication.ApplicationApproval)
                            {
                                if (pai.Approvals.Contains(selectedApproval))
                                {
                                    minDiam_ = RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted(selectedPipeType, pai.BeginDiam);
                                    maxDiam_ = RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted(selectedPipeType, pai.EndDiam);
                                    usePipeSerieInfo = true;
                                    break;
                                }
                            }
                        }
                        string minDiamConv = minDiam_;
                        string maxDiamConv = maxDiam_;
                        bool pipetypeInMM = RALRETIAClassPipetype.GetPipetypeLengthInMM(selectedPipeType);
                        // Inch-based pipe types have their range converted to mm, so the clamping
                        // below always compares millimetre values.
                        if (!pipetypeInMM)
                        {
                            minDiamConv = RevitHelperUnits.NominalInchtoMM(minDiam_, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                            maxDiamConv = RevitHelperUnits.NominalInchtoMM(maxDiam_, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                        }

                        // Both converted bounds must parse as invariant-culture numbers, or the
                        // whole brand series is skipped.
                        if (usePipeSerieInfo && (double.TryParse(minDiamConv, NumberStyles.Any, CultureInfo.InvariantCulture, out double minDiamF) && double.TryParse(maxDiamConv, NumberStyles.Any, CultureInfo.InvariantCulture, out double maxDiamF)))
                        {
                            foreach (var itemGroupDirection in itemGroupDirectionList)
                            {
                                var templateKey = itemGroupDirection.Key;
                                // Only templates that belong to the selected product group produce
                                // rules.
                                if (RALRETIAClassTemplate.TestTemplateProductGroup(templateKey, selectedProductGroup))
                                {
                                    int index1 = 0;
                                    // index1 counts every routing group of the template, matched
                                    // or not, so dictionary keys keep their position within the
                                    // template.
                                    foreach (var templateRule in itemGroupDirection.Value.RoutingGroups)
                                    {
                                        int index2 = 0;
                                        var combined = templateRule.Combined;

                                        // A routing group applies only when its item collection
                                        // list contains the collection chosen above.
                                        if (templateRule.ItemCollection.Contains(itemCollectionString))
                                        {
                                            // A non-combined group adds one rule per item group,
                                            // each identified by index2. A combined group adds a
                                            // single rule holding all of its item groups.
                                            if (!combined)
                                            {
                                                index2 = 0;
                                                foreach (string itemGroupString in templateRule.ItemGroups)
                                                {
                                                    // The list is emptied on each pass, so every rule
                                                    // receives exactly the one item group found for it.
                                                    itemGroupList.Clear();
                                                    AlgoliaClassItemGroup itemGroup;

                                                    // Generic brand series get a constructed item group
                                                    // instead of a catalogue lookup.
                                                    if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandSerieKey))
                                                    {
                                                        itemGroup = CreateGenericItemGroup(itemGroupString, brandSerieKey);
                                                    }
                                                    else
                                                    {
                                                        itemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + itemGroupString + ":main");
                                                    }
                                                    if (itemGroup != null)
                                                    {
                                                        itemGroupList.Add(itemGroup);
                                                    }
                                                    // An item group that cannot be found or built adds
                                                    // no rule, but index2 still advances.
                                                    if (itemGroupList.Count > 0)
                                                    {
                                                        PrimarySizeCriterion critRange = null;
                                                        // Mechanical tees and generic brand series use the
                                                        // shared "All" criterion, and standard flange
                                                        // adapters use the shared "None" criterion, whatever
                                                        // their diameters.
                                                        if (templateKey.Equals("Mechanical tee"))
                                                        {
                                                            critRange = critAll;
                                                        }
                                                        else if (templateKey.Equals("Flange adapter standard"))
                                                        {
                                                            critRange = critNone;
                                                        }
                                                        else if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandSerieKey))
                                                        {
                                                            critRange = critAll;
                                                        }
                                                        else
                                                        {
                                                            string minDiam__ = minDiam_;
                                                            string maxDiam__ = maxDiam_;
                                                            // The dictionary key joins brand series, template
                                                            // and both indexes: brand "B1", template "Elbow
                                                            // standard", group 0, item 2 gives "B1_Elbow
                                                            // standard_0_2".
                                                            string keyDiam = brandSerieInfo.Key + "_" + templateKey + "_" + index1.ToString() + "_" + index2.ToString();
                                                            // Without an entry in both dictionaries, the rule
                                                            // falls back to the range from the approval, in the
                                                            // pipe type's own units.
                                                            if (minDiamDict.TryGetValue(keyDiam, out var minDiamString) && maxDiamDict.TryGetValue(keyDiam, out var maxDiamString))
                                                            {
                                                                minDiam__ = minDiamString;
                                                                maxDiam__ = maxDiamString;
                                                                double minDiamF_test = minDiamF;
                                                                double maxDiamF_test = maxDiamF;
                                                                // Because a test project 5062 not show elbows 
                                                                if ((double.TryParse(minDiam__, NumberStyles.Any, CultureInfo.InvariantCulture, out minDiamF_test)
                                                                    && double.TryParse(maxDiam__, NumberStyles.Any, CultureInfo.InvariantCulture, out maxDiamF_test)))
                                                                {
                                                                    // Reducer templates keep their own lower bound,
                                                                    // since they can start below the series' smallest
                                                                    // pipe; all other templates are raised to it.
                                                                    if (templateKey.Equals("Elbow reducing") || templateKey.Equals("Reducer standard") || templateKey.Equals("Eccentric Reducer standard"))
                                                                    { }
                                                                    else
                                                                    {
                                                                        // With a series range of 20–110 and a dictionary
                                                                        // range of 16–160, an elbow ends at 20–110 while a
                                                                        // reducer ends at 16–110.
                                                                        if (minDiamF > minDiamF_test)
                                                                        {
                                                                            minDiamF_test = minDiamF;
                                                                        }
                                                                    }

                                                                    if (maxDiamF < maxDiamF_test)
                                                                    {
                                                                        maxDiamF_test = maxDiamF;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Unparsable dictionary values fall back to the
                                                                    // series range as it stands.
                                                                    minDiamF_test = minDiamF;
                                                                    maxDiamF_test = maxDiamF;
                                                                }
                                                                string minDiamString_ = minDiamF_test.ToString(CultureInfo.InvariantCulture);
                                                                string maxDiamString_ = maxDiamF_test.ToString(CultureInfo.InvariantCulture);

                                                                // prevent an ult situation #95035
                                                                if (templateRule.EndDiam != null && double.TryParse(templateRule.EndDiam.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var routDiamF_test) && routDiamF_test < maxDiamF_test)
                                                                {
                                                                    maxDiamString_ = routDiamF_test.ToString(CultureInfo.InvariantCulture);
                                                                }

                                                                // Values are in mm at this point and are converted
                                                                // to nominal inches only for non-metric projects, so
                                                                // the criterion flag matches the project's units.
                                                                if (GlobalClass.MyGlobals.rvt_Metric == false)
                                                                {
                                                                    minDiamString_ = RevitHelperUnits.NominalMMtoInch(minDiamString_, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                                                                    maxDiamString_ = RevitHelperUnits.NominalMMtoInch(maxDiamString_, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                                                                }
                                                                critRange = CreateCriterion(minDiamString_, maxDiamString_, GlobalClass.MyGlobals.rvt_Metric);
                                                            }
                                                            else
                                                            {
                                                                critRange = CreateCriterion(minDiam_, maxDiam_, pipetypeInMM || (!pipetypeInMM && GlobalClass.MyGlobals.rvt_Metric));
                                                            }
                                                        }

                                                        // The result is kept only to record the latest
                                                        // outcome and is not returned.
                                                        returnBool = AddRoutingPreferencesGroup(
                                                            selectedProductGroup,
                                                            selectedApplication,
                                                            selectedApproval,
                                                            brandSerieKey,
                                                            itemFilter,
                                                            templateKey,
                                                            selectedPipeType,
                                                            newType,
                                                            critRange,
                                                            itemGroupList);
                                                    }
                                                    // Advances even when no rule was added, keeping keys
                                                    // aligned with positions in the item group list.
                                                    index2++;
                                                }
                                            }
                                            else
                                            {

                                                // The combined case never changes index2, so its
                                                // dictionary key always ends in "_0".
                                                index2 = 0;
                                                itemGroupList.Clear();
                                                // Every item group found is collected into the one
                                                // list, and groups that cannot be found or built are
                                                // left out.
                                                foreach (string itemGroupString in templateRule.ItemGroups)
                                                {
                                                    AlgoliaClassItemGroup itemGroup;
                                                    if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandSerieKey))
                                                    {
                                                        itemGroup = CreateGenericItemGroup(itemGroupString, brandSerieKey);
                                                    }
                                                    else
                                                    {
                                                        itemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + itemGroupString + ":main");
                                                    }
                                                    if (itemGroup != null)
                                                    {
                                                        itemGroupList.Add(itemGroup);
                                                    }
                                                }
                                                if (itemGroupList.Count > 0)
                                                {
                                                    PrimarySizeCriterion critRange = null;
                                                    if (templateKey.Equals("Mechanical tee"))
                                                    {
                                                        critRange = critAll;
                                                    }
                                                    else if (templateKey.Equals("Flange adapter standard"))
                                                    {
                                                        critRange = critNone;
                                                    }
                                                    else if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandSerieKey))
                                                    {
                                                        critRange = critAll;
                                                    }
                                                    else
                                                    {
                                                        string minDiam__ = minDiam_;
                                                        string maxDiam__ = maxDiam_;
                                                        // This branch takes dictionary values as they are
                                                        // and does not clamp them to the series range; only
                                                        // the end-diameter cap below applies.
                                                        string keyDiam = brandSerieInfo.Key + "_" + templateKey + "_" + index1.ToString() + "_" + index2.ToString();

                                                        if (minDiamDict.TryGetValue(keyDiam, out var minDiamString) && maxDiamDict.TryGetValue(keyDiam, out var maxDiamString))
                                                        {
                                                            minDiam__ = minDiamString;
                                                            maxDiam__ = maxDiamString;
                                                        }
                                                        // prevent an ult situation #95035
                                                        if (templateRule.EndDiam != null && double.TryParse(templateRule.EndDiam.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double routDiamF_test) && double.TryParse(maxDiam__, NumberStyles.Any, CultureInfo.InvariantCulture, out double maxDiamF_test))
                                                        {
                                                            if (routDiamF_test < maxDiamF_test)
                                                            {
                                                                maxDiam__ = routDiamF_test.ToString(CultureInfo.InvariantCulture);
                                                            }
                                                        }

                                                        if (GlobalClass.MyGlobals.rvt_Metric == false)
                                                        {
                                                            minDiam__ = RevitHelperUnits.NominalMMtoInch(minDiam__, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                                                            maxDiam__ = RevitHelperUnits.NominalMMtoInch(maxDiam__, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                                                        }
                                                        critRange = CreateCriterion(minDiam__, maxDiam__, GlobalClass.MyGlobals.rvt_Metric);
                                                    }
                                                    returnBool = AddRoutingPreferencesGroup(
                                                        selectedProductGroup,
                                                        selectedApplication,
                                                        selectedApproval,
                                                        brandSerieKey,
                                                        itemFilter,
                                                        templateKey,
                                                        selectedPipeType,
                                                        newType,
                                                        critRange,
                                                        itemGroupList);
                                                }
                                            }
                                        }
                                        index1++;
                                    }
                                }
                            }
                        }
                    }
                }
                // A non-primary flex pipe is added last, after every fitting rule.
                if (conInfo.PipeSerieInfo.CreateFlexPipe && !conInfo.PipeSerieInfo.FlexPrimair)
                {
                    returnBool = AddRoutingFlexPipe(selectedProductGroup, selectedApplication, selectedApproval, selectedConnseries, selectedPipeType, onlyStandardFittings, newType, minDiamDict, maxDiamDict, conInfo);
                }
            }
        }
        
        /// <summary>
        /// Decides from the fitting type's "Content_template" value whether it is a tee-up fitting.
        /// </summary>
        public bool TeeIsUp(Document doc, FamilyInstance fitting)
        {
            FamilySymbol fs = fitting.Symbol;
            if (fs != null)
            {
                Autodesk.Revit.DB.Parameter param_template = fs.LookupParameter("Content_template");
                if (param_template != null)
                {
                    // The comparison ignores case by upper-casing first: "TeeUp_90" becomes
                    // "TEEUP_90" and matches. A missing type or parameter counts as tee-up.
                    return param_template.AsString().ToUpper().StartsWith("TEEUP");
                }
            }
            return true;
        }

        /// <summary>
        /// Reports whether the element is a family type whose "Content_template" value resolves to
        /// the same template key.
        /// </summary>
        public bool CheckMEPPartIdOfTemplatekey(Document doc, ElementId elId, string templateKey)
        {
            Element el = doc.GetElement(elId);
            if (el != null)
            {
                FamilySymbol fs = el as FamilySymbol;
                if (fs != null)
                {
                    Autodesk.Revit.DB.Parameter param_template = fs.LookupParameter("Content_template");
                    // The parameter must exist, its value must resolve to a template key, and that
                    // key must equal templateKey exactly, including case.
                    if (param_template != null
                        && RALRETIAClassTemplate.FindTemplateKeybyName(param_template.AsString(), out var templateKeyName)
                        && templateKey.Equals(templateKeyName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first rule of the group, in rule order, whose part matches the template and
        /// whose size range contains size_fit, or null.
        /// </summary>
        public RoutingPreferenceRule FindRoutingRuleOfDiameterAndTemplatekey(Document doc, RoutingPreferenceManager rpm, RoutingPreferenceRuleGroupType ruleGroupType, string templateKey, double size_fit)
        {
            int nRules = rpm.GetNumberOfRules(ruleGroupType);
            if (nRules > 0)
            {
                for (int idx = 0; idx != nRules; idx++)
                {
                    RoutingPreferenceRule rule = rpm.GetRule(ruleGroupType, idx);

                    bool rule_found = true;
                    // An empty template key skips the part check, so any rule can match on size
                    // alone.
                    if (templateKey != "")
                    {
                        rule_found = CheckMEPPartIdOfTemplatekey(doc, rule.MEPPartId, templateKey);
                    }
                    if (rule_found)
                    {
                        int nCriteria = rule.NumberOfCriteria;
                        for (int i = 0; i != nCriteria; i++)
                        {
                            PrimarySizeCriterion crit = rule.GetCriterion(i) as PrimarySizeCriterion;
                            // Both bounds are inclusive, and size_fit must be in the same units as
                            // the criteria.
                            if (size_fit >= crit.MinimumSize && size_fit <= crit.MaximumSize)
                            {
                                rule_found = true;
                            }
                            else
                            {
                                rule_found = false;
                            }
                        }
                    }
                    // A rule with no criteria keeps the result of the template check, so it is
                    // returned as soon as that check passes.
                    if (rule_found)
                    {
                        return rule;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the largest "Size" value among the owners of every element connected to the
        /// fitting, then divides it by the unit factor for the project's units.
        /// </summary>
        public double GetSizeOfPartType(MEPModel fittingMEP)
        {
            var conns = fittingMEP.ConnectorManager.Connectors;
            double size_double = 0;
            double unit_to_inch;
            // All referenced connectors are visited, not just the first, and the largest value
            // wins.
            foreach (var con in conns)
            {
                // this is because TeeUp the size of the Run can be the smallest, but the smallest is the connector to branch.
                foreach (Connector refCon in ((Connector)con).AllRefs)
                {
                    Autodesk.Revit.DB.Parameter param = refCon.Owner.LookupParameter("Size");
                    if (param != null)
                    {
                        // Only the first space-separated token is parsed: "110 mm" yields 110.
                        // Text that fails to parse gives 0, which never raises the maximum.
                        double.TryParse(param.AsString().Split(' ').FirstOrDefault(), NumberStyles.Any, CultureInfo.InvariantCulture, out var paramDouble);
                        if (size_double <= paramDouble)
                        {
                            size_double = paramDouble;
                        }
                    }
                }
            }
            // Non-metric projects divide by the feet-to-inch factor and metric ones by the
            // feet-to-mm factor, so a fitting with no sized neighbours returns 0.
            if (GlobalClass.MyGlobals.rvt_Metric == false)
            {
                unit_to_inch = RevitHelperUnits.FeettoInchFact;
            }
            else
            {
                unit_to_inch = RevitHelperUnits.FeettoMMFact;
            }
            size_double /= unit_to_inch;
            return size_double;
        }

        /******************** End RoutingPreferences ************************/
        #endregion
    }
}
