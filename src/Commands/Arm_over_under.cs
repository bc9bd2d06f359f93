using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace CalvoMex
{
    /// <summary>
    /// Command to create an arm over/under: an outlet on a pipe with an arm pipe to a point beside it
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Arm_over_under : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Runs before anything below reads MyGlobals, such as rvt_Document.
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            BLogic.RevitImport exporter = new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
            StatusText.SetStatusTextGUI("armover_hint");
            if (exporter.CheckCurrentViewIsGraphical())
            {
                Pipe pipeElem = exporter.PreselectionorSelectForEditSinglePipe(out XYZ p, GUIStrings.GetGUIString("armover_selectpipe"));
                if (pipeElem != null)
                {
                    exporter.PipeTypeGetNominalDiameters(GlobalClass.MyGlobals.rvt_Document, pipeElem, true, out Dictionary<string, double> diameterList, out string pipediamstring, out string pipename);
                    // Couplings are offered only when the pipe type's mechanical joint group
                    // contains a pipe flange part. The out index is not used here.
                    GlobalClass.MyGlobals.MyOutletTeeSettings.AddCouplingAllowed = exporter.PipeTypeRoutingGroupContainsPartType(GlobalClass.MyGlobals.rvt_Document, pipeElem.PipeType, RoutingPreferenceRuleGroupType.MechanicalJoints, PartType.PipeFlange, out int idx) != null;
                    WPF.FormWPFOutletTee dlgw = new WPF.FormWPFOutletTee(diameterList, GlobalClass.MyGlobals.MyOutletTeeSettings.AddCouplingAllowed, GlobalClass.MyGlobals.MyOutletTeeSettings, false);
                    bool? dialogResult = dlgw.ShowDialog();
                    // A dialog closed without a result counts as cancel.
                    bool keepLooping = dialogResult.HasValue && dialogResult.Value;
                    // After each successful outlet the user picks another pipe. The dialog
                    // settings are reused without showing the dialog again. The loop ends when no
                    // point is picked, when placing the outlet fails, or when no pipe is chosen.
                    while (keepLooping)
                    {
                        keepLooping = false;
                        XYZ point = exporter.PickPointBesidePipeFromTop(pipeElem, "armover_pickpoint", out bool vert);
                        if (point != null)
                        {
                            if (exporter.TeeOutletPipe(pipeElem, point, vert, GlobalClass.MyGlobals.MyOutletTeeSettings, out string cancelString))
                            {
                                exporter.SelectionClear();
                                pipeElem = exporter.PreselectionorSelectForEditSinglePipe(out p, GUIStrings.GetGUIString("armover_selectpipe"));
                                keepLooping = pipeElem != null;
                            }
                            else
                            {
                                MessageBox.Show(GUIStrings.GetGUIString(cancelString), GUIStrings.GetGUIString("form_armoverunder_title"));
                            }
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show(GUIStrings.GetGUIString("activeview"), GUIStrings.GetGUIString("form_armoverunder_title"));
            }
            // Runs on every path, including when the view is not graphical.
            StatusText.ResetStatusText();

            // Returns Succeeded even when the user cancelled.
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
