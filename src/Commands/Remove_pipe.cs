using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;
using CalvoMex;

namespace CalvoMex
{
    /// <summary>
    /// Command to remove a pipe and update the connected neighbours to the now newly connected fitting
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Remove_pipe : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            StatusText.SetStatusTextGUI("remove_pipe_hint");

            BLogic.RevitImport exporter = new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
            if(exporter.CheckCurrentViewIsGraphical())
            {
                // p is the point where the pipe was picked. It is passed on to RemovePipe together
                // with the pipe.
                Pipe pipeElem = exporter.PreselectionorSelectForEditSinglePipe(out XYZ p, GUIStrings.GetGUIString("remove_pipe_select"));
                // A cancelled pick gives null and ends the command without a message.
                if (pipeElem != null)
                {
                    //get the two connectors of the original pipe
                    //attempt to connect them to the selected point or connecctors
                    //delete the pipe
                    string cancelString = "";
                    if(!exporter.RemovePipe(pipeElem, p, out cancelString))
                    {
                        // Here cancelString is shown as it comes back, without a GUI string
                        // lookup.
                        MessageBox.Show(cancelString, GUIStrings.GetGUIString("remove_pipe"));
                    }
                }
            }
            else
            {
                MessageBox.Show(GUIStrings.GetGUIString("activeview"), GUIStrings.GetGUIString("remove_pipe"));
            }
            // The status text is reset on both paths, including when the view is not graphical.
            StatusText.ResetStatusText();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
