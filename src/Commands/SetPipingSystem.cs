/*
 * Lets the user select pipes, fittings and accessories, then passes them, split by category, to
 * the piping system check of the import logic. Nothing happens when the active view is not
 * graphical or the selection is empty.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.IO;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Linq;

namespace CalvoMex
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Set_Piping_system : IExternalCommand
    {
        public string myAssemblyPath;
        public System.Reflection.Assembly myAssembly;
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            var exporter = new CalvoMex.BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
            // Without a graphical view, no selection prompt is shown and the command still returns
            // Succeeded.
            if (exporter.CheckCurrentViewIsGraphical())
            {
                // The returned ids are resolved against the active document before filtering.
                List<ElementId> elementIdsPreselected = exporter.PreselectionorRectSelectMultipleAccFittPipe(GlobalClass.GUIStrings.GetGUIString("pipingsystem_select"), true);
                if (elementIdsPreselected != null && elementIdsPreselected.Count > 0)
                {
                    // Find Pipes, Fittings and Accessories
                    List<Element> selected = elementIdsPreselected.Select(id => doc.GetElement(id)).Where(e => e.Category != null).ToList();
                    // Elements without a category are dropped first. Pipes are then matched by
                    // category alone, while fittings and accessories must also be family
                    // instances; elements of any other category are not passed on.
                    exporter.CheckPipeSystemofSelection(doc, selected.Where(e => e.Category.Id == new ElementId(BuiltInCategory.OST_PipeCurves)).ToList(),
                        selected.Where(e => e is FamilyInstance && e.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting)).ToList(),
                        selected.Where(e => e is FamilyInstance && e.Category.Id == new ElementId(BuiltInCategory.OST_PipeAccessory)).ToList());
                }
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
