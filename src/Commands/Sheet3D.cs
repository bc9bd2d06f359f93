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
                IList<ElementId> ids = SelectElements(GlobalClass.MyGlobals.MySheet3DSettings.Filter_Selection);
                if (ids != null)
                {
                    BLogic.RevitSheet3D.CreateAndAddSheet3D(GlobalClass.MyGlobals.rvt_UIDocument, GlobalClass.MyGlobals.MySheet3DSettings, ids);
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// The preselected or picked elements when the view shows the selection only; none otherwise; null when the user cancels
        /// </summary>
        internal static IList<ElementId> SelectElements(bool filterSelection)
        {
            if (!filterSelection)
            {
                return new List<ElementId>();
            }
            return new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb).PreselectionorSelectMultipleElements(GUIStrings.GetGUIString("isometric_select_elements"));
        }
    }
}
