/*
 * Drives RevitImport's outlet-tee, take-off, arm and pipe-splitting code directly on a fresh
 * metric project per test. The constructor gets the project from Model.Project, which also sets
 * the shared MyGlobals state. It then adds the add-in's tee and elbow templates to the first pipe
 * type's routing preferences. Tests build pipes with NewPipe and queue picks and points on the UI
 * selection in the order the code under test reads them. They then inspect the placed fittings
 * through their connector neighbours and check that any routing change made for an outlet is
 * undone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using CalvoMex.BLogic;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using Xunit;

namespace CalvoMex.Tests
{
    /// <summary>Outlet tee and arm over/under: the code the commands call after FormWPFOutletTee, on a copper model with a tee and an elbow in its routing.</summary>
    [Collection("MyGlobals")]
    public class OutletTests
    {
        private readonly Document doc;
        private readonly UIDocument uidoc;
        /// <summary>
        /// The project's first pipe type: NewPipe draws every pipe with it, and the tests read its
        /// routing preferences after outlets are placed.
        /// </summary>
        private readonly PipeType type;
        private readonly RevitImport exporter;

        public OutletTests()
        {
            // Project sets the globals on a new project and returns the command data; only its
            // active UI document is kept here.
            uidoc = Model.Project().Application.ActiveUIDocument;
            doc = uidoc.Document;
            exporter = new RevitImport(AlgoliaDataConnect.AlgoliaDb);
            type = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>().First();
            // Both rules are added inside one transaction, and the two families are loaded inside
            // it too; AddRule without an index appends, so the tee follows any junction rule the
            // type already has.
            using (var t = new Transaction(doc, "routing"))
            {
                t.Start();
                type.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Junctions, new RoutingPreferenceRule(Symbol("LANDELIA_Tee").Id, ""));
                type.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(Symbol("LANDELIA_Elbow").Id, ""));
                t.Commit();
            }
        }

        /// <summary>
        /// Loads &lt;resources&gt;/Templates/&lt;template&gt;.rfa into the document and returns the
        /// family's first type; the bool LoadFamily returns is not checked.
        /// </summary>
        private FamilySymbol Symbol(string template)
        {
            doc.LoadFamily(Path.Combine(MyGlobals.MyAssemblyResourcesPath, "Templates", template + ".rfa"), out Family family);
            return (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
        }

        /// <summary>
        /// Draws a pipe of the routed type on the first system type and level, then sets its
        /// diameter in the same transaction.
        /// </summary>
        private Pipe NewPipe(XYZ a, XYZ b, double dnMM)
        {
            using (var t = new Transaction(doc, "pipe"))
            {
                t.Start();
                ElementId system = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
                ElementId level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
                Pipe pipe = Pipe.Create(doc, system, type.Id, level, a, b);
                // Diameter is in feet, Revit's internal length unit: 50 mm becomes 50 / 304.8 ≈
                // 0.164 ft.
                pipe.Diameter = dnMM / 304.8;
                t.Commit();
                return pipe;
            }
        }

        /// <summary>
        /// Every family instance in the document; nothing else places instances here, so these are
        /// the fittings the code under test created.
        /// </summary>
        private List<FamilyInstance> Fittings() => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

        /// <summary>
        /// Pipes and other MEP curves carry their own ConnectorManager, while fittings reach theirs
        /// through MEPModel; any other element would fail the cast. The owners of all connectors
        /// referenced from each connector are collected, references back to the element itself are
        /// dropped, and an element joined at two connectors appears twice.
        /// </summary>
        private static IEnumerable<Element> Neighbours(Element e) =>
            (e is MEPCurve c ? c.ConnectorManager : ((FamilyInstance)e).MEPModel.ConnectorManager).Connectors.Cast<Connector>()
            .SelectMany(x => x.AllRefs.Cast<Connector>()).Select(x => x.Owner).Where(o => o.Id != e.Id);

        [Theory]
        [InlineData(OutletTeeMode.Tee)]
        [InlineData(OutletTeeMode.WeldedOlet)]
        public void OutletTeeJoinsTheSecondPipeToTheFirstWithTheChosenOutlet(OutletTeeMode outlet)
        {
            // A 10 ft DN50 main along X and a DN25 branch parallel to Y, whose near end stands 2
            // ft off the main at x = 4.
            Pipe main = NewPipe(new XYZ(0, 0, 0), new XYZ(10, 0, 0), 50);
            Pipe branch = NewPipe(new XYZ(4, 2, 0), new XYZ(4, 6, 0), 25);
            // The picks are consumed in queue order: the main at (4,0,0), which comes back as p1
            // and is where the outlet should sit, then the branch.
            uidoc.Selection.EnqueuePick(main.Id, new XYZ(4, 0, 0));
            uidoc.Selection.EnqueuePick(branch.Id, new XYZ(4, 4, 0));
            var settings = new OutletTeeSettings { OutletType = outlet, Direction = OutletDirection.Hori };

            exporter.SelectionClear();
            Pipe first = exporter.PreselectionorSelectForEditSinglePipe(out XYZ p1, "outlet_tee_selectfirstpipe");
            exporter.SelectionClear();
            Pipe second = exporter.PreselectionorSelectForEditSinglePipe(out XYZ _, "outlet_tee_selectsecondpipe");
            // TeeOutletPipe's error text becomes the assertion message when it fails.
            Assert.True(exporter.TeeOutletPipe(first, second, p1, settings, out string error), error);

            // Exactly one fitting may exist, within 0.1 ft of the take-off point and joined to the
            // branch.
            FamilyInstance fitting = Assert.Single(Fittings());
            Assert.True(((LocationPoint)fitting.Location).Point.IsAlmostEqualTo(new XYZ(4, 0, 0), 0.1));
            Assert.Contains(branch, Neighbours(fitting));
            if (outlet == OutletTeeMode.Tee)
            {
                Assert.Equal(PartType.Tee, ((MechanicalFitting)fitting.MEPModel).PartType);
                // With a tee the main is split, so the original pipe element is gone.
                Assert.False(main.IsValidObject);
                // For each pipe on the tee other than the branch, the end farther from (4,0,0) is
                // kept; sorted by X these must be the main's original ends, the origin and
                // (10,0,0).
                var farEnds = Neighbours(fitting).OfType<Pipe>().Where(p => p.Id != branch.Id).Select(p => ((LocationCurve)p.Location).Curve)
                    .Select(c => c.GetEndPoint(0).DistanceTo(new XYZ(4, 0, 0)) > c.GetEndPoint(1).DistanceTo(new XYZ(4, 0, 0)) ? c.GetEndPoint(0) : c.GetEndPoint(1)).OrderBy(e => e.X).ToList();
                Assert.True(farEnds.Count == 2 && farEnds[0].IsAlmostEqualTo(XYZ.Zero) && farEnds[1].IsAlmostEqualTo(new XYZ(10, 0, 0)));
            }
            else
            {
                // An olet sits on the unbroken main, which stays joined to it, and the pipe type's
                // preferred junction is Tee again afterwards.
                Assert.Equal(PartType.SpudPerpendicular, ((MechanicalFitting)fitting.MEPModel).PartType);
                Assert.Contains(main, Neighbours(fitting));
                Assert.Equal(PreferredJunctionType.Tee, type.RoutingPreferenceManager.PreferredJunctionType);
            }
        }

        /// <summary>
        /// Calls createOutletFromPipeOld directly, with the branch first and the main second,
        /// asking for a welded olet that the tee-and-elbow routing does not provide.
        /// </summary>
        [Fact]
        public void AnOutletThatCannotBePlacedIsReportedAndLeavesThePipesAsTheyWere()
        {
            // the routing gives no outlet (tap) to take off from the main pipe
            Pipe main = NewPipe(new XYZ(0, 0, 0), new XYZ(10, 0, 0), 50);
            Pipe branch = NewPipe(new XYZ(4, 2, 0), new XYZ(4, 6, 0), 25);
            var settings = new OutletTeeSettings { OutletType = OutletTeeMode.WeldedOlet, Direction = OutletDirection.Hori };

            Assert.False(exporter.createOutletFromPipeOld(branch, main, new XYZ(4, 4, 0), settings, out _));

            Assert.Empty(Fittings());
            // The collector lists the two pipes in creation order, main then branch, and no other
            // pipe may exist.
            Assert.Equal(new[] { main.Id, branch.Id }, new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Select(p => p.Id));
            // The branch's start and the main's far end still lie where NewPipe drew them.
            Assert.True(Model.Point(branch, 0).IsAlmostEqualTo(new XYZ(4, 2, 0)) && Model.Point(main, 1).IsAlmostEqualTo(new XYZ(10, 0, 0)));
        }

        [Fact]
        public void AMechanicalTeeWhoseItemCodeHasNoValueIsStillTakenOff()
        {
            Pipe main = NewPipe(new XYZ(0, 0, 0), new XYZ(10, 0, 0), 50);
            Pipe branch = NewPipe(new XYZ(4, 2, 0), new XYZ(4, 6, 0), 25);
            // A family text with an instance item_code parameter that no type sets a value for,
            // written to a unique temp file.
            string file = Path.Combine(Path.GetTempPath(), "calvomex-tests-" + System.Guid.NewGuid() + ".rfa");
            File.WriteAllText(file, "Family\tOST_PipeFitting\tSpudPerpendicular\nParameter\titem_code\tText\tInstance\n" +
                "Connector\t1\t0,0,0\t-1,0,0\t0.08\nConnector\t2\t0.1,0,0\t1,0,0\t0.04\nType\tStandard\n");
            using (var t = new Transaction(doc, "takeoff"))
            {
                t.Start();
                doc.LoadFamily(file, out Family tee);
                // Inserted at index 0, so this family comes ahead of the template tee among the
                // junction rules.
                type.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Junctions, new RoutingPreferenceRule(tee.GetFamilySymbolIds().First(), ""), 0);
                var settings = new OutletTeeSettings { OutletType = OutletTeeMode.MechTee };
                // The take-off is made from the branch's connector 0 onto the main at the main's
                // own diameter.
                FamilyInstance takeoff = exporter.CreateTakeOff(doc, branch.ConnectorManager.Lookup(0), main, main.Diameter, settings, false, out bool itemFound);
                Assert.Contains(main, Neighbours(Assert.IsType<FamilyInstance>(takeoff)));
                // The fitting is still placed, but itemFound reports that no item code was found.
                Assert.False(itemFound);
                // Rolled back, so the loaded family and the routing rule do not outlast the test;
                // the temp file is removed after.
                t.RollBack();
            }
            File.Delete(file);
        }

        [Fact]
        public void ArmUp90RisesFromAnOletOnThePipeAndRunsToThePickedPoint()
        {
            Pipe main = NewPipe(new XYZ(0, 0, 0), new XYZ(10, 0, 0), 50);
            // The nominal diameters come keyed by their size text, and the value under "20" is
            // what the settings take as SelectedDiameter.
            exporter.PipeTypeGetNominalDiameters(doc, main, true, out Dictionary<string, double> diameters, out _, out _);
            var settings = new OutletTeeSettings { OutletType = OutletTeeMode.WeldedOlet, Direction = OutletDirection.Up90, SelectedDiameter = diameters["20"] };
            // The point is queued before PickPointBesidePipeFromTop, which reads it and reports
            // through vert whether the main counts as vertical; for this horizontal main it should
            // be false.
            uidoc.Selection.EnqueuePoint(new XYZ(4, 3, 0));

            XYZ point = exporter.PickPointBesidePipeFromTop(main, "armover_pickpoint", out bool vert);
            Assert.True(exporter.TeeOutletPipe(main, point, vert, settings, out string error), error);

            // Of the fittings only one is a spud (olet); it must be joined to the main and sit
            // within 0.1 ft of (4,0,0), below the picked point.
            FamilyInstance olet = Fittings().Single(f => ((MechanicalFitting)f.MEPModel).PartType == PartType.SpudPerpendicular);
            Assert.Contains(main, Neighbours(olet));
            Assert.True(((LocationPoint)olet.Location).Point.IsAlmostEqualTo(new XYZ(4, 0, 0), 0.1));
            Pipe riser = Neighbours(olet).OfType<Pipe>().Single(p => p.Id != main.Id);
            Line up = (Line)((LocationCurve)riser.Location).Curve;
            // The riser's direction is negated when its start lies above its end, so the check
            // holds for either drawing order: it must point straight up.
            Assert.True((up.GetEndPoint(0).Z > up.GetEndPoint(1).Z ? up.Direction.Negate() : up.Direction).IsAlmostEqualTo(XYZ.BasisZ));
            // Walking the connections: the olet leads to the riser, the riser to an elbow other
            // than the olet, and the elbow to the arm.
            FamilyInstance elbow = Neighbours(riser).OfType<FamilyInstance>().Single(f => f.Id != olet.Id);
            Pipe arm = Neighbours(elbow).OfType<Pipe>().Single(p => p.Id != riser.Id);
            XYZ end = ((LocationCurve)arm.Location).Curve.GetEndPoint(0);
            Assert.True(end.IsAlmostEqualTo(new XYZ(4, 3, 20.0 / 12)), "the arm ends at the picked point, at the height of the 20-inch riser it is drawn from");
            // Riser and arm both take the selected 20 mm size, compared in feet to six decimals.
            Assert.All(new[] { riser, arm }, p => Assert.Equal(20 / 304.8, p.Diameter, 6));
            Assert.Equal(PreferredJunctionType.Tee, type.RoutingPreferenceManager.PreferredJunctionType);
            // After the arm is drawn the routing is back to a Tee preference with only the
            // template tee as a junction rule.
            Assert.Equal(1, type.RoutingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions));
        }

        [Fact]
        public void APipeIsVerticalForTheArmOnlyWhenItRunsStraightUpOrDown()
        {
            // Pipes from the origin straight up, straight down, and to (5,0,-1), which falls 1 ft
            // over 5 ft; only the first two count as vertical.
            foreach (var (end, vertical) in new[] { (new XYZ(0, 0, 5), true), (new XYZ(0, 0, -5), true), (new XYZ(5, 0, -1), false) })
            {
                Pipe pipe = NewPipe(XYZ.Zero, end, 50);
                // One point is queued per pipe because each call reads one.
                uidoc.Selection.EnqueuePoint(new XYZ(2, 3, 0));
                exporter.PickPointBesidePipeFromTop(pipe, "armover_pickpoint", out bool vert);
                Assert.Equal(vertical, vert);
            }
        }

        [Fact]
        public void SpudRoutingPutsTheOutletFirstAsTapAndItsUndoRestoresTheRouting()
        {
            RoutingPreferenceManager routing = type.RoutingPreferenceManager;
            var settings = new OutletTeeSettings { OutletType = OutletTeeMode.WeldedOlet };
            // The outlet family LoadTeeOutletFamily gives for a welded olet must have the
            // spud-perpendicular part type.
            FamilySymbol olet = exporter.LoadTeeOutletFamily(doc, type, settings);
            Assert.Equal((int)PartType.SpudPerpendicular, olet.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE).AsInteger());

            // The switch to spud routing starts from Tee, makes Tap the preference with the olet
            // as the first junction rule, and reports through both flags what it added.
            Assert.True(exporter.changeAutoRoutingToSpud(type, olet, routing, PreferredJunctionType.Tee, out bool removeSpud, out bool removeOutlet, out _));
            Assert.Equal(PreferredJunctionType.Tap, routing.PreferredJunctionType);
            Assert.Equal(olet.Id, routing.GetRule(RoutingPreferenceRuleGroupType.Junctions, 0).MEPPartId);
            Assert.True(removeSpud && removeOutlet);

            // Passing back the original preference and both flags must restore Tee and leave one
            // junction rule that is not the olet.
            Assert.True(exporter.changeAutoRoutingFromSpud(type, olet, routing, PreferredJunctionType.Tee, removeSpud, removeOutlet, out _));
            Assert.Equal(PreferredJunctionType.Tee, routing.PreferredJunctionType);
            Assert.Equal(1, routing.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions));
            Assert.NotEqual(olet.Id, routing.GetRule(RoutingPreferenceRuleGroupType.Junctions, 0).MEPPartId);
        }

        [Fact]
        public void SplitPipeAtPointLeavesTwoPipesMeetingThereAndKeepsTheOuterConnections()
        {
            Pipe main = NewPipe(new XYZ(0, 0, 0), new XYZ(10, 0, 0), 32);
            // A riser from the main's far end, so after the split the outer piece still has a
            // joint to check.
            Pipe riser = NewPipe(new XYZ(10, 0, 0), new XYZ(10, 0, 5), 32);
            using (var t = new Transaction(doc, "split"))
            {
                t.Start();
                FamilyInstance elbow = doc.Create.NewElbowFitting(main.ConnectorManager.Lookup(1), riser.ConnectorManager.Lookup(0));
                // The length is read before the split, because main is no longer a valid element
                // afterwards.
                double length = main.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();
                Assert.True(exporter.SplitPipeAtPoint(doc, main, new XYZ(4, 0, 0), out Pipe a, out Pipe b, out Connector ca, out Connector cb));
                t.Commit();

                Assert.False(main.IsValidObject);
                // Both connectors SplitPipeAtPoint returns sit at the split point and are left
                // unconnected for the caller to join.
                Assert.True(ca.Origin.IsAlmostEqualTo(new XYZ(4, 0, 0)) && cb.Origin.IsAlmostEqualTo(new XYZ(4, 0, 0)));
                // The two pieces add up to the original length, so the split adds or removes no
                // pipe.
                Assert.Equal(length, a.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble() + b.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble(), 6);
                Assert.All(new[] { a, b }, p => Assert.Equal(32 / 304.8, p.Diameter, 6));
                // b, the piece toward (10,0,0), keeps the elbow joint the main had there.
                Assert.Contains(elbow, Neighbours(b));
                Assert.False(ca.IsConnected || cb.IsConnected);
            }
        }
    }
}
