/*
 * Runs the Disconnect and Remove_pipe commands and RevitImport's rotate, cut, split and
 * minimal-length code on small models built by Model. Most tests start from Model.Run: three pipes
 * turning at two elbows whose connectors sit 0.1 ft from each corner. Command tests queue picks on
 * the UI selection and call Execute with Model's command data. The other tests call RevitImport
 * methods with an explicit document or pipe and check connections, lengths and endpoints in feet.
 * Model also sets the shared globals, so each test builds its own Model.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using CalvoMex.BLogic;
using CalvoMex.Data;
using Xunit;
using static CalvoMex.Tests.Model;

namespace CalvoMex.Tests
{
    /// <summary>Disconnect, Remove pipe, Rotate pipe and Cut pipe on a small model, through the code the commands call.</summary>
    public class PipeEditingTests
    {
        /// <summary>
        /// Feet per millimetre, Revit's internal length unit: 40 * Mm ≈ 0.131 ft.
        /// </summary>
        private const double Mm = 1 / 304.8;
        private static XYZ P(double x, double y, double z = 0) => new XYZ(x, y, z);
        private static double Length(Pipe pipe) => pipe.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();

        [Fact]
        public void DisconnectBreaksTheConnectionNearestEachPickUntilEsc()
        {
            // Two picks are queued, and the command breaks the joint nearest each of them.
            var m = new Model();
            var (pipes, elbows) = m.Run();
            // The first elbow's joints sit at (4.9,0) with pipe 0 and at (5,0.1) with pipe 1; the
            // pick is on the first, about 0.14 ft from the second.
            m.UIDoc.Selection.EnqueuePick(elbows[0].Id, P(4.9, 0));    // the first elbow, at its joint with the first pipe
            m.UIDoc.Selection.EnqueuePick(pipes[2].Id, P(5.5, 5));     // the last pipe, at its joint with the second elbow
            string message = "";

            Assert.Equal(Result.Succeeded, new Disconnect().Execute(m.CommandData, ref message, new ElementSet()));

            Assert.False(End(pipes[0], 1).IsConnected);
            Assert.False(End(pipes[2], 0).IsConnected);
            // Only the two picked joints break: both elbows stay joined to the middle pipe.
            Assert.NotNull(Joint(elbows[0], pipes[1]));
            Assert.NotNull(Joint(elbows[1], pipes[1]));
        }

        [Fact]
        public void GetConnectedElementsFindsTheJointAtAPickAndDisconnectElementsBreaksIt()
        {
            var m = new Model();
            var (pipes, elbows) = m.Run();
            var import = new RevitImport(AlgoliaDataConnect.AlgoliaDb);

            // The pick at (5,0.5) lies near the middle pipe's start, so the joint found is that
            // pipe's connector 0 against the first elbow.
            Assert.True(import.GetConnectedElements(m.Doc, pipes[1], P(5, 0.5), -1, out SmartConnection mine, out SmartConnection other));
            Assert.Same(End(pipes[1], 0), mine.connElem);
            Assert.Same(Joint(elbows[0], pipes[1]), other.connElem);
            Assert.Same(elbows[0], other.elem);
            Assert.Equal((0, 2), (mine.conIdElem, other.conIdElem));    // the pipe's end, the elbow's second connection

            // DisconnectElements breaks the joint, and neither connector stays connected
            // afterwards.
            Assert.True(import.DisconnectElements(m.Doc, mine.connElem, other.connElem));
            Assert.False(mine.connElem.IsConnected);
            Assert.False(other.connElem.IsConnected);

            // a pipe accessory without connectors has no joint
            FamilyInstance plain = null;
            m.Change(() =>
            {
                var symbol = (FamilySymbol)m.Doc.GetElement(m.Load("Plain", "Family\tOST_PipeAccessory\tUndefined\nType\tStandard\n"));
                // A family type must be activated before NewFamilyInstance can place it.
                symbol.Activate();
                plain = m.Doc.Create.NewFamilyInstance(P(2, 2), symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            });
            // With no connectors there is nothing to find at the pick, so GetConnectedElements
            // returns false.
            Assert.False(import.GetConnectedElements(m.Doc, plain, P(2, 2), -1, out _, out _));
        }

        [Fact]
        public void RemovePipeDeletesAnEndPipeAndShortensAPipeBetweenTwoElbowsToItsMinimalLength()
        {
            var m = new Model();
            var (pipes, elbows) = m.Run();
            string message = "";

            m.UIDoc.Selection.EnqueuePick(pipes[0].Id, P(1, 0));
            // Pipe 0 has a free end, so removing it deletes the pipe and leaves the first elbow's
            // connector 1 unconnected.
            Assert.Equal(Result.Succeeded, new Remove_pipe().Execute(m.CommandData, ref message, new ElementSet()));
            Assert.False(pipes[0].IsValidObject);
            Assert.False(elbows[0].MEPModel.ConnectorManager.Lookup(1).IsConnected);

            // Elbows without connection codes cannot join each other: the pipe keeps the brand series' minimal length (40 mm at 15 mm)
            // and the elbow at the picked end is drawn up to it, the next pipe following.
            m.UIDoc.Selection.EnqueuePick(pipes[1].Id, P(5, 4));
            Assert.Equal(Result.Succeeded, new Remove_pipe().Execute(m.CommandData, ref message, new ElementSet()));
            // 40 mm in feet, compared to nine decimals.
            Assert.Equal(40 * Mm, Length(pipes[1]), 9);
            Assert.True(Joint(elbows[1], pipes[1]).Origin.IsAlmostEqualTo(Point(pipes[1], 1)));
            Assert.True(Joint(elbows[1], pipes[2]).Origin.IsAlmostEqualTo(Point(pipes[2], 0)));
            // The last pipe's start follows the elbow while its far end stays at (10,5).
            Assert.True(Point(pipes[2], 1).IsAlmostEqualTo(P(10, 5)));
        }

        [Fact]
        public void RemovePipeBetweenPressElbowsWhoseTubeEndTypeHasNoItemCodeShortensThePipeAndKeepsTheElbows()
        {
            // An elbow family with a Press and a Tube end type, differing in their connection code
            // values.
            const string press = "Family\tOST_PipeFitting\tElbow\nParameter\tETIM\tText\tType\nParameter\tContent_etim_connection\tText\tType\n" +
                "Parameter\tEV_Connector1\tText\tInstance\nParameter\tEV_Connector2\tText\tInstance\n" +
                "Connector\t1\t0.1,0,0\t1,0,0\t0.03\t-\tPrimary\nConnector\t2\t0,0.1,0\t0,1,0\t0.03\t-\tSecondary\n" +
                "Type\tPress\nValue\tETIM\tEC003024\nValue\tContent_etim_connection\tEV020067;EV020067\nValue\tEV_Connector1\tEV020067\nValue\tEV_Connector2\tEV020067\n" +
                "Type\tTube end\nValue\tETIM\tEC003024\nValue\tContent_etim_connection\tEV020287;EV020067\nValue\tEV_Connector1\tEV020287\nValue\tEV_Connector2\tEV020067\n";
            var m = new Model();
            // Inserted at index 0 of the elbow rules, so Run joins its pipes with the press
            // elbows.
            m.Change(() => ((PipeType)m.Doc.GetElement(new FilteredElementCollector(m.Doc).OfClass(typeof(PipeType)).FirstElementId())).RoutingPreferenceManager
                .AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(m.Load("Press", press), ""), 0));
            var (pipes, elbows) = m.Run();
            ElementId pressType = elbows[0].Symbol.Id;
            string message = "";

            // the family's other type has a tube end but no item code to tell whether it can be had: it is not swapped in
            m.UIDoc.Selection.EnqueuePick(pipes[1].Id, P(5, 4));
            // Run on a worker task and given 20 s, so a command that never returns fails the test
            // instead of hanging the run.
            var run = System.Threading.Tasks.Task.Run(() => new Remove_pipe().Execute(m.CommandData, ref message, new ElementSet()));
            Assert.True(run.Wait(20000), "Remove pipe does not finish");
            Assert.Equal(Result.Succeeded, run.Result);
            Assert.All(elbows, e => Assert.Equal(pressType, e.Symbol.Id));
            // The pipe is shortened to 45 mm, the three-outer-diameter length also asserted in
            // MinimalPipeLengthComesFromTheBrandSeriesOfTheFittingsElseThreeOuterDiameters.
            Assert.Equal(45 * Mm, Length(pipes[1]), 9);
        }

        [Fact]
        public void RotatePipeLowTurnsTheElementsUpwardsAboutTheAxisPipeAndRollBackPutsThemBack()
        {
            var m = new Model();
            var (pipes, elbows) = m.Run();
            var import = new RevitImport(AlgoliaDataConnect.AlgoliaDb);
            // The second elbow and the last pipe are turned about the middle pipe.
            var ids = new List<ElementId> { elbows[1].Id, pipes[2].Id };

            using (var t = new Transaction(m.Doc, "Rotate pipe"))
            {
                t.Start();
                Assert.True(import.RotatePipeLow(90, ids, pipes[1], out _));
                // After a 90° turn the last pipe, which ran along X from (5.1,5), stands vertical
                // from 0.1 ft above the corner up to z = 5.
                Assert.True(Point(pipes[2], 1).IsAlmostEqualTo(P(5, 5, 5)));
                Assert.True(Point(pipes[2], 0).IsAlmostEqualTo(P(5, 5, 0.1)));
                Assert.True(Joint(elbows[1], pipes[2]).Origin.IsAlmostEqualTo(Point(pipes[2], 0)));
                Assert.True(Joint(elbows[1], pipes[1]).Origin.IsAlmostEqualTo(Point(pipes[1], 1)));
                // Rolled back inside the test, so what follows shows the rotation leaves nothing
                // behind.
                t.RollBack();
            }

            // The last pipe is back on its original line, starting 0.1 ft past the elbow's centre
            // at (5,5).
            Assert.True(Point(pipes[2], 0).IsAlmostEqualTo(P(5.1, 5)));
            Assert.True(Point(pipes[2], 1).IsAlmostEqualTo(P(10, 5)));
            Assert.True(Joint(elbows[1], pipes[2]).Origin.IsAlmostEqualTo(P(5.1, 5)));
        }

        [Fact]
        public void CutPipeCutsATenMetrePipeIntoThreeMetrePiecesJoinedByCouplings()
        {
            var m = new Model();
            Pipe pipe = m.Pipe(XYZ.Zero, P(10000 * Mm, 0));

            // Asks for 3 m pieces, with the pick at (1,0) on the pipe.
            Assert.True(new RevitImport(AlgoliaDataConnect.AlgoliaDb).CutPipe(3, pipe, P(1, 0), CutPipeMode.CutInPieces, out string error), error);

            Assert.False(pipe.IsValidObject);
            var pieces = new FilteredElementCollector(m.Doc).OfClass(typeof(Pipe)).Cast<Pipe>().OrderBy(p => Point(p, 0).X).ToList();
            var couplings = new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            // Pieces are ordered by their start X; the first three must each be 3000 mm to six
            // decimals.
            Assert.Equal(new[] { 3000.0, 3000.0, 3000.0 }, pieces.Take(3).Select(p => System.Math.Round(Length(p) / Mm, 6)));
            Assert.Equal(3, couplings.Count);
            for (int i = 0; i < 3; i++)
                Assert.True(Joint(couplings[i], pieces[i]) != null && Joint(couplings[i], pieces[i + 1]) != null);
            Assert.Equal(4, pieces.Count);
            // 10000 mm less 3 × 3000 mm leaves 1000 mm ≈ 3.281 ft, and the three 0.1 ft couplings
            // take 0.3 ft of that, leaving ≈ 2.981 ft.
            Assert.Equal(1000 * Mm - 3 * CouplingLength, Length(pieces[3]), 9);   // the rest: what three pieces and couplings leave of the 10 m
            // The cut pieces still span the original pipe, from the origin to 10 m along X.
            Assert.True(Point(pieces[0], 0).IsAlmostEqualTo(XYZ.Zero));
            Assert.True(Point(pieces[3], 1).IsAlmostEqualTo(P(10000 * Mm, 0)));
        }

        [Fact]
        public void MinimalPipeLengthComesFromTheBrandSeriesOfTheFittingsElseThreeOuterDiameters()
        {
            var m = new Model();
            var (pipes, elbows) = m.Run();
            var import = new RevitImport(AlgoliaDataConnect.AlgoliaDb);

            // With both elbow joints given, the length comes from the elbows' brand series: 40 mm.
            Assert.Equal(40 * Mm, import.GetMinimalPipeLength(pipes[1], Joint(elbows[0], pipes[1]), Joint(elbows[1], pipes[1])), 9);
            Assert.Equal(45 * Mm, import.GetMinimalPipeLength(pipes[1], null, null), 9);   // 3 × 15 mm
            Assert.Equal(45 * Mm, RALRETIAClassBrandSeries.FindBrandSeriePipesMinLength("vsh-xpress-carbon", 16 * Mm), 9);
            // At 35 mm the series lookup returns -1, while the fitting lookup at that size returns
            // 0.
            Assert.Equal(-1, RALRETIAClassBrandSeries.FindBrandSeriePipesMinLength("vsh-xpress-carbon", 35 * Mm));
            Assert.Equal(0, import.GetMinimalPipeLengthFromFitting(elbows[0], 35 * Mm));
        }

        [Fact]
        public void CutAtPointSplitsThePipeWithACouplingAtThePointAndKeepsItsConnections()
        {
            var m = new Model();
            var (pipes, elbows) = m.Run();

            // The last pipe runs from (5.1,5) to (10,5), 4.9 ft, and is cut at (6.1,5).
            Assert.True(new RevitImport(AlgoliaDataConnect.AlgoliaDb).CutPipe(0, pipes[2], P(6.1, 5), CutPipeMode.CutAtPoint, out string error), error);

            Assert.False(pipes[2].IsValidObject);
            var pieces = new FilteredElementCollector(m.Doc).OfClass(typeof(Pipe)).Cast<Pipe>().Where(p => p.Id != pipes[0].Id && p.Id != pipes[1].Id).OrderBy(p => Point(p, 0).X).ToList();
            Assert.Equal(2, pieces.Count);
            Assert.Equal(1.0, Length(pieces[0]), 9);                       // from the elbow to the point
            Assert.True(Point(pieces[1], 1).IsAlmostEqualTo(P(10, 5)));
            // The far piece keeps what remains after the 1.0 ft piece and the 0.1 ft coupling: 4.9
            // − 1.0 − 0.1 = 3.8 ft.
            Assert.Equal(4.9 - 1.0 - CouplingLength, Length(pieces[1]), 9);
            Assert.NotNull(Joint(elbows[1], pieces[0]));
            // The only family instance besides the two elbows is the new coupling, and it must
            // join both pieces.
            var coupling = new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single(f => f.Id != elbows[0].Id && f.Id != elbows[1].Id);
            Assert.True(Joint(coupling, pieces[0]) != null && Joint(coupling, pieces[1]) != null);
        }
    }
}
