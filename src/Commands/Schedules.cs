/*
 * Creates a schedule from the schedule settings dialog, scoped either to a selection of elements
 * or to an assembly. Before the dialog, any preselection sets the element mode to selection, or to
 * assembly when its first element is an assembly instance. After OK, selection mode prompts for
 * elements again and repeats the assembly check. The schedule is then created from the settings
 * and the resulting id list. Any exception returns Failed with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WPF = CalvoMex.WPF;


namespace CalvoMex
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    /// <summary>
    /// command to create a schedule or if elements are selected create a schedule for those elements
    /// </summary>
    public class Schedules : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            StatusText.SetStatusTextGUI("schedules_hint");
            try
            {
                UIDocument uidocument = GlobalClass.MyGlobals.rvt_UIDocument;
                Document document = GlobalClass.MyGlobals.rvt_Document;
                List<string> assemblies = BLogic.RevitHelperSystemType.GetAssemblyTypeNames(document);
                List<ElementId> selection = GlobalClass.MyGlobals.rvt_UIDocument.Selection.GetElementIds().ToList();
                // ElementMode is written only when something is preselected, so with an empty
                // selection the dialog opens with the mode left over from the previous run.
                if (selection.Count()>0)
                {
                    GlobalClass.MyGlobals.MySchedulesSettings.ElementMode = "selection";
                    //check wether it is an assembly or not
                    ElementId id = selection.First();
                    Element elem = document.GetElement(id);
                    if (elem != null)
                    {
                        AssemblyInstance asem = elem as AssemblyInstance;
                        if (asem != null)
                        {
                            GlobalClass.MyGlobals.MySchedulesSettings.ElementMode = "assembly";
                            GlobalClass.MyGlobals.MySchedulesSettings.AssemblyName = asem.Name;
                            selection.Clear();
                        }
                    }
                }

                WPF.FormWPFSchedules dlg = new WPF.FormWPFSchedules(GlobalClass.MyGlobals.MySchedulesSettings,assemblies);
 
                bool? dialogResult = dlg.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    bool shouldcreate = true;
                    if (GlobalClass.MyGlobals.MySchedulesSettings.ElementMode.Equals("selection"))
                    {
                        BLogic.RevitImport exporter = new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
                        //add selection
                        if (exporter.CheckCurrentViewIsGraphical())
                        {
                            selection = (List<ElementId>)exporter.PreselectionorSelectMultipleElements(GUIStrings.GetGUIString("schedule_select_elements"));
                            // A null or empty result means nothing was picked, and no schedule is
                            // created.
                            shouldcreate = (selection != null && selection.Count() > 0);
                            if (shouldcreate)
                            {
                                ElementId id = selection.First();
                                Element elem = document.GetElement(id);
                                if (elem != null)
                                {
                                    AssemblyInstance asem = elem as AssemblyInstance;
                                    if (asem != null)
                                    {
                                        GlobalClass.MyGlobals.MySchedulesSettings.ElementMode = "assembly";
                                        GlobalClass.MyGlobals.MySchedulesSettings.AssemblyName = asem.Name;
                                        selection.Clear();
                                    }
                                }
                            }
                        }
                        else
                        {
                            shouldcreate = false;
                            MessageBox.Show(GUIStrings.GetGUIString("activeview"), GUIStrings.GetGUIString("shedules"));
                        }
                    }
                    // In modes other than selection, the list passed on is whatever the
                    // preselection step left: the preselected ids, or an empty list after an
                    // assembly match or when nothing was selected.
                    if(shouldcreate)
                    {
                        BLogic.RevitSchedules.CreateAndAddSchedule(uidocument, 
                            GlobalClass.MyGlobals.MySchedulesSettings, selection);
                    }
                }
                // The status text is reset on both the normal path and the exception path.
                StatusText.ResetStatusText();
                return Result.Succeeded;

            }
            catch (Exception ex)
            {
                StatusText.ResetStatusText();
                // The exception text goes back to Revit through message, and returning Failed lets
                // Revit report the command as failed.
                message = ex.Message;
                MessageBox.Show("Schedule has already been created", "");
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
