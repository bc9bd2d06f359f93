/*
 * Runs one cut, but only when the active view is graphical. It takes a preselected or picked pipe
 * together with the pick point and shows the cut-pipe dialog on the shared cut settings. It then
 * passes the chosen length, the pipe, the point and the cut mode to RevitImport.CutPipe, and shows
 * the returned cancel text when the cut does not go through. The status hint is cleared before
 * returning, and the command reports Succeeded even when the user cancels or the cut fails.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace CalvoMex
{
    /// <summary>
    /// Command to cut a pipe in pieces of a length, joined by couplings
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Cut_pipe : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            StatusText.SetStatusTextGUI("cut_pipe_hint");

            BLogic.RevitImport exporter = new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
            if (exporter.CheckCurrentViewIsGraphical())
            {
                Pipe pipeElem = exporter.PreselectionorSelectForEditSinglePipe(out XYZ p, GUIStrings.GetGUIString("cut_pipe_select"));
                if (pipeElem != null && new WPF.FormWPFCutPipe(GlobalClass.MyGlobals.MyCutPipeSettings).ShowDialog() == true)
                {
                    // The length text is read with the invariant culture, so '.' is the decimal
                    // point whatever the locale; e.g. "1.5" gives 1.5.
                    double.TryParse(GlobalClass.MyGlobals.MyCutPipeSettings.ReturnSelected, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double length);
                    if (!exporter.CutPipe(length, pipeElem, p, GlobalClass.MyGlobals.MyCutPipeSettings.CutMode, out string cancelString))
                    {
                        MessageBox.Show(cancelString, GUIStrings.GetGUIString("form_cutpipe_title"));
                    }
                }
            }
            else
            {
                MessageBox.Show(GUIStrings.GetGUIString("activeview"), GUIStrings.GetGUIString("form_cutpipe_title"));
            }
            StatusText.ResetStatusText();
            return Result.Succeeded;
        }
    }
}
