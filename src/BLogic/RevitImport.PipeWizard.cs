/*
 * Builds a Revit pipe type for a chosen pipe type and connection series, and reads family
 * lookup-table rows for item codes. ExportBrandPipeType calls ExportBrandPipeTypeInternal. That
 * method runs a counting pass over the brand series to size a progress bar, then a creating pass
 * that makes fitting families and fills the min/max diameter dictionaries. It then calls
 * CreatePipeType, which in one transaction finds or creates the PipeType, sets its parameters,
 * adds routing preferences and calls AddPipes to build the pipe segment and its segment rule.
 * GetTypeCSV and GetDiamAngleFromCSV turn lookup rows into "CODE_… ND1_… Angle_… Size_…" token
 * lines, and SetFamilyTypeDefaultCode uses such a line to edit, save and reload a family. Shared
 * state comes from MyGlobals (active document, metric flag, user settings, temp path) and the
 * myProgressBar field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

using Newtonsoft.Json;

using System.IO.Compression;

using CalvoMex.GlobalClass;
using CalvoMex.Data;
using CalvoMex.WPF;

using static CalvoMex.Data.RALRETIAClassPipetype;
using static CalvoMex.Data.RALRETIAClassPipeConnection;
using System.Globalization;
using System.Security.Cryptography;
using static CalvoMex.BLogic.RevitImport;

namespace CalvoMex.BLogic
{
    // definition of Revit related methods. 
    public partial class RevitImport
    {
        #region PipeTypes
        /// <summary>
        /// Add piping for a specific pipe type.
        /// </summary>
        private void AddPipes(string brandseriekey, string selectedPipeType, string selectedApplication, string selectedApproval, PipeType newType)
        {
            // The document comes from MyGlobals, and later segment calls read
            // MyGlobals.rvt_Document directly, so both refer to the same active document.
            Document doc = MyGlobals.rvt_Document;

            // Runs before any of the name-based material lookups below.
            InitMaterialData(doc);

            // If the pipe type key is not in the pipe type table, the method returns without
            // creating a material, segment or routing rule.
            if (CalvoMex.Data.RALRETIAClassPipetype.RALRETIA_ClassPipetype.TryGetValue(selectedPipeType, out CalvoMex.Data.RALRETIAClassPipetype.PipeTypeInfo pipeTypeInfo))
            {
                // get predefined values
                string userDescPropertyValue = GetPipetypeName(selectedPipeType, true, false);
                // Roughness stays a string here; it is parsed further down, and a value that does
                // not parse or is not positive skips segment creation.
                string coefficientOfRoughnessPipetype = pipeTypeInfo.Roughness;
                // Tells whether this pipe type's catalog sizes are in millimetres; together with
                // MyGlobals.rvt_Metric it selects one of the unit conversion branches below.
                bool sizeIn_mm = GetPipetypeLengthInMM(selectedPipeType);
                // calculate material
                string materialName = "LANDELIA-" + pipeTypeInfo.DescLang.GetLangDesc();
                // Fallback colour material, used when neither a material code nor a colour code
                // gives a mapping.
                string colorMatName = "LANDELIA-grey";
                // colormat is only taken form th etype if there is no code material, other wise use material itself
                if (pipeTypeInfo.EtimMaterialCode != null && pipeTypeInfo.EtimMaterialCode != "")
                {
                    // A failed TryGetValue sets colorMatName to null, so the fallback name has to
                    // be assigned again inside the if.
                    if (!CalvoMex.Data.RALRETIAClassBrandSeriesMaterials.MaterialColorMapping.TryGetValue(pipeTypeInfo.EtimMaterialCode, out colorMatName))
                    {
                        colorMatName = "LANDELIA-grey";
                    }
                }
                else if (pipeTypeInfo.EtimColorCode != null && pipeTypeInfo.EtimColorCode != "")
                {
                    // Same lookup as above, this time keyed by the colour code, with the same
                    // reset to the fallback when the key is missing.
                    if (!CalvoMex.Data.RALRETIAClassBrandSeriesMaterials.ColorMapping.TryGetValue(pipeTypeInfo.EtimColorCode, out colorMatName))
                    {
                        colorMatName = "LANDELIA-grey";
                    }
                }

                // A material that already has the target name is reused as it is, and the whole
                // fallback block is skipped.
                ElementId elementId_pipe_material = GetMaterialIdByName(materialName);
                Family materialFamily = null;
                // A base material is chosen in this order: an existing colour material, one
                // obtained by loading the colour family, and finally the "Default" definition.
                if (elementId_pipe_material == ElementId.InvalidElementId)
                {
                    // material does not exist in template, kind of unexpected        
                    Material defaultMaterial = GetMaterialByName(colorMatName);
                    if (defaultMaterial == null)
                    {
                        // When a colour family is loaded here, materialFamily is set, and the
                        // family is unloaded again at the end of the method.
                        defaultMaterial = LoadColorFamily(doc, colorMatName, out materialFamily);
                    }
                    if (defaultMaterial == null)
                    {
                        // Last resort when the colour material could neither be found nor loaded.
                        defaultMaterial = GetMaterialDefByName("Default");
                    }
                    if (defaultMaterial != null)
                    {
                        // The target name is looked up a second time after the loading step, so a
                        // material with that name that now exists is reused rather than
                        // duplicated.
                        elementId_pipe_material = GetMaterialIdByName(materialName);
                        if (elementId_pipe_material == ElementId.InvalidElementId)
                        {
                            // Duplicate creates a new material under materialName from the chosen
                            // base; if it returns null, the id stays invalid and no segment is
                            // built.
                            Material newMaterial = defaultMaterial.Duplicate(materialName);
                            if (newMaterial != null)
                            {
                                elementId_pipe_material = newMaterial.Id;
                            }
                        }
                    }
                }
                // Without a material id, no schedule type, segment or routing rule is created; the
                // colour family is still unloaded below.
                if (elementId_pipe_material != ElementId.InvalidElementId)
                {
                    // The schedule type is named after the pipe type description, and the segment
                    // description set later uses the same text.
                    PipeScheduleType scheduleType = FindOrCreateScheduleType(userDescPropertyValue, doc);
                    if (scheduleType != null)
                    {
                        ElementId elementId_pipe_scheduletype = scheduleType.Id;

                        // The roughness string is expected in millimetres; it is converted to feet
                        // when it is assigned to the segment.
                        double coefficientOfRoughness = 0.0;
                        // Parsing with the invariant culture means "0.0015" reads as a decimal
                        // fraction whatever the user's locale; zero or a negative value skips the
                        // segment entirely.
                        if (double.TryParse(coefficientOfRoughnessPipetype, NumberStyles.Any, CultureInfo.InvariantCulture, out coefficientOfRoughness))
                        {
                            if (coefficientOfRoughness > 0)
                            {
                                // An existing segment for this material and schedule pair is
                                // reused; the size list built below is only passed to
                                // PipeSegment.Create, so a reused segment gets new roughness and
                                // description but keeps its sizes.
                                Segment segment = GetSegmentByIds(elementId_pipe_material, elementId_pipe_scheduletype, MyGlobals.rvt_Document);

                                // Collects one MEPSize per catalog pipe entry whose strings parse;
                                // it is consumed only when a new segment is created.
                                ICollection<MEPSize> sizes = new List<MEPSize>();

                                // The connection dictionary for this pipe type must exist,
                                // otherwise no sizes, segment or routing rule are produced.
                                if (CalvoMex.Data.RALRETIAClassPipeConnection.RALRETIA_ClassPipeConnDictionary.TryGetValue(selectedPipeType, out Dictionary<string, CalvoMex.Data.RALRETIAClassPipeConnection.PipeConnectionInfo> pipeConnectionDictionary))
                                {
                                    // Each entry's key is the nominal size string, and its value
                                    // carries the outer diameter and wall thickness strings.
                                    foreach (KeyValuePair<string, CalvoMex.Data.RALRETIAClassPipetype.PipeInfo> item in pipeTypeInfo.Pipes)
                                    {
                                        // convertOk is combined with &= across all three parses,
                                        // so a row is skipped silently if its nominal, outer or
                                        // wall value fails to parse.
                                        bool convertOk = true;
                                        double size_nominal = 0.0;
                                        double size_inner = 0.0;
                                        double size_outer = 0.0;
                                        double size_wall = 0.0;

                                        // Parsed with the invariant culture, like the roughness,
                                        // so "20.5" reads the same on every locale.
                                        convertOk &= double.TryParse(item.Key, NumberStyles.Any, CultureInfo.InvariantCulture, out size_nominal);
                                        convertOk &= double.TryParse(item.Value.OuterDiameter, NumberStyles.Any, CultureInfo.InvariantCulture, out size_outer);
                                        // In a metric document with the NominalUseOuter setting,
                                        // the nominal size is replaced by the outer diameter, e.g.
                                        // key "20" with outer "25" becomes nominal 25.
                                        if (MyGlobals.MyUserSettings.NominalUseOuter && MyGlobals.rvt_Metric)
                                        {
                                            size_nominal = size_outer;
                                        }
                                        // The wall thickness is needed only to derive the inner
                                        // diameter below.
                                        convertOk &= double.TryParse(item.Value.WallThickness, NumberStyles.Any, CultureInfo.InvariantCulture, out size_wall);
                                        if (convertOk)
                                        {
                                            // Inner diameter is outer minus two walls, in catalog
                                            // units: outer 32 and wall 2.9 give inner 26.2.
                                            size_inner = size_outer - (2 * size_wall);
                                            bool useForParameterSizing = true;
                                            bool usedInSizeLists = true;
                                            // size_inner, size_outer and size_nominal are in mm by default, needs to be converted in feet for Revit API
                                            double InnerFactor = RevitHelperUnits.FeettoMMFact; // mm to feet
                                            double OuterFactor = RevitHelperUnits.FeettoMMFact; // mm to feet
                                            // Imperial document: sizes end up in inches before the
                                            // factors are switched to inches per foot.
                                            if (!MyGlobals.rvt_Metric)
                                            {
                                                if (sizeIn_mm)
                                                {
                                                    if (MyGlobals.MyUserSettings.NominalUseOuter && MyGlobals.rvt_Metric)
                                                    {
                                                        size_nominal = size_outer / RevitHelperUnits.InchtoMMFact;
                                                    }
                                                    else
                                                    {
                                                        // The nominal size is mapped from the key string by
                                                        // NominalMMtoInchDouble rather than by dividing, so
                                                        // it follows that helper's table and not the raw
                                                        // millimetre value.
                                                        size_nominal = RevitHelperUnits.NominalMMtoInchDouble(item.Key);
                                                    }
                                                    // Inner and outer diameters are converted from
                                                    // millimetres to inches by dividing by the same
                                                    // factor.
                                                    size_inner /= RevitHelperUnits.InchtoMMFact;
                                                    size_outer /= RevitHelperUnits.InchtoMMFact;
                                                }
                                                else if (MyGlobals.MyUserSettings.NominalUseOuter && MyGlobals.rvt_Metric)
                                                {
                                                    size_nominal = size_outer;
                                                }
                                                // From here on, all three sizes are in inches, so
                                                // they are divided by inches per foot.
                                                InnerFactor = RevitHelperUnits.FeettoInchFact; // inch to feet
                                                OuterFactor = RevitHelperUnits.FeettoInchFact; // inch to feet
                                            }
                                            else
                                            {
                                                // Metric document with an inch-based catalog: sizes
                                                // are brought to millimetres so that the
                                                // millimetres-per-foot factor fits.
                                                if (!sizeIn_mm)
                                                {
                                                    if (MyGlobals.MyUserSettings.NominalUseOuter && MyGlobals.rvt_Metric)
                                                    {
                                                        // With NominalUseOuter, the outer diameter in inches
                                                        // is multiplied up to millimetres and used as the
                                                        // nominal size.
                                                        size_nominal = size_outer * RevitHelperUnits.InchtoMMFact;
                                                    }
                                                    else
                                                    {
                                                        // Otherwise the inch key is mapped to a millimetre
                                                        // nominal by NominalInchtoMMDouble, which also
                                                        // receives the user's Assortment setting, so the
                                                        // result depends on that choice.
                                                        size_nominal = RevitHelperUnits.NominalInchtoMMDouble(item.Key, MyGlobals.MyUserSettings.Assortment);
                                                    }
                                                    // Inner and outer diameters are scaled from inches
                                                    // to millimetres by the same factor.
                                                    size_inner *= RevitHelperUnits.InchtoMMFact;
                                                    size_outer *= RevitHelperUnits.InchtoMMFact;
                                                }
                                                else if (MyGlobals.MyUserSettings.NominalUseOuter && MyGlobals.rvt_Metric)
                                                {
                                                    // Millimetre catalog in a metric document with
                                                    // NominalUseOuter: the nominal equals the already
                                                    // parsed outer diameter.
                                                    size_nominal = size_outer;
                                                }
                                                // InnerFactor already holds millimetres per foot, so
                                                // only OuterFactor is reassigned here.
                                                OuterFactor = RevitHelperUnits.FeettoMMFact;
                                            }
                                            // On each branch InnerFactor and OuterFactor hold the
                                            // same value, so dividing the outer diameter by
                                            // InnerFactor gives the same feet value as OuterFactor
                                            // would; for example, 32 mm outer becomes 32 divided
                                            // by millimetres per foot.
                                            MEPSize mepSize = new MEPSize(size_nominal / OuterFactor, size_inner / InnerFactor, size_outer / InnerFactor, useForParameterSizing, usedInSizeLists);
                                            sizes.Add(mepSize);
                                        }
                                    }
                                    // A segment is created only when none existed for this
                                    // material and schedule pair, and the collected sizes are used
                                    // only in that case.
                                    if (segment == null)
                                    {
                                        segment = PipeSegment.Create(MyGlobals.rvt_Document, elementId_pipe_material, elementId_pipe_scheduletype, sizes);
                                    }

                                    // coefficientOfRoughness is in mm, needs to be converted in feet for Revit API
                                    segment.Roughness = coefficientOfRoughness / RevitHelperUnits.FeettoMMFact; // mm to feet
                                    // The description repeats the text used for the schedule type
                                    // name.
                                    segment.Description = userDescPropertyValue;

                                    // The routing rule is given an empty description string.
                                    string routingName = "";
                                    // The rule points at the segment, but it is added to the pipe
                                    // type only when a diameter criterion could be built below.
                                    RoutingPreferenceRule routingPreferenceRule = new RoutingPreferenceRule(segment.Id, routingName);
                                    RoutingCriterionBase criteria = null;

                                    // A criterion is built only if this brand series key exists
                                    // for the pipe type and GetDiametersForPipecon finds a min/max
                                    // pair.
                                    if (pipeConnectionDictionary.TryGetValue(brandseriekey, out PipeConnectionInfo pci))
                                    {
                                        if (GetDiametersForPipecon(selectedPipeType, brandseriekey, selectedApplication, selectedApproval, out string selectedPipetypeMinDiameter, out string selectedPipetypeMaxDiameter))
                                        {
                                            // Min and max diameters are converted through
                                            // GetSinglePipetypeDiameterConverted before
                                            // CreateCriterion, which also receives sizeIn_mm to
                                            // interpret them.
                                            string pipeBrandSerieMinNominalDiameter = CalvoMex.Data.RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted(selectedPipeType, selectedPipetypeMinDiameter);
                                            string pipeBrandSerieMaxNominalDiameter = CalvoMex.Data.RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted(selectedPipeType, selectedPipetypeMaxDiameter);
                                            
                                            criteria = CreateCriterion(pipeBrandSerieMinNominalDiameter, pipeBrandSerieMaxNominalDiameter, sizeIn_mm);
                                        }
                                        // With no criterion, the pipe type's existing segment
                                        // rules are left untouched.
                                        if (criteria != null)
                                        {
                                            routingPreferenceRule.AddCriterion(criteria);
                                            // first remove all existing
                                            int ruleCount = newType.RoutingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
                                            // Index 0 is removed ruleCount times: each removal
                                            // shifts the remaining rules down, so removing by the
                                            // loop index would skip every second rule and run past
                                            // the end.
                                            for (int ii = 0; ii != ruleCount; ii++)
                                            {
                                                newType.RoutingPreferenceManager.RemoveRule(RoutingPreferenceRuleGroupType.Segments, 0);
                                            }

                                            // then add
                                            newType.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, routingPreferenceRule);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
                // Runs whenever LoadColorFamily handed back a family, whether or not the
                // duplication or segment steps succeeded; an exception thrown earlier skips it.
                if (materialFamily != null)
                {
                    UnloadColorFamily(doc, materialFamily);
                }


            }
        }

        /// <summary>
        /// Calls AddPipes and AddRoutingPreferences to create pipetype. This function may also be used by macros.
        /// </summary>
        private void CreatePipeType(string selectedProductGroup, string selectedApplication, string selectedApproval, string selectedConnseries, string selectedPipeType, bool onlyStandardFittings, out PipeType newType, Dictionary<string, string> minDiamDict, Dictionary<string, string> maxDiamDict)
        {
            // One transaction covers finding the type, setting its parameters, routing preferences
            // and the segment; if a step throws, the transaction is disposed uncommitted and Revit
            // rolls its changes back.
            using (Transaction trans1 = new Transaction(MyGlobals.rvt_Document))
            {
                trans1.Start("Create Pipe Type");

                // The name comes from the same four selections that ExistsPipeType uses, so both
                // methods agree on which type belongs to a selection.
                string pipeTypeFamilyName = GetPipeTypeFamilyName(selectedApplication, selectedApproval, selectedConnseries, selectedPipeType);
                // The status text shows the family name before creation starts, so a hang can be
                // traced to one type.
                StatusText.SetStatusText("Creating pipe type family with routing preferences: " + pipeTypeFamilyName);

                // An existing type with this name may be returned, in which case its parameters
                // and rules are applied again.
                newType = FindOrCreateInitPipeType(pipeTypeFamilyName);

                // A null type skips all three steps, but the transaction is still committed.
                if (newType != null)
                {
                    // The order is: parameters first, then fitting routing preferences using the
                    // min/max diameter dictionaries, then AddPipes, which replaces the segment
                    // rules with a single new rule.
                    SetPipeTypeParameters(newType, selectedPipeType, selectedApplication);
                    AddRoutingPreferences(selectedProductGroup, selectedApplication, selectedApproval, selectedConnseries, selectedPipeType, onlyStandardFittings, newType, minDiamDict, maxDiamDict);
                    AddPipes(selectedConnseries, selectedPipeType, selectedApplication, selectedApproval, newType);
                }

                trans1.Commit();
            }
        }
        /// <summary>
        /// Lets callers check for an existing type under the same generated name before running the
        /// wizard.
        /// </summary>
        public bool ExistsPipeType(string selectedApplication, string selectedApproval, string selectedConnseries, string selectedPipeType)
        {
            string pipeTypeFamilyName = GetPipeTypeFamilyName(selectedApplication, selectedApproval, selectedConnseries, selectedPipeType);
            return FindPipeType(pipeTypeFamilyName) != null;
        }
        /// <summary>
        /// Returns the diameter dictionary used to restrict fittings, and reports through metric
        /// which unit system GetPipetypeDiametersMM reports for it.
        /// </summary>
        private Dictionary<string, string> GetPipeDiameters(string selectedPipeType, string pipeTypeForFittings, out bool metric)
        {
            Dictionary<string, string> pipeTypeDiameterDictionary;

            // Diameters of the essential pipe types
            // first check if pipe has fittings filters only apply to another piperange
            if (pipeTypeForFittings != "")
            {
                // When the connection series takes its fittings from another pipe range, that
                // range's diameters are used for filtering instead of the selected pipe type's
                // own.
                pipeTypeDiameterDictionary = CalvoMex.Data.RALRETIAClassPipetype.GetPipetypeDiametersMM(pipeTypeForFittings, out metric);
            }
            else // get its own dctionary
            {
                // An empty PipeTypeForFittings means the selected pipe type supplies its own
                // diameter list.
                pipeTypeDiameterDictionary = CalvoMex.Data.RALRETIAClassPipetype.GetPipetypeDiametersMM(selectedPipeType, out metric);
            }
            // check if a replace nominal outer diameter is appliable
            CalvoMex.Data.RALRETIAClassNominalDiameters.UpdateReplaceNominalOuter(pipeTypeDiameterDictionary, true);
            // The dictionary is returned after UpdateReplaceNominalOuter has been given it to
            // adjust in place; the call's return value is not used.
            return pipeTypeDiameterDictionary;
        }
        /// <summary>
        /// Exports PipeType based on PipeConnSettings having all necessary info. PipeType is retrieved as return variable, if no document.Regenerate() will be called after the tranasction is finished.
        /// </summary>
        public void ExportBrandPipeTypeInternal(PipeConnSettings pipeConnSettings, out PipeType newType)
        {
            // newType stays null if the pipe type has no connection dictionary, because
            // CreatePipeType is then never reached.
            newType = null;
            // get info from pipeConnSettings
            string selectedApplication = pipeConnSettings.SelectedApplication;
            string selectedApproval = pipeConnSettings.SelectedApproval;
            string selectedConnseries = pipeConnSettings.SelectedConnseries;
            string selectedPipeType = pipeConnSettings.SelectedPipeType;

            // prefix for item filter so messages are placed with "Fittings"
            string selectedProductGroup = "fitting";
            // create pipetypes from connection series
            if (CalvoMex.Data.RALRETIAClassPipeConnection.RALRETIA_ClassPipeConnDictionary.TryGetValue(selectedPipeType, out Dictionary<string, CalvoMex.Data.RALRETIAClassPipeConnection.PipeConnectionInfo> pipeConnectionDictionary))
            {
                // the selected pipetype will have fittings this brandaeries with this product group and item filter
                // need a custom filter from pipetype not from brandseries, so create a specialized one here
                Dictionary<string, string> minDiamDict = new Dictionary<string, string>();
                // The min/max dictionaries are passed by ref through both passes and the flex-pipe
                // export, then handed to CreatePipeType for the routing preferences.
                Dictionary<string, string> maxDiamDict = new Dictionary<string, string>();

                // If the connection series is missing, no families are created, but CreatePipeType
                // still runs afterwards with empty diameter dictionaries.
                if (pipeConnectionDictionary.TryGetValue(selectedConnseries, out PipeConnectionInfo pipeConnectionInfo))
                {

                    // we need to read the restrict diams, select lookuptable with the pipetypediameters
                    Dictionary<string, string> pipeTypeDiameterDictionary;
                    bool metric;

                    // PipeTypeForFittings decides which pipe range's diameters restrict the
                    // fittings for every brand series below.
                    pipeTypeDiameterDictionary = GetPipeDiameters(selectedPipeType, pipeConnectionInfo.PipeSerieInfo.PipeTypeForFittings, out metric);

                    // createLoadIndex starts at 1 and is passed by ref through every brand series
                    // in the second pass, so its numbering continues across series instead of
                    // restarting.
                    int createLoadIndex = 1;
                    // Running total from the counting pass; it becomes the progress bar's maximum.
                    int itemCount = 0;

                    // determine total number of items for the progress bar 
                    foreach (KeyValuePair<string, PipeBrandSerieInfo> brandserie_pair in pipeConnectionInfo.BrandSerieInfo)
                    {
                        // A new filter is built per brand series and filled from the stored
                        // ItemFilter by CopyFilter, so the approval, application and diameter
                        // settings go onto this new object.
                        RALRETIAClassItemFilter brandserieFilter = new RALRETIAClassItemFilter();
                        brandserieFilter.CopyFilter(brandserie_pair.Value.ItemFilter);
                        // filter here the brandserie filter
                        if (selectedApproval.Equals("-") == false)
                        {
                            // "-" stands for no selection, so the approval restriction is applied
                            // only for a real value; the same holds for the application below.
                            brandserieFilter.SetApproval(selectedApproval);
                        }
                        if (selectedApplication.Equals("-") == false)
                        {
                            brandserieFilter.SetApplication(selectedApplication);
                        }
                        // overwrite ND, the permitted nominal diameters within the selected pipe type
                        brandserieFilter.SetOuterDiameterFilter(pipeTypeDiameterDictionary, metric);
                        // The catalog is searched in place mode under the "fitting" product group,
                        // so messages are grouped with fittings.
                        CatalogusSettings catSetting = new CatalogusSettings(CatalogusMode.CatalogusPlace, selectedProductGroup);
                        catSetting.BrandserieKey = brandserie_pair.Key;
                        catSetting.selectedApplication = selectedApplication;
                        catSetting.selectedApproval = selectedApproval;
                        string itemGroupList;
                        // OnlyStandardFittings picks the basic item collection; otherwise the full
                        // collection is used.
                        if (pipeConnSettings.OnlyStandardFittings)
                        {
                            itemGroupList = brandserie_pair.Value.ItemCollectionBasic;
                        }
                        else
                        {
                            itemGroupList = brandserie_pair.Value.ItemCollection;
                        }
                        // countNumber is reset for each series and filled by ref in CountNumber
                        // mode; series with 12 and 5 items give itemCount 17.
                        int countNumber = 0;
                        // In this mode the call only counts; itemCount passes the running total so
                        // far.
                        ExportBrandConnDefault(catSetting, itemGroupList, brandserieFilter, ref minDiamDict, ref maxDiamDict, ref countNumber, itemCount, FamilyCreateMode.CountNumber);
                        itemCount += countNumber;
                    }

                    // The progress bar is stored in the myProgressBar field and is closed and
                    // cleared in the finally block even when family creation throws.
                    myProgressBar = new MyProgressBar(CalvoMex.GlobalClass.GUIStrings.GetGUIString("pipe wizard_generating"), itemCount);
                    myProgressBar.Show();

                    // Covers the whole creating pass, so an exception still closes the progress
                    // bar before it propagates.
                    try
                    {
                    // second round, create the families for the brand series
                    // use different file than piperange due to different item filter for product group and item filter 

                    foreach (KeyValuePair<string, PipeBrandSerieInfo> brandserie_pair in pipeConnectionInfo.BrandSerieInfo)
                    {
                        // we need the brandserie filter here
                        RALRETIAClassItemFilter brandserieFilter = new RALRETIAClassItemFilter();
                        // The filter is rebuilt exactly as in the counting pass, so the families
                        // created match the items that were counted for the progress bar.
                        brandserieFilter.CopyFilter(brandserie_pair.Value.ItemFilter);
                        // filter here the brandserie filter, we need it here in the loop again
                        if (selectedApproval.Equals("-") == false)
                        {
                            brandserieFilter.SetApproval(selectedApproval);
                        }
                        if (selectedApplication.Equals("-") == false)
                        {
                            brandserieFilter.SetApplication(selectedApplication);
                        }
                        // overwrite ND, the permitted nominal diameters within the selected pipe type
                        brandserieFilter.SetOuterDiameterFilter(pipeTypeDiameterDictionary, metric);

                        // Fresh catalog settings per series, because the flex-pipe step below
                        // changes the product group and item group on this object.
                        CatalogusSettings catSetting = new CatalogusSettings(CatalogusMode.CatalogusPlace, selectedProductGroup);
                        catSetting.BrandserieKey = brandserie_pair.Key;
                        catSetting.selectedApplication = selectedApplication;
                        catSetting.selectedApproval = selectedApproval;

                        string itemGroupList;
                        if (pipeConnSettings.OnlyStandardFittings)
                        {
                            itemGroupList = brandserie_pair.Value.ItemCollectionBasic;
                        }
                        else
                        {
                            itemGroupList = brandserie_pair.Value.ItemCollection;
                        }
                        // CreateFamily mode actually builds families; createLoadIndex advances by
                        // ref, while itemCount stays the grand total.
                        ExportBrandConnDefault(catSetting, itemGroupList, brandserieFilter, ref minDiamDict, ref maxDiamDict, ref createLoadIndex, itemCount, FamilyCreateMode.CreateFamily);

                        // Special case: italisation
                        // has the pipe type a flex pipe, this is an additional type of family, set the new filter to handle flex legend
                        if (pipeConnectionInfo.PipeSerieInfo.CreateFlexPipe)
                        {
                            // For flex pipe, the brand-series restrictions are cleared and
                            // replaced by the pipe type's own item filter.
                            brandserieFilter.Clear();

                            // The pipe type filter is added to the cleared filter, so flex pipe
                            // items are selected by the pipe type and not by the brand series.
                            RALRETIAClassItemFilter pipetypeFilter = CalvoMex.Data.RALRETIAClassPipetype.GetPipetypeItemFilter(selectedPipeType);
                            brandserieFilter.AddPipeFilter(pipetypeFilter);

                            // These product group codes decide below whether the flex CSV is built
                            // from the pipe type or from item groups.
                            List<string> productGroupList = CalvoMex.Data.RALRETIAClassPipetype.GetPipetypeProductGroupFlexCodes(selectedPipeType);

                            // get legend description for flex pipe
                            string flexPipeLegend = "Bendable pipe";
                            // get the flex pipe code
                            catSetting.selectedProductGroup = "pipes";
                            // clear the item group code, we are looking for the flex pipe category
                            catSetting.selectedItemGroupObjectID = "";
                            // there are some special cases here
                            // some pipe types have several products groups assigned (twin line and flex)
                            // others have no group code at all
                            CSVCreateMode csvCreateMode;
                            // A list whose first entry is the empty string selects CSV creation
                            // from the pipe type; any other list, including an empty one, goes
                            // through the item groups.
                            if (productGroupList.Count() > 0 && productGroupList.First().Equals(""))
                            {
                                csvCreateMode = CSVCreateMode.CSVFromPipeType;
                            }
                            else
                            {
                                csvCreateMode = CSVCreateMode.CSVFromItemGroups;
                            }
                            FamilySymbol fsym;
                            // Flex pipe families also feed the min/max diameter dictionaries by
                            // ref, so their diameters reach the routing preferences.
                            ExportMultipleItemGroups(catSetting, csvCreateMode, selectedPipeType, brandserieFilter, productGroupList, flexPipeLegend, out fsym, ref minDiamDict, ref maxDiamDict, false);
                        }
                    }
                    }
                    finally
                    {
                        // Clearing the field afterwards leaves no closed progress bar referenced
                        // by the class.
                        myProgressBar.Close();
                        myProgressBar = null;
                    }
                }
                // based on none filtered fitting of one brandserie
                CreatePipeType(selectedProductGroup, selectedApplication, selectedApproval, selectedConnseries, selectedPipeType, pipeConnSettings.OnlyStandardFittings, out newType, minDiamDict, maxDiamDict);
            }
        }

        /// <summary>
        /// Calls the internal ExportBrandPipetype. pipeConnSettings is the extended PipeSettings Dialog as a data source for symbols like "selectedConnseries"
        /// </summary>
        public void ExportBrandPipeType(PipeConnSettings pipeConnSettings, out PipeType newType)
        {
            // Preset so newType has a value even when the call throws before assigning it.
            newType = null;
            // For this licence flag, exceptions are not caught here and reach the caller.
            if (MyGlobals.MyLicense.Special_LANDELIA_User)
            {
                // Special handling and exceptions is propagated to the main, in case of debugging mode
                ExportBrandPipeTypeInternal(pipeConnSettings, out newType);
            }
            else
            {
                // For all other users, any exception from the wizard is caught and not rethrown,
                // so the caller sees no error.
                try
                {
                    ExportBrandPipeTypeInternal(pipeConnSettings, out newType);
                }
                catch (Exception ee)
                {
                    string ss = ee.Message;
                }
            }
        }
        #endregion

        #region search functions
        public void SearchContourCodes()
        {
            List<string> searchCodes = new List<string>();
            searchCodes.Add("EV020288");

            foreach (AlgoliaClassItem item in CalvoMex.Data.AlgoliaDataConnect.AlgoliaDb.LoadItemList())
            {
                // get the item data source
                AlgoliaClassItemMainD aicmd = AlgoliaDataSource.LoadItemMainD(item.distinctID);
            }

            string message = "";
            foreach (string cod in searchCodes)
            {
                message += cod + "\r\n";
            }

        }
        public void SearchCodes()
        {
            List<string> searchCodes = new List<string>();
            searchCodes.Add("EV020288");

            foreach (AlgoliaClassItem item in CalvoMex.Data.AlgoliaDataConnect.AlgoliaDb.LoadItemList())
            {
            }

            string message = "";
            foreach (string cod in searchCodes)
            {
                message += cod + "\r\n";
            }

        }
        /// <summary>
        /// Builds one token line per item of an item group, in the same space-separated "KEY_value"
        /// form that GetTypeCSV produces.
        /// </summary>
        public bool GetItemGroupDiameters(string itemGroupCode, out List<string> lines)
        {
            bool found = false;
            lines = null;

            // An unknown group code returns false, with lines left null.
            AlgoliaClassItemGroup itemGroup = CalvoMex.Data.AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup(itemGroupCode);

            if (itemGroup != null)
            {
                AlgoliaClassItemGroupMainA itemGroupA = AlgoliaDataSource.LoadItemGroupMainA(itemGroup.distinctID);
                // lines is allocated only here, so null means the group or its item data was not
                // found, while an empty list means the group has no items.
                if (itemGroupA != null)
                {
                    // fill the parameter set in this list
                    lines = new List<string>();
                    foreach (ItemGroupMainA_Item ig_item in itemGroupA.items)
                    {
                        string s = "";
                        string parameterSetValue = "ND1_" + s;
                        parameterSetValue += " ND2_" + s;
                        string lineItemGroupCode = itemGroupCode;
                        // The "ig:" prefix and ":main" suffix are removed, so "ig:ABC:main"
                        // becomes GROUP_ABC.
                        lineItemGroupCode = lineItemGroupCode.Replace("ig:", "");
                        lineItemGroupCode = lineItemGroupCode.Replace(":main", "");
                        parameterSetValue += " GROUP_" + lineItemGroupCode;
                        parameterSetValue += " CODE_" + ig_item.code;
                        // Size and dimensions are joined with " - ", e.g. size "20" and dimensions
                        // "20x2" give "Size_20 - 20x2".
                        parameterSetValue += " Size_" + ig_item.size + " - " + ig_item.dimensions;

                        lines.Add(parameterSetValue);
                    }

                    // found is true only when at least one item produced a line.
                    found = lines.Count > 0;
                }
            }

            return found;
        }
        /// <summary>
        /// Parses semicolon-separated lookup text: the first line is the header, and later rows
        /// become lines such as "CODE_x GROUP_t ND1_20 ND2_16 Angle_45 Size_20x16", either for
        /// every row or only for the first row matching itemCode.
        /// </summary>
        private bool GetDiamAngleFromCSV(string csvString, bool allCodes, string itemCode, out string defaultDiams, out List<string> diamAngleCombinations)
        {
            bool found = false;
            // The output list is always allocated, so callers get an empty list rather than null
            // when nothing matches.
            diamAngleCombinations = new List<string>();
            defaultDiams = "";
            bool firstLine = true;
            // indices of the diameter
            int ND1_Idx = -1;
            int ND2_Idx = -1;
            int ND3_Idx = -1;
            int ND4_Idx = -1;
            int NT1_Idx = -1;
            int NT2_Idx = -1;
            int NT3_Idx = -1;
            int NT4_Idx = -1;
            int angleIdx = -1;
            int sizeIdx = -1;
            int typeIdx = -1;

            // Blank lines are dropped, so the first non-empty line is treated as the header.
            foreach (string line in csvString.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Cells are split on ';' only, with no quoting, so a value containing a semicolon
                // would shift the columns.
                string[] vec = line.Split(';');
                if (firstLine)
                {
                    // find coordinates of diameter and angle
                    firstLine = false;
                    int col = 0;
                    // Header cells are matched by prefix in an else-if chain, so each column gets
                    // at most one role, and if two headers share a prefix, the later column wins.
                    foreach (string v in vec)
                    {
                        if (v.StartsWith("ND1"))
                        {
                            ND1_Idx = col;
                        }
                        else if (v.StartsWith("ND2"))
                        {
                            ND2_Idx = col;
                        }
                        else if (v.StartsWith("ND3"))
                        {
                            ND3_Idx = col;
                        }
                        else if (v.StartsWith("ND4"))
                        {
                            ND4_Idx = col;
                        }
                        else if (v.StartsWith("NT1"))
                        {
                            NT1_Idx = col;
                        }
                        else if (v.StartsWith("NT2"))
                        {
                            NT2_Idx = col;
                        }
                        else if (v.StartsWith("NT3"))
                        {
                            NT3_Idx = col;
                        }
                        else if (v.StartsWith("NT4"))
                        {
                            NT4_Idx = col;
                        }
                        else if (v.StartsWith("Bend Angle"))
                        {
                            angleIdx = col;
                        }
                        else if (v.StartsWith("Size"))
                        {
                            sizeIdx = col;
                        }
                        else if (v.StartsWith("Type"))
                        {
                            typeIdx = col;
                        }

                        col++;
                    }
                }
                else
                {
                    firstLine = false;
                    int col = 0;
                    // addJob starts true when all codes are wanted; otherwise column 0 decides for
                    // the whole row.
                    bool addJob = allCodes;
                    // Column 0 is taken as the item code and always opens the line.
                    string s = "CODE_" + vec[0];

                    foreach (string cell in vec)
                    {
                        if (col == 0 && allCodes == false)
                        {
                            // The item code comparison ignores case, so "ab12" matches "AB12".
                            addJob = (cell.Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                        }
                        if (addJob)
                        {
                            if (typeIdx == col)
                            {
                                string t = " GROUP_" + cell;
                                s += t;
                            }
                            // Tokens are appended in column order, so the token order in the line
                            // follows the header order.
                            if (ND1_Idx == col)
                            {
                                string t = " ND1_" + cell;
                                // Trailing zeros and then a bare dot are trimmed only when the
                                // token has a dot: "20.50" becomes "20.5" and "20.0" becomes "20",
                                // while "200" stays as it is.
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            if (ND2_Idx == col)
                            {
                                string t = " ND2_" + cell;
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            if (ND3_Idx == col)
                            {
                                string t = " ND3_" + cell;
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            if (ND4_Idx == col)
                            {
                                string t = " ND4_" + cell;
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            // NT columns are copied without trimming.
                            if (NT1_Idx == col)
                            {
                                string t = " NT1_" + cell;
                                s += t;
                            }
                            if (NT2_Idx == col)
                            {
                                string t = " NT2_" + cell;
                                s += t;
                            }
                            if (NT3_Idx == col)
                            {
                                string t = " NT3_" + cell;
                                s += t;
                            }
                            if (NT4_Idx == col)
                            {
                                string t = " NT4_" + cell;
                                s += t;
                            }
                            if (angleIdx == col)
                            {
                                string t = " Angle_" + cell;
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            // The Size value is copied untrimmed.
                            if (sizeIdx == col)
                            {
                                s += " Size_" + cell;
                            }
                        }
                        col++;
                    }
                    // A matched row is added; in single-code mode the loop stops at the first
                    // match, so duplicate codes further down are ignored.
                    if (addJob)
                    {
                        diamAngleCombinations.Add(s);
                        found = true;
                        if (allCodes == false)
                        {
                            break;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Get the lines from lookup table with a fixed item (not filtered by ItemCode), or of one item.
        /// </summary>
        public bool GetTypeCSV(Document doc, FamilySymbol sym, string itemCode, out List<string> lines, out bool NDInMM)
        {
            bool haveLines = false;// positive result only with the specific item code
            // Defaults to millimetres and changes only when an ND1 column exists.
            NDInMM = true;
            lines = null;
            // diameter columns
            FamilySizeTableManager familySizeTableManager = FamilySizeTableManager.GetFamilySizeTableManager(doc, sym.Family.Id);
            FamilySizeTableErrorInfo errinfo = new FamilySizeTableErrorInfo();

            // Without this parameter, the method returns false with lines null.
            Parameter p = sym.LookupParameter("Lookup Table Name");
            // An empty item code switches to returning all rows.
            bool getAllCodes = itemCode.Equals("");

            if (p != null)
            {
                string lookupName = p.AsString();
                // An unknown table name leaves table null, and the method returns false.
                FamilySizeTable table = familySizeTableManager.GetSizeTable(lookupName);

                if (table != null)
                {
                    int ND1_Idx = -1;
                    int ND2_Idx = -1;
                    int ND3_Idx = -1;
                    int ND4_Idx = -1;
                    int angle_Idx = -1;
                    int sizeIdx = -1;
                    int typeIdx = -1;

                    // The header loop mirrors the CSV version but has no NT columns, so NT values
                    // never appear in these lines.
                    var columnCount = table.NumberOfColumns;
                    for (int col = 0; col < columnCount; col++)
                    {
                        FamilySizeTableColumn headerCol = table.GetColumnHeader(col);
                        if (headerCol.Name.StartsWith("ND1"))
                        {
                            ND1_Idx = col;
                            // The unit of the ND1 column is tested; if the test throws, the
                            // document's metric flag decides instead.
                            FamilySizeTableColumnTypeTester _familySizeTableColumnTypeTester = new FamilySizeTableColumnTypeTester();
                            try
                            {
                                NDInMM = _familySizeTableColumnTypeTester.ColumnTypeInMM(headerCol);
                            }
                            catch
                            {
                                NDInMM = MyGlobals.rvt_Metric;
                            }
                        }
                        else if (headerCol.Name.StartsWith("ND2"))
                        {
                            ND2_Idx = col;
                        }
                        else if (headerCol.Name.StartsWith("ND3"))
                        {
                            ND3_Idx = col;
                        }
                        else if (headerCol.Name.StartsWith("ND4"))
                        {
                            ND4_Idx = col;
                        }
                        else if (headerCol.Name.StartsWith("Bend Angle"))
                        {
                            angle_Idx = col;
                        }
                        else if (headerCol.Name.StartsWith("Size"))
                        {
                            sizeIdx = col;
                        }
                        else if (headerCol.Name.StartsWith("Type"))
                        {
                            typeIdx = col;
                        }
                    }
                    // Once a table is found, lines is non-null, even if no row matches and the
                    // method returns false.
                    lines = new List<string>();

                    for (int row = 0; row < table.NumberOfRows; row++)
                    {
                        // Column 0 holds the item code, read as its display string.
                        string codeCand = table.AsValueString(row, 0);

                        // The code match ignores case, as in the CSV parser.
                        if (getAllCodes || codeCand.Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                        {
                            string s = "CODE_" + codeCand;
                            if (typeIdx != -1)
                            {
                                string t = " GROUP_" + table.AsValueString(row, typeIdx);
                                s += t;
                            }
                            if (ND1_Idx != -1)
                            {
                                // Same trimming rule as the CSV parser: "32.000" becomes "32".
                                string t = " ND1_" + table.AsValueString(row, ND1_Idx);
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            if (ND2_Idx != -1)
                            {
                                string t = " ND2_" + table.AsValueString(row, ND2_Idx);
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            if (ND3_Idx != -1)
                            {
                                string t = " ND3_" + table.AsValueString(row, ND3_Idx);
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            if (ND4_Idx != -1)
                            {
                                string t = " ND4_" + table.AsValueString(row, ND4_Idx);
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            if (angle_Idx != -1)
                            {
                                string t = " Angle_" + table.AsValueString(row, angle_Idx);
                                if (t.Contains("."))
                                {
                                    t = t.TrimEnd('0');
                                    t = t.TrimEnd('.');
                                }
                                s += t;
                            }
                            if (sizeIdx != -1)
                            {
                                // The Size value is added untrimmed, after all other tokens.
                                s += " Size_" + table.AsValueString(row, sizeIdx);
                            }
                            lines.Add(s);
                            haveLines = true;
                            // With a specific code, only the first matching row is returned.
                            if (getAllCodes == false)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return haveLines;
        }
        /// <summary>
        /// Makes a family type default to the given item code: a test instance shows the current
        /// item_code, and if it differs, the matching lookup row is written into the family, which
        /// is saved to the temp folder and reloaded. Returns true when the code already matched or
        /// the reload succeeded; everything runs in one transaction group that is rolled back on
        /// failure.
        /// </summary>
        public bool SetFamilyTypeDefaultCode(Document doc, Family family, FamilySymbol sym, string itemCode)
        {
            bool found = false;
            // The group is opened on MyGlobals.rvt_Document while the inner transactions use doc,
            // so the grouping relies on both being the same document.
            using (TransactionGroup transGroup = new TransactionGroup(MyGlobals.rvt_Document))
            {
                transGroup.Start("Set type default diameters");
                try
                {
                    using (Transaction trans1 = new Transaction(doc))
                    {
                        // The instance is created only to read its item_code and is rolled back
                        // below, so no element stays in the model.
                        trans1.Start("Create test instace");
                        XYZ point = new XYZ(0, 0, 0);
                        // Revit requires a symbol to be active before an instance of it can be
                        // placed.
                        if (!sym.IsActive) sym.Activate();
                        var familyInstance2 = doc.Create.NewFamilyInstance(point, sym, StructuralType.NonStructural);
                        if (familyInstance2 != null)
                        {
                            Parameter param = familyInstance2.LookupParameter("item_code");
                            if (param != null && param.HasValue)
                            {

                                string s = param.AsString();
                                if (s != null)
                                {
                                    // This comparison is exact and case-sensitive, unlike the
                                    // case-insensitive code match in GetTypeCSV.
                                    found = itemCode.Equals(s);
                                }
                            }
                        }
                        // Rolling back removes the test instance and any symbol activation done
                        // for it.
                        trans1.RollBack();
                    }
                    // get the correct diameter
                    if (found == false)
                    {
                        bool NDInMM;
                        // found is reassigned, so from here on it means that a lookup row exists
                        // for itemCode.
                        found = GetTypeCSV(doc, sym, itemCode, out List<string> lines, out NDInMM);

                        if (found)
                        {
                            if (lines != null)
                            {
                                if (lines.Count > 0)
                                {
                                    // With a non-empty itemCode this is the single matching row;
                                    // with an empty itemCode GetTypeCSV returns all rows and the
                                    // first one is used.
                                    string s = lines.First();

                                    // change the family to the default type
                                    Document famDoc = null;
                                    if (family.IsEditable)
                                    {
                                        try
                                        {
                                            // Opens a separate family document; an exception
                                            // leaves famDoc null, which sets found to false.
                                            famDoc = doc.EditFamily(family);
                                        }
                                        catch (Exception ex1)
                                        {
                                            string es = ex1.Message;
                                        }
                                        found = famDoc != null;
                                    }

                                    if (found)
                                    {
                                        using (Transaction transFamily = new Transaction(famDoc))
                                        {
                                            transFamily.Start("Load Family2");

                                            FamilyManager famMgr = famDoc.FamilyManager;

                                            // The row tokens are applied to the type with the
                                            // symbol's name, with NDInMM telling
                                            // SetTypeDefaultDimensions the unit of the ND values.
                                            SetTypeDefaultDimensions(famMgr, sym.Name, s, false, NDInMM);

                                            if (found)
                                            {
                                                transFamily.Commit();
                                            }
                                            else
                                            {
                                                transFamily.RollBack();
                                            }
                                        }
                                    }
                                    // save it
                                    if (found && famDoc != null)
                                    {
                                        // The temp file is named after the family, so the reload
                                        // below brings back a family with the same name.
                                        string pf = Path.Combine(new string[] { Path.Combine(MyGlobals.MyTempPath, family.Name + ".rfa") });
                                        if (File.Exists(pf))
                                        {
                                            // Any earlier file with this name is removed before
                                            // saving, in addition to the overwrite option.
                                            File.Delete(pf);
                                        }
                                        SaveAsOptions sao = new SaveAsOptions();
                                        sao.OverwriteExistingFile = true;
                                        // The family document is saved first and then closed
                                        // without saving again, so the file on disk is exactly
                                        // what gets reloaded.
                                        famDoc.SaveAs(pf, sao);
                                        famDoc.Close(false);

                                        using (Transaction transFamily = new Transaction(doc, "reload family."))
                                        {
                                            transFamily.Start();
                                            // The reload runs in its own transaction in the
                                            // project document, and its result decides commit or
                                            // rollback.
                                            found = LoadRevitFamilyFile(doc, pf, out family);

                                            // The temp file is deleted whether the reload
                                            // succeeded or not.
                                            File.Delete(pf);

                                            if (found)
                                            {
                                                transFamily.Commit();
                                            }
                                            else
                                            {
                                                transFamily.RollBack();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the family edit or the reload, sets found
                    // to false, so the whole group is rolled back.
                    string ss = ex.Message;
                    found = false;
                }

                // Assimilate merges the committed inner transactions into one undo step; rolling
                // back undoes the reload as well.
                if (found)
                {
                    transGroup.Assimilate();
                }
                else
                {
                    transGroup.RollBack();
                }
            }
            // Also true when the test instance already carried the requested item code and nothing
            // was edited.
            return found;
        }

        #endregion
    }
}
