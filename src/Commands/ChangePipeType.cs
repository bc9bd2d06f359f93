/*
 * Swaps the pipe type of the pipes the user selects, and passes the fittings and accessories from
 * the same selection along with them. Selected ids are sorted by category into three lists. The
 * project's pipe types are then gathered, each with the nominal sizes read from its routing
 * preferences, and a WPF dialog lets the user pick a target type and mapping options. The dialog
 * writes its choices into the shared MyPipeTypesSettings object, which is read only after the
 * dialog closes and is then handed with the three lists to ChangePipeTypeofSelection. In a
 * non-graphical view nothing happens, and the command returns Succeeded on every path.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;


using CalvoMex.Data;
using CalvoMex.GlobalClass;
using CalvoMex.BLogic;
using CalvoMex.WPF;
using System.Linq;
using System.Windows;

namespace CalvoMex
{
    [Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ChangePipeType : IExternalCommand
    {
        #region Public Methods
        public virtual Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // This must run first, because it fills MyGlobals, and the rvt_Document read on the
            // next line comes from there.
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            Document rvtMainDocument = GlobalClass.MyGlobals.rvt_Document;

            var exporter = new CalvoMex.BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);

            // *** Change PipeType ***
            if (exporter.CheckCurrentViewIsGraphical())
            {
                // Preselection, select elements by rectangle
                List<ElementId> elementIdsPreselected = exporter.PreselectionorRectSelectMultipleAccFittPipe(GUIStrings.GetGUIString("changepipetype_select"), true);
                // A null or empty selection ends the command without any message.
                if (elementIdsPreselected != null && elementIdsPreselected.Count() > 0)
                {
                    // Find Pipes, Fittings and Accessories
                    List<Element> pipes = new List<Element>();
                    List<Element> fittings = new List<Element>();
                    List<Element> accessories = new List<Element>();
                    foreach (ElementId elementId in elementIdsPreselected)
                    {
                        Element elemtobefilled = rvtMainDocument.GetElement(elementId);
                        // Elements without a category are skipped. A pipe is recognised by its
                        // category alone, while fittings and accessories must also be family
                        // instances, so any other element in the selection is ignored.
                        if (elemtobefilled.Category != null)
                        {
                            if (elemtobefilled.Category.Id == new ElementId(BuiltInCategory.OST_PipeCurves))
                            {
                                pipes.Add(elemtobefilled);
                            }
                            else if ((elemtobefilled is FamilyInstance))
                            {
                                if (elemtobefilled.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting))
                                {
                                    fittings.Add(elemtobefilled);
                                }
                                else if (elemtobefilled.Category.Id == new ElementId(BuiltInCategory.OST_PipeAccessory))
                                {
                                    accessories.Add(elemtobefilled);
                                }
                            }
                        }
                    }
                    
                    // If there exists any pipe or more pipe segments
                    if (pipes.Count > 0)
                    {
                        Dictionary<string, CatalogusFilterSettings> pipeTypeData = exporter.GetLANDELIAPipeTypes(rvtMainDocument);
                        // An empty result leads to the error message in the else branch below
                        // instead of the dialog.
                        if (pipeTypeData.Count > 0)
                        {
                            // The dialog gets the type names twice: once as a name-to-name map for
                            // the type list, and once as keys of a map from each type name to its
                            // sizes, which are keyed by nominal size.
                            Dictionary<string, string> pipeTypes = new Dictionary<string, string>();
                            Dictionary<string, Dictionary<double, string>> pipeTypeSegmentSizes = new Dictionary<string, Dictionary<double, string>>();

                            foreach (KeyValuePair<string, CatalogusFilterSettings> pipeType in pipeTypeData)
                            {
                                // The keys come from another dictionary, so Add here never meets a
                                // duplicate.
                                pipeTypes.Add(pipeType.Key, pipeType.Key);

                                PipeType lpipeType = exporter.GetPipeTypeByName(rvtMainDocument, pipeType.Key);

                                Dictionary<double, string> sizeList = exporter.GetAvailableSegmentNominalSizes(lpipeType.RoutingPreferenceManager, rvtMainDocument);
                                pipeTypeSegmentSizes.Add(pipeType.Key, sizeList);
                            }

                            // The DN60 option is on for every assortment other than "US". For
                            // example, "US" gives false, and any other value, including null,
                            // gives true.
                            GlobalClass.MyGlobals.MyPipeTypesSettings.SelectionDN60 = (MyGlobals.MyUserSettings.Assortment != "US") ? true : false;
                            Boolean? dialogresult = new FormWPFSelectPipeType(pipeTypes, pipeTypeSegmentSizes, GlobalClass.MyGlobals.MyPipeTypesSettings).ShowDialog();
                            // ShowDialog returns a nullable bool, and only an explicit true goes
                            // on, so closing or cancelling the dialog changes nothing.
                            if (dialogresult.HasValue && dialogresult.Value)
                            {
                                // The type is looked up again by the name the dialog stored in
                                // selectedPipeType, and a null result skips the change without a
                                // message.
                                PipeType newPipeType = exporter.GetPipeTypeByName(rvtMainDocument, GlobalClass.MyGlobals.MyPipeTypesSettings.selectedPipeType);
                                if (newPipeType != null)
                                {
                                    // Fittings and accessories are passed even when empty, so a
                                    // selection of pipes only still goes through.
                                    exporter.ChangePipeTypeofSelection(rvtMainDocument, newPipeType.Id, newPipeType, GlobalClass.MyGlobals.MyPipeTypesSettings.MappingNominal, GlobalClass.MyGlobals.MyPipeTypesSettings.SelectedDiameter, GlobalClass.MyGlobals.MyPipeTypesSettings.MappingDN60to66, pipes, fittings, accessories);
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show(GUIStrings.GetGUIString("select_pipetype_error_pipetype"), GUIStrings.GetGUIString("select_pipetype_title"), MessageBoxButton.OK);
                        }
                    }
                    else
                    {
                        MessageBox.Show(GUIStrings.GetGUIString("select_pipetype_error_pipe"), GUIStrings.GetGUIString("select_pipetype_title"), MessageBoxButton.OK);
                    }
                }
            }

            // This is reached on every path, including a non-graphical view and a cancelled
            // dialog.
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
