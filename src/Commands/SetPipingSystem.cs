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
            if (exporter.CheckCurrentViewIsGraphical())
            {
                List<ElementId> elementIdsPreselected = exporter.PreselectionorRectSelectMultipleAccFittPipe(GlobalClass.GUIStrings.GetGUIString("pipingsystem_select"), true);
                if (elementIdsPreselected != null && elementIdsPreselected.Count > 0)
                {
                    // Find Pipes, Fittings and Accessories
                    List<Element> pipes = new List<Element>();
                    List<Element> fittings = new List<Element>();
                    List<Element> accessories = new List<Element>();
                    foreach (ElementId elementId in elementIdsPreselected)
                    {
                        Element elemtobefilled = doc.GetElement(elementId);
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
                    exporter.CheckPipeSystemofSelection(doc, pipes, fittings, accessories);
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
