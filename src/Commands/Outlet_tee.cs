/*
 * Lets the user join pairs of pipes with an outlet tee, repeating until a pair fails or the user
 * stops picking. After checking that the active view is graphical, it shows the outlet tee
 * settings dialog with coupling switched off. It then loops: pick a first pipe, pick a second, and
 * hand both to the import logic together with the first pick point and the shared settings. The
 * status bar hint is set at the start and reset on every exit path.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace CalvoMex
{
    /// <summary>
    /// Command to create an outlet_tee tegment between two pipe
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Outlet_tee : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            BLogic.RevitImport exporter = new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
            StatusText.SetStatusTextGUI("outlet_tee_hint");
            if(exporter.CheckCurrentViewIsGraphical())
            {
                bool? dialogResult;
                // Coupling is disabled and unchecked before the dialog opens, so the settings
                // object shared through the globals never carries a coupling choice from an
                // earlier command into this one.
                GlobalClass.MyGlobals.MyOutletTeeSettings.AddCouplingAllowed = false;
                GlobalClass.MyGlobals.MyOutletTeeSettings.AddCoupling = false;
                WPF.FormWPFOutletTee dlgw = new WPF.FormWPFOutletTee(null, true, GlobalClass.MyGlobals.MyOutletTeeSettings, true);
                dialogResult = dlgw.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    bool keepLooping = true;
                    bool wasCanceled = false;
                    while (keepLooping)
                    {
                        if (!wasCanceled)
                        {
                            exporter.SelectionClear();
                        }
                        // Each pass assumes it is the last; only a successful tee sets the flag
                        // again, so cancelling the first pick, an invalid second pick or a failed
                        // tee all end the loop.
                        keepLooping = false;
                        wasCanceled = false;
                        Pipe pipeElem = exporter.PreselectionorSelectForEditSinglePipe(out XYZ p1, GUIStrings.GetGUIString("outlet_tee_selectfirstpipe"));
                        if (pipeElem != null)
                        {
                            exporter.SelectionClear();
                            Pipe pipeElem2 = exporter.PreselectionorSelectForEditSinglePipe(out XYZ p2, GUIStrings.GetGUIString("outlet_tee_selectsecondpipe"));

                            // A null second pick and picking the same pipe twice both lead to the
                            // invalid selection message.
                            if (pipeElem2 != null && pipeElem2 != pipeElem)
                            {
                                // Only the first pick point is passed for placing the outlet; on
                                // failure the returned key is looked up in the GUI strings for the
                                // message.
                                if (exporter.TeeOutletPipe(pipeElem, pipeElem2, p1, GlobalClass.MyGlobals.MyOutletTeeSettings, out string cancelString))
                                {
                                    keepLooping = true;
                                }
                                else
                                {
                                    System.Windows.MessageBox.Show(GUIStrings.GetGUIString(cancelString), GUIStrings.GetGUIString("form_outlettee_title"));
                                }
                            }
                            else
                            {
                                System.Windows.MessageBox.Show(GUIStrings.GetGUIString("outlettee_invalid selection"), GUIStrings.GetGUIString("form_outlettee_title"));
                            }
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show(GUIStrings.GetGUIString("activeview"), GUIStrings.GetGUIString("form_cutpipe_title"));
            }
            StatusText.ResetStatusText();

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
