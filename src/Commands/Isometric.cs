using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CalvoMex.Data;

namespace CalvoMex
{
    /// <summary>
    /// Command to create an isometric 3D view of the selection or of a system type
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Isometric : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            IsometricSettings isometricSettings = GlobalClass.MyGlobals.MyIsometricSettings;
            // the 3D sheet window asks field for field what the isometric needs
            Sheet3DSettings settings = new Sheet3DSettings { SheetName = isometricSettings.IsometricName, Filter_Selection = isometricSettings.Filter_Selection,
                Filter_SystemType = isometricSettings.Filter_SystemType, SystemType = isometricSettings.SystemType };
            if (new WPF.FormWPFSheet3D(settings, BLogic.RevitHelperSystemType.GetSystemNameNames(GlobalClass.MyGlobals.rvt_Document)).ShowDialog() == true)
            {
                isometricSettings.IsometricName = settings.SheetName;
                isometricSettings.Filter_Selection = settings.Filter_Selection;
                isometricSettings.Filter_SystemType = settings.Filter_SystemType;
                isometricSettings.SystemType = settings.SystemType;
                // the preselected or picked elements when the view shows the selection only; null when the user cancels the pick
                IList<ElementId> ids = isometricSettings.Filter_Selection
                    ? new BLogic.RevitImport(AlgoliaDataConnect.AlgoliaDb).PreselectionorSelectMultipleElements(GUIStrings.GetGUIString("isometric_select_elements"))
                    : new List<ElementId>();
                if (ids != null)
                {
                    BLogic.RevitIsometric.CreateAndAddIsometric(GlobalClass.MyGlobals.rvt_UIDocument, isometricSettings, ids);
                }
            }
            return Result.Succeeded;
        }
    }
}
