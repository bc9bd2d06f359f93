// Stand-in for Autodesk Revit's API: the content of a new project (what Revit's default project template gives).
using System.Linq;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    internal static class ProjectSeed
    {
        /// <summary>Level 1 at 0, a "Domestic Cold Water" system type, a copper segment (DN15-DN100), a "Standard" pipe type using it, a 3D view type and a {3D} view (active).</summary>
        public static void Fill(Document doc)
        {
            var level = doc.AddElement(new Level(doc, 0));
            level.SetNameQuiet("Level 1");
            doc.AddElement(new PipingSystemType(doc, "Domestic Cold Water", "DCW"));
            var material = doc.AddElement(new Material(doc, "Copper"));
            var schedule = doc.AddElement(new PipeScheduleType(doc, "K"));
            // nominal, outside, wall (mm)
            double[,] copper = { { 15, 15, 1.0 }, { 20, 22, 1.0 }, { 25, 28, 1.0 }, { 32, 35, 1.2 }, { 40, 42, 1.2 }, { 50, 54, 1.2 }, { 65, 76.1, 1.5 }, { 80, 88.9, 2.0 }, { 100, 108, 2.5 } };
            var sizes = Enumerable.Range(0, copper.GetLength(0)).Select(i => new MEPSize(copper[i, 0] / 304.8, (copper[i, 1] - 2 * copper[i, 2]) / 304.8, copper[i, 1] / 304.8, true, true)).ToList();
            var segment = new PipeSegment(doc) { MaterialId = material.Id, ScheduleTypeId = schedule.Id };
            segment.SetNameQuiet("Copper - K");
            segment.SetSizes(sizes);
            doc.AddElement(segment);
            var pipeType = doc.AddElement(new PipeType(doc, "Standard"));
            pipeType.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, new RoutingPreferenceRule(segment.Id, "") );
            var viewType = doc.AddElement(new ViewFamilyType(doc, "3D View", ViewFamily.ThreeDimensional));
            var view = doc.AddElement(new View3D(doc, "{3D}"));
            view.SetTypeIdQuiet(viewType.Id);
            doc.ActiveView = view;
        }
    }
}
