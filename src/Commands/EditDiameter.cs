using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;


using CalvoMex.Data;
using CalvoMex.GlobalClass;
using CalvoMex.BLogic;
using CalvoMex.WPF;

namespace CalvoMex
{
    [Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class EditDiameter : IExternalCommand
    {
        #region Public Methods
        public virtual Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            Document rvtMainDocument = GlobalClass.MyGlobals.rvt_Document;

            var exporter = new CalvoMex.BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);

            // *** Edit_Diameter wizard ***        
            if (exporter.CheckCurrentViewIsGraphical())
            {
                Boolean again = true;
                // Repeats until the selection comes back empty. Each pass handles one selection
                // set.
                while (again)
                {
                    List<ElementId> elementIdsPreselected = exporter.PreselectionorRectSelectMultipleAccFittPipe(GUIStrings.GetGUIString("editdiameter_selectelement"), false);
                    if (elementIdsPreselected != null && elementIdsPreselected.Count() > 0)
                    {
                        exporter.SelectionClear();
                        bool preselect = false;
                        bool dialoglaunched = false;
                        CatalogusSettings editCatalogueSettings = new CatalogusSettings(CatalogusMode.CatalogusReplace);

                        foreach (ElementId elementId in elementIdsPreselected)
                        {
                            Element elemtobefilled = rvtMainDocument.GetElement(elementId);
                            if (elemtobefilled.Category != null)
                            {
                                // Each check writes a new settings object into
                                // editCatalogueSettings, replacing the one built above. The loop
                                // stops at the first element that passes, so that element's
                                // settings drive the whole selection.
                                preselect = exporter.CheckPreselectionforEditDiameter(elemtobefilled, out dialoglaunched, out editCatalogueSettings);
                                if (preselect)
                                {
                                    break;
                                }
                            }
                        }
                        if (preselect)
                        {
                            bool _dialogresult = false;
                            string templateKey = "";
                            // With a known item group, the template key comes from the group, and
                            // only if TestItemGroupRevit accepts it. Without a group, the
                            // element's filter template key is used directly, and an empty one
                            // leaves the dialog unshown.
                            AlgoliaClassItemGroup itemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup(editCatalogueSettings.selectedItemGroupObjectID);
                            if (itemGroup != null)
                            {
                                if (AlgoliaDataConnect.AlgoliaDb.TestItemGroupRevit(itemGroup))
                                {
                                    templateKey = editCatalogueSettings.filterTemplateKey;
                                    editCatalogueSettings.SetCompatibleTemplates(templateKey);
                                    editCatalogueSettings.catalogusMode = CatalogusMode.CatalogusReplace;
                                    // The key set above only seeds the compatible templates. This
                                    // lookup replaces it, and an empty result stops the dialog
                                    // below.
                                    templateKey = AlgoliaDataConnect.AlgoliaDb.FindItemExactTemplateKey(itemGroup, "catalogue", editCatalogueSettings.onlyCompatibleTemplates, editCatalogueSettings.compatibleTemplates);
                                    _dialogresult = true;
                                }
                            }
                            else if (editCatalogueSettings.filterTemplateKey != "")
                            {
                                templateKey = editCatalogueSettings.filterTemplateKey;

                                editCatalogueSettings.SetCompatibleTemplates(templateKey);
                                editCatalogueSettings.catalogusMode = CatalogusMode.CatalogusReplace;
                                _dialogresult = true;
                            }
                            if (_dialogresult & (!templateKey.Equals("")))
                            {
                                StatusText.SetStatusTextGUI("connections hint");
                                Boolean? cataloguedialogresult = new FormWPFCatalogue(editCatalogueSettings, null, null, exporter.GetLANDELIAPipeTypes(GlobalClass.MyGlobals.rvt_Document)).ShowDialog();
                                // A cancelled or closed dialog yields false or null. Only an
                                // explicit true continues.
                                if (cataloguedialogresult.HasValue && cataloguedialogresult.Value)
                                {
                                    FamilySymbol symbol;
                                    if (editCatalogueSettings.regenerateFamily)
                                    {
                                        _dialogresult = exporter.LoadfamilyFromForm(editCatalogueSettings, out symbol, true); // Save rfa-file
                                    }
                                    else
                                    {
                                        _dialogresult = exporter.LoadfamilyFromForm(editCatalogueSettings, out symbol, false); // Not save rfa-file
                                    }

                                    if (_dialogresult & (symbol != null))
                                    {
                                        // Upgrade
                                        if (exporter.CheckCurrentViewIsGraphical())
                                        {
                                            string upgradeCode = "";
                                            // An upgrade code is passed only when no check
                                            // launched a dialog and the group has exactly one
                                            // item. With zero or several items it stays empty.
                                            if (!dialoglaunched)
                                            {
                                                if (editCatalogueSettings.selectedItemGroupItems != null)
                                                {
                                                    if (editCatalogueSettings.selectedItemGroupItems.Count == 1)
                                                    {
                                                        upgradeCode = editCatalogueSettings.selectedItemGroupItems[0];
                                                    }
                                                }
                                            }
                                            foreach (ElementId elementId in elementIdsPreselected)
                                            {
                                                Element elemtobefilled = rvtMainDocument.GetElement(elementId);
                                                {
                                                    bool tmpDialoglaunched;
                                                    CatalogusSettings tmpEditCatalogueSettings;
                                                    if (elemtobefilled.Category != null)
                                                    {
                                                        if (exporter.CheckPreselectionforEditDiameter(elemtobefilled, out tmpDialoglaunched, out tmpEditCatalogueSettings))
                                                        {
                                                            // This is set before the call, so
                                                            // SetInstanceDimensions always receives true here,
                                                            // whatever the first check returned.
                                                            dialoglaunched = true;

                                                            // Only elements sharing the first element's filter
                                                            // template key are resized. The rest of the
                                                            // selection is left unchanged.
                                                            if (editCatalogueSettings.filterTemplateKey.Equals(tmpEditCatalogueSettings.filterTemplateKey))
                                                            {
                                                                _dialogresult = exporter.SetInstanceDimensions(rvtMainDocument, elemtobefilled, symbol, upgradeCode, dialoglaunched);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Reset after every pass that reached the dialog stage, so
                                // compatible templates from this selection do not carry into the
                                // next one.
                                editCatalogueSettings.ResetCompatibleTemplates();
                            }
                        }
                    }
                    else
                    {
                        again = false;
                    }
                }
            }
            StatusText.ResetStatusText();
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Single-element variant. It reads the fitting's DN and angle parameters, filters the type
        /// list, and writes the chosen diameters to one instance.
        /// </summary>
        public virtual Autodesk.Revit.UI.Result ExecuteOld(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);

            Autodesk.Revit.DB.Document rvtMainDocument = GlobalClass.MyGlobals.rvt_Document;

            var exporter = new CalvoMex.BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);

            // *** Edit_Diameter wizard ***
            Element elemtobefilled;
            // SELECT ELEMENT AND POINT OF SELECTION
            XYZ location;
            elemtobefilled = exporter.PreselectionorSelectForEditSingleAccFitt(out location, GUIStrings.GetGUIString("editdiameter_selectelement"));
            bool valve;
            CatalogusSettings editCatalogueSettings;
            if (elemtobefilled != null && exporter.CheckPreselectionforEditDiameter(elemtobefilled, out valve, out editCatalogueSettings))
            {
                // SELECTION DATA
                EditDiameterSettings settings = new EditDiameterSettings();

                bool editable = true;
                // Only pipe fittings get per-parameter flags. Other categories keep editable true
                // with every flag unset.
                if (elemtobefilled.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting))
                {
                    editable = false;
                    Parameter parDN1 = elemtobefilled.LookupParameter("DN1");
                    if (parDN1 != null)
                    {
                        settings.DN1Found = true;
                        settings.DN1Editable = !(parDN1.IsReadOnly);
                    }
                    parDN1 = elemtobefilled.LookupParameter("DN2");
                    if (parDN1 != null && !editable)
                    {
                        settings.DN2Found = true;
                        settings.DN2Editable = !(parDN1.IsReadOnly);
                    }
                    parDN1 = elemtobefilled.LookupParameter("DN3");
                    if (parDN1 != null && !editable)
                    {
                        settings.DN3Found = true;
                        settings.DN3Editable = !(parDN1.IsReadOnly);
                    }
                    parDN1 = elemtobefilled.LookupParameter("DN4");
                    if (parDN1 != null && !editable)
                    {
                        settings.DN4Found = true;
                        settings.DN4Editable = !(parDN1.IsReadOnly);
                    }
                    parDN1 = elemtobefilled.LookupParameter("Bend_angle");
                    if (parDN1 != null && !editable)
                    {
                        settings.AngleFound = true;
                        settings.AngleEditable = !(parDN1.IsReadOnly);
                    }
                    // A two-port fitting (no DN3) with an editable DN1 gets DN2 made editable as
                    // well. For example, DN1 editable and DN2 read-only becomes both editable.
                    if ((!settings.DN3Found) && settings.DN1Found && settings.DN1Editable && settings.DN2Found && !settings.DN2Editable)
                    {
                        settings.DN2Editable = true;
                    }
                    // The same rule one port up: a fitting with DN3 but no DN4 and an editable DN1
                    // gets a read-only DN3 made editable.
                    if ((!settings.DN4Found) && settings.DN1Found && settings.DN1Editable && settings.DN2Found && settings.DN3Found && !settings.DN3Editable)
                    {
                        settings.DN3Editable = true;
                    }
                    // The fitting counts as editable if any single dimension or the angle can
                    // change.
                    editable = ((settings.DN1Editable || settings.DN2Editable) || settings.DN3Editable) || settings.DN4Editable || settings.AngleEditable;
                }
                settings.editable = editable;

                settings.selectedGroupCode = editCatalogueSettings.selectedItemGroupObjectID.ToString();
                settings.valve = valve;
                if ((editCatalogueSettings.selectedItemGroupItems != null) && (editCatalogueSettings.selectedItemGroupItems.Count > 0))
                {
                    // Only the first item of the group is used.
                    settings.selectedItemGroupItem = editCatalogueSettings.selectedItemGroupItems.First();
                };

                // Read diameters
                bool success = false;

                // Get pretypes
                List<string> TypeCSV = new List<string>();
                List<string> TypeCSVtoshow = new List<string>();
                if ((elemtobefilled is FamilyInstance) && (elemtobefilled.Category != null))
                {
                    // Fitting
                    if (elemtobefilled.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting) |
                        elemtobefilled.Category.Id == new ElementId(BuiltInCategory.OST_PipeAccessory))
                    {
                        FamilySymbol famType = (elemtobefilled as FamilyInstance).Symbol;
                        if (famType != null)
                        {
                            // Non-valves read their types from the family symbol with an empty
                            // upgrade code. Valves read diameters from the item group.
                            if (!valve)
                            {
                                string upgradeCode = "";
                                bool dialoglaunched;
                                success = exporter.GetTypeCSV(rvtMainDocument, famType, upgradeCode, out TypeCSV, out dialoglaunched);
                            }
                            else
                            {
                                string itemGroupObjectId = editCatalogueSettings.selectedItemGroupObjectID.ToString();
                                success = exporter.GetItemGroupDiameters(itemGroupObjectId, out TypeCSV);
                            }
                            if (settings.selectedItemGroupItem != "")
                            {
                                // Find suitable types
                                string MYselectedCsv = "";
                                foreach (string csvtype in TypeCSV)
                                {
                                    // Picks the first type whose entry begins with CODE_ plus the
                                    // selected item. For example, item 123 matches an entry
                                    // starting with CODE_123.
                                    if (csvtype.StartsWith("CODE_" + settings.selectedItemGroupItem))
                                    {
                                        MYselectedCsv = csvtype;
                                        break;
                                    }
                                }
                                if (MYselectedCsv != "")
                                {
                                    // Entries are space-separated tokens such as ND1_50, so each
                                    // value is read per token.
                                    string[] arrayRow = MYselectedCsv.Split(' ');

                                    string firstAngle = "";
                                    string firstND1 = "";
                                    string firstND2 = "";
                                    string firstND3 = "";
                                    string firstND4 = "";

                                    foreach (string v in arrayRow)
                                    {
                                        if (v.StartsWith("ND1", true, null))
                                        {
                                            // Takes everything after the first underscore, so
                                            // ND1_50 gives 50. The prefix test ignores case, and a
                                            // token with no underscore (IndexOf -1) yields the
                                            // whole token.
                                            firstND1 = v.Substring(v.IndexOf("_") + 1, (v.Length - v.IndexOf("_")) - 1);
                                        }
                                        else if (v.StartsWith("ND2", true, null))
                                        {
                                            firstND2 = v.Substring(v.IndexOf("_") + 1, (v.Length - v.IndexOf("_")) - 1);
                                        }
                                        else if (v.StartsWith("ND3", true, null))
                                        {
                                            firstND3 = v.Substring(v.IndexOf("_") + 1, (v.Length - v.IndexOf("_")) - 1);
                                        }
                                        else if (v.StartsWith("ND4", true, null))
                                        {
                                            firstND4 = v.Substring(v.IndexOf("_") + 1, (v.Length - v.IndexOf("_")) - 1);
                                        }
                                        else if (v.StartsWith("Angle", true, null))
                                        {
                                            firstAngle = v.Substring(v.IndexOf("_") + 1, (v.Length - v.IndexOf("_")) - 1);
                                        }
                                    }

                                    // Keeps a type only if every dimension the user cannot edit
                                    // equals the selected type's value. Editable dimensions and
                                    // empty reference values are not compared. For example, with
                                    // DN1 fixed at 50, a type carrying ND1_65 is dropped.
                                    foreach (string csvtype in TypeCSV)
                                    {
                                        string[] array = csvtype.Split(' ');
                                        bool different = false;
                                        foreach (string row in array)
                                        {
                                            if (row.StartsWith("ND1", true, null) && (firstND1 != "") && (!settings.DN1Editable))
                                            {
                                                string value = row.Substring(row.IndexOf("_") + 1, (row.Length - row.IndexOf("_")) - 1);
                                                different = value != firstND1;
                                            }
                                            else if (row.StartsWith("ND2", true, null) && (firstND2 != "") && (!settings.DN2Editable))
                                            {
                                                string value = row.Substring(row.IndexOf("_") + 1, (row.Length - row.IndexOf("_")) - 1);
                                                different = value != firstND2;
                                            }
                                            else if (row.StartsWith("ND3", true, null) && (firstND3 != "") && (!settings.DN3Editable))
                                            {
                                                string value = row.Substring(row.IndexOf("_") + 1, (row.Length - row.IndexOf("_")) - 1);
                                                different = value != firstND3;
                                            }
                                            else if (row.StartsWith("ND4", true, null) && (firstND4 != "") && (!settings.DN4Editable))
                                            {
                                                string value = row.Substring(row.IndexOf("_") + 1, (row.Length - row.IndexOf("_")) - 1);
                                                different = value != firstND4;
                                            }
                                            else if (row.StartsWith("Angle", true, null) && (firstAngle != "") && (!(settings.AngleEditable)))
                                            {
                                                string value = row.Substring(row.IndexOf("_") + 1, (row.Length - row.IndexOf("_")) - 1);
                                                different = value != firstAngle;
                                            }
                                            // The first mismatch ends the token loop, so a later
                                            // matching token cannot clear it.
                                            if (different)
                                            {
                                                break;
                                            }
                                        }
                                        if (!different)
                                        {
                                            TypeCSVtoshow.Add(csvtype);
                                        }
                                    }
                                }
                                else
                                {
                                    // When no type matches the selected item, all types are
                                    // offered unfiltered.
                                    TypeCSVtoshow = TypeCSV;
                                }
                            }
                        }
                    }
                }
                // The dialog opens only when the type list was read. An element that is not a
                // fitting or accessory leaves success false.
                if (success)
                {
                    // DIALOG
                    StatusText.SetStatusTextGUI("settings hint");
                    Boolean? dialogresult = new WPF.FormWPFEditDiameter(settings, TypeCSVtoshow).ShowDialog();
                    // Nothing is written unless the dialog returned true, a diameter string was
                    // chosen and the element is editable.
                    if (dialogresult.HasValue && dialogresult.Value && (!settings.SelectedDiameters.Equals("")) && settings.editable)
                    {
                        // ELEMENT OUTPUT
                        // Activate selection
                        if (!settings.valve)
                        {
                            success = exporter.SetFittingInstanceDimensions(rvtMainDocument, elemtobefilled as FamilyInstance, settings.SelectedDiameters);
                        }
                        else
                        {
                            success = exporter.SetValveInstanceDimensions(rvtMainDocument, elemtobefilled, settings.SelectedDiameters);
                        }

                    };
                }
            }
            StatusText.ResetStatusText();

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application)
        {
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        #endregion
    }
}
