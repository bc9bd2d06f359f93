/*
 * Tests for the schedule, isometric and 3D sheet code that the commands call after their dialogs,
 * run on a fresh Model for each test. The classes are internal, so Call looks them up by name in
 * the add-in assembly and invokes their static methods by reflection. Views<T> collects the views
 * of one type. Shown lists the MEP curves and family instances that a view does not hide, which
 * the tests compare with what should be visible.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CalvoMex.Data;
using Xunit;

namespace CalvoMex.Tests
{
    /// <summary>Schedules, Isometric and 3D sheet: the code each command calls after its dialog, on the small model.</summary>
    public class ViewTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts from its own model.
        /// </summary>
        private readonly Model m = new Model();

        // RevitSchedules, RevitIsometric and RevitSheet3D are internal to the add-in
        private static void Call(string type, string method, params object[] args) =>
            typeof(App).Assembly.GetType("CalvoMex.BLogic." + type).GetMethod(method).Invoke(null, args);

        /// <summary>
        /// All views of one type in the document, used to check how many were created.
        /// </summary>
        private List<T> Views<T>() where T : View => new FilteredElementCollector(m.Doc).OfClass(typeof(T)).Cast<T>().ToList();

        /// <summary>
        /// Ids of non-type MEP curves and family instances, minus the ids the view hides.
        /// </summary>
        private IEnumerable<ElementId> Shown(View view) =>
            new FilteredElementCollector(m.Doc).WhereElementIsNotElementType().Where(e => e is MEPCurve || e is FamilyInstance).Select(e => e.Id).Except(view.GetHiddenElementIds());

        [Fact]
        public void ScheduleOfTheSelectedFittingsIsCreatedWithItsFieldsAndFiltersAndASecondRunFindsIt()
        {
            // Run builds the small model and returns its pipes and elbows.
            var (pipes, elbows) = m.Run();
            View start = m.UIDoc.ActiveView;
            var settings = new SchedulesSettings { ScheduleName = "Fittings", ProductGroup = "fitting", ElementMode = "selection", LANDELIA_only = true };

            // Only the first elbow is passed as the selection, so only it may be shown.
            Call("RevitSchedules", "CreateAndAddSchedule", m.UIDoc, settings, new List<ElementId> { elbows[0].Id });

            ViewSchedule schedule = Views<ViewSchedule>().Single();
            Assert.Equal("Fittings", schedule.Name);
            Assert.Equal(new ElementId(BuiltInCategory.OST_PipeFitting), schedule.Definition.CategoryId);
            Assert.Same(schedule, m.UIDoc.ActiveView);
            // the catalogue's columns that the elbow family has, the system type hidden and sorted first
            var fields = Enumerable.Range(0, schedule.Definition.GetFieldCount()).Select(i => schedule.Definition.GetField(i)).ToList();
            Assert.Equal(new[] { "Count", "System Type", "Manufacturer", "Type Name", "Description" }, fields.Select(f => f.GetName()));
            Assert.True(fields[1].IsHidden);
            // Rows are sorted by System Type first, then by Manufacturer.
            Assert.Equal(new[] { fields[1].FieldId, fields[2].FieldId }, schedule.Definition.GetSortGroupFields().Select(s => s.FieldId));
            ScheduleFilter filter = schedule.Definition.GetFilters().Single();
            // The only filter keeps rows whose Manufacturer starts with the catalogue's name. The
            // assembly schedule below, built without LANDELIA_only, has no filter.
            Assert.Equal((fields[2].FieldId, ScheduleFilterType.BeginsWith, "Lorbevia integrated piping systems"), (filter.FieldId, filter.FilterType, filter.GetStringValue()));
            Assert.Equal(new[] { elbows[0].Id }, Shown(schedule));

            // Going back to the start view shows that the second run itself activates the
            // schedule.
            m.UIDoc.ActiveView = start;
            Call("RevitSchedules", "CreateAndAddSchedule", m.UIDoc, settings, new List<ElementId> { elbows[1].Id });

            // A schedule named Fittings already exists, so the second run activates it instead of
            // creating another one.
            Assert.Same(schedule, Views<ViewSchedule>().Single());
            Assert.Same(schedule, m.UIDoc.ActiveView);
        }

        [Fact]
        public void PipeScheduleOfAnAssemblyListsItsPipesLengthsAndSizes()
        {
            var (pipes, elbows) = m.Run();
            AssemblyInstance assembly = null;
            // The assembly holds the first pipe and the first elbow, with pipes as its naming
            // category.
            m.Change(() => assembly = AssemblyInstance.Create(m.Doc, new List<ElementId> { pipes[0].Id, elbows[0].Id }, new ElementId(BuiltInCategory.OST_PipeCurves)));
            var settings = new SchedulesSettings { ScheduleName = "Pipes", ProductGroup = "pipe", ElementMode = "assembly", AssemblyName = assembly.Name };

            Call("RevitSchedules", "CreateAndAddSchedule", m.UIDoc, settings, new List<ElementId>());

            ViewSchedule schedule = Views<ViewSchedule>().Single();
            // The schedule is bound to the assembly and lists pipe elements.
            Assert.Equal((assembly.Id, new ElementId(BuiltInCategory.OST_PipeCurves)), (schedule.AssociatedAssemblyInstanceId, schedule.Definition.CategoryId));
            Assert.Same(schedule, m.UIDoc.ActiveView);
            var fields = Enumerable.Range(0, schedule.Definition.GetFieldCount()).Select(i => schedule.Definition.GetField(i).GetName());
            Assert.Equal(new[] { "Count", "System Type", "Length", "Material", "Segment", "Size" }, fields);
            Assert.Empty(schedule.Definition.GetFilters());
        }

        [Fact]
        public void IsometricViewShowsOnlyTheSelectionOrTheFittingsOfTheChosenSystemType()
        {
            var (pipes, elbows) = m.Run();
            // Name of the system type of the first pipe, used as the filter value below.
            string system = m.Doc.GetElement(pipes[0].get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId()).Name;

            Call("RevitIsometric", "CreateAndAddIsometric", m.UIDoc, new IsometricSettings { IsometricName = "Iso 1", Filter_Selection = true }, new List<ElementId> { pipes[0].Id, elbows[0].Id });

            View3D view = Views<View3D>().Single(v => v.Name == "Iso 1");
            Assert.Same(view, m.UIDoc.ActiveView);
            Assert.True(view.IsLocked);
            Assert.Equal(3, view.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION).AsInteger());
            // Filter_Selection leaves exactly the selected pipe and elbow visible.
            Assert.Equal(new[] { pipes[0].Id, elbows[0].Id }, Shown(view));

            // a fitting placed on its own, joined to no pipe, has no system type
            m.Change(() => m.Doc.Create.NewFamilyInstance(new XYZ(20, 0, 0), elbows[0].Symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural));
            Call("RevitIsometric", "CreateAndAddIsometric", m.UIDoc, new IsometricSettings { IsometricName = "Iso 2", Filter_SystemType = true, SystemType = system }, new List<ElementId>());
            Assert.Equal("Iso 2", m.UIDoc.ActiveView.Name);
            // Only the elbows joined into the system are shown; the loose fitting has no system
            // type and the pipes are not listed.
            Assert.Equal(elbows.Select(e => e.Id), Shown(m.UIDoc.ActiveView));

            Call("RevitIsometric", "CreateAndAddIsometric", m.UIDoc, new IsometricSettings { IsometricName = "Iso 3", Filter_SystemType = true, SystemType = "Other" }, new List<ElementId>());
            Assert.Equal("Iso 3", m.UIDoc.ActiveView.Name);
            // No element has a system type named Other, so the view shows nothing.
            Assert.Empty(Shown(m.UIDoc.ActiveView));
        }

        [Fact]
        public void Sheet3DActivatesTheSheetOfThatNameAndCreatesNone()
        {
            ViewSheet sheet = null;
            // The test creates a single sheet named Isometric sheet.
            m.Change(() => { sheet = ViewSheet.Create(m.Doc, ElementId.InvalidElementId); sheet.Name = "Isometric sheet"; });
            View start = m.UIDoc.ActiveView;

            Call("RevitSheet3D", "CreateAndAddSheet3D", m.UIDoc, new Sheet3DSettings { SheetName = "Other sheet" }, new List<ElementId>());
            // No sheet has that name, so the active view stays as it was.
            Assert.Same(start, m.UIDoc.ActiveView);

            // The lower-case name still finds the sheet, so the name match ignores case.
            Call("RevitSheet3D", "CreateAndAddSheet3D", m.UIDoc, new Sheet3DSettings { SheetName = "isometric sheet" }, new List<ElementId>());
            Assert.Same(sheet, m.UIDoc.ActiveView);
            // There is still only one sheet, so the command created none.
            Assert.Same(sheet, Views<ViewSheet>().Single());
        }
    }
}
