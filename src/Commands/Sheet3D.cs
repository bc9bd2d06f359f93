/*
 * Shows the 3D sheet dialog on the shared 3D sheet settings, with the document's system names to
 * choose from. Only on OK does it create the sheet from those settings. It passes an empty element
 * list, so no selection is involved. Cancelling creates nothing, and the command still returns
 * Succeeded.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalvoMex
{
    /// <summary>
    /// Command to open the 3D sheet with the given name
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Sheet3D : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            if (new WPF.FormWPFSheet3D(GlobalClass.MyGlobals.MySheet3DSettings, BLogic.RevitHelperSystemType.GetSystemNameNames(GlobalClass.MyGlobals.rvt_Document)).ShowDialog() == true)
            {
                BLogic.RevitSheet3D.CreateAndAddSheet3D(GlobalClass.MyGlobals.rvt_UIDocument, GlobalClass.MyGlobals.MySheet3DSettings, new List<ElementId>());
            }
            return Result.Succeeded;
        }
    }
}
