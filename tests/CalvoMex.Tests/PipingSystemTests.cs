using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using CalvoMex.Data;
using Xunit;
using static CalvoMex.Tests.Model;

namespace CalvoMex.Tests
{
    /// <summary>Set piping system on two pipes meeting end to end, connected directly: a union joins them within a brand serie, a transition between two.</summary>
    public class PipingSystemTests
    {
        // A union whose Content_filter gives its pipe type the brand serie (PipeTypeRoutingCatalogusSettings reads the Unions rules).
        private const string UnionFamily = "Family\tOST_PipeFitting\tUnion\nParameter\tContent_filter\tText\tType\n" +
            "Connector\t1\t-0.05,0,0\t-1,0,0\t0.03\n" + "Connector\t2\t0.05,0,0\t1,0,0\t0.03\nType\tStandard\nValue\tContent_filter\tPG:fitting;BS:";

        [Theory]
        [InlineData("vsh-xpress-carbon", PartType.Union, "BS:vsh-xpress-carbon;")]
        [InlineData("generic-threaded", PartType.Transition, "IG:XC60;")]
        public void PipesMeetingDirectlyGetAUnionWithinASerieAndATransitionBetweenSeries(string serie, PartType part, string contentFilter)
        {
            var m = new Model();
            Pipe a = m.Pipe(XYZ.Zero, new XYZ(5, 0, 0)), b = m.Pipe(new XYZ(5, 0, 0), new XYZ(10, 0, 0));
            m.Change(() =>
            {
                // Distinct leaves one type when both pipes share the serie, which calls for a
                // union; otherwise there are two types and a transition.
                var types = new[] { "vsh-xpress-carbon", serie }.Distinct().ToDictionary(s => s, s =>
                {
                    var type = (PipeType)a.PipeType.Duplicate(s);
                    // Index 0 makes this union the first Unions rule, the one the serie is read
                    // from.
                    type.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Unions, new RoutingPreferenceRule(m.Load(s, UnionFamily + s + ";\n"), ""), 0);
                    return type;
                });
                a.PipeType = types["vsh-xpress-carbon"];
                b.PipeType = types[serie];
                // The pipes are joined directly, with no fitting, so the command has to put one
                // in.
                End(a, 1).ConnectTo(End(b, 0));
            });
            // the XC60 adapter as the catalogue generates it (LoadfamilyFromForm generates below a progress bar, a WPF window, which does not run here)
            Generate(new CatalogusSettings(CatalogusMode.CatalogusPlace, "fitting") { BrandserieKey = "vsh-xpress-carbon", selectedItemGroupObjectID = "ig:XC60:main" });

            m.UIDoc.Selection.EnqueuePicks(new[] { a.Id, b.Id });
            string message = "";
            Assert.Equal(Result.Succeeded, new Set_Piping_system().Execute(m.CommandData, ref message, new ElementSet()));

            // Exactly one fitting may join both pipes.
            FamilyInstance joint = Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>(), f => Joint(f, a) != null && Joint(f, b) != null);
            Assert.Equal(part, ((MechanicalFitting)joint.MEPModel).PartType);
            Assert.Contains(contentFilter, joint.Symbol.LookupParameter("Content_filter").AsString());
            // The direct connection is replaced by the fitting.
            Assert.False(End(a, 1).IsConnectedTo(End(b, 0)));
        }
    }
}
