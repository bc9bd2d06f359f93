/*
 * Builds a metric project with one pipe from the origin to (10,0,0) feet and checks that
 * NearestConnector and FarthestConnector pick its two ends by their distance to a point.
 */
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CalvoMex.Tools;
using Xunit;

namespace CalvoMex.Tests
{
    public class ConnectorTests
    {
        [Fact]
        public void NearestConnectorPicksTheEndOfThePipeNearestAPoint()
        {
            Document doc = new Application().NewProjectDocument(UnitSystem.Metric);
            // Each of these takes the first piping system type, pipe type and level the new
            // project holds.
            ElementId system = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
            ElementId type = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).FirstElementId();
            ElementId level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
            Pipe pipe;
            using (var t = new Transaction(doc, "pipe"))
            {
                t.Start();
                pipe = Pipe.Create(doc, system, type, level, new XYZ(0, 0, 0), new XYZ(10, 0, 0));
                t.Commit();
            }

            Connector[] ends = pipe.GetConnectorArray();
            Assert.Equal(2, ends.Length);
            // From (8,1,0) the end at (10,0,0) is √5 ≈ 2.24 ft away and the origin √65 ≈ 8.06 ft,
            // so the nearest is (10,0,0) and the farthest the origin.
            Assert.True(ends.NearestConnector(new XYZ(8, 1, 0)).Origin.IsAlmostEqualTo(new XYZ(10, 0, 0)));
            Assert.True(ends.FarthestConnector(new XYZ(8, 1, 0)).Origin.IsAlmostEqualTo(XYZ.Zero));
        }
    }
}
