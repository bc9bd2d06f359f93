/*
 * Tests for the pipe-type wizard and for pipe-type changing in RevitImport, run in the active
 * document of the project that Model.Project() provides. PipeWizard replays what the wizard does
 * after its dialog. It reads the diameters of the chosen pipe type and runs every brand serie of
 * the connection series through ExportBrandConnDefault twice, first counting and then creating
 * families, while collecting minimum and maximum diameters. It then calls CreatePipeType, which
 * hands the new PipeType back through an out slot. Lengths come back from Revit in feet and are
 * converted with MM. Several tests change shared static catalogue data or the metric flag and put
 * it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
    public class PipeTypeTests
    {
        /// <summary>
        /// Millimetres per foot. Revit stores lengths in feet, so 20 mm is set as 20 / MM ≈ 0.0656
        /// ft and a length is read back in mm as value * MM.
        /// </summary>
        private const double MM = 304.8;
        private readonly Document doc;
        private readonly RevitImport exporter;

        public PipeTypeTests()
        {
            // xUnit builds a new instance for every test, so this runs before each one; all tests
            // share the document of the same project.
            doc = Model.Project().Application.ActiveUIDocument.Document;
            // The exporter under test reads its catalogue through the shared database connection.
            exporter = new RevitImport(AlgoliaDataConnect.AlgoliaDb);
        }

        /// <summary>
        /// Finds a RevitImport method whether it is public or not and invokes it on the exporter.
        /// Invoke writes ref and out results back into the args array, which PipeWizard relies on
        /// to read results such as the created type from create[6].
        /// </summary>
        private object Call(string method, params object[] args) =>
            typeof(RevitImport).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(exporter, args);

        /// <summary>The pipe wizard after its dialog: ExportBrandPipeTypeInternal without its progress bar (a WPF window).</summary>
        private PipeType PipeWizard(string application = "Heating")
        {
            // what FormWPFPipeConn sets for the shipped EU catalogue, with "only standard fittings" unticked
            var s = new PipeConnSettings { SelectedApplication = application, SelectedApproval = "-", SelectedMaterial = "Carbon steel", SelectedPipeType = "EN10217-series-1", SelectedConnseries = "vsh-xpress-carbon", OnlyStandardFittings = false };
            // Connection data for the pipe type and connection series; the dictionary lookups
            // throw if the catalogue lacks either key.
            var conn = RALRETIAClassPipeConnection.RALRETIA_ClassPipeConnDictionary[s.SelectedPipeType][s.SelectedConnseries];
            // The third element is read back from args below rather than repeated, so the diameter
            // filter uses the same value that was passed to GetPipeDiameters.
            var args = new object[] { s.SelectedPipeType, conn.PipeSerieInfo.PipeTypeForFittings, false };
            // The pipe type's diameter map; it becomes the outer-diameter filter of every serie
            // below.
            var diameters = (Dictionary<string, string>)Call("GetPipeDiameters", args);
            // Both maps are passed by ref to every ExportBrandConnDefault call, so they collect
            // results across all series and both passes before CreatePipeType turns them into size
            // ranges.
            var minDiam = new Dictionary<string, string>();
            var maxDiam = new Dictionary<string, string>();
            // One counter runs across both passes and all series; it is passed by ref and also by
            // value as the start value of each call.
            int index = 0;
            // The nested foreach runs every serie once per mode: CountNumber first gives the
            // progress bar its total, then CreateFamily creates the families.
            foreach (var mode in new[] { RevitImport.FamilyCreateMode.CountNumber, RevitImport.FamilyCreateMode.CreateFamily }) // count for the progress bar, then create
            foreach (var serie in conn.BrandSerieInfo)
            {
                // Each serie starts from a copy of its own ItemFilter, which then gets the chosen
                // application and the diameter filter.
                var filter = new RALRETIAClassItemFilter();
                filter.CopyFilter(serie.Value.ItemFilter);
                filter.SetApplication(s.SelectedApplication);
                filter.SetOuterDiameterFilter(diameters, (bool)args[2]);
                // Catalogue settings for placing fittings of this serie, carrying the serie key
                // and the chosen application and approval.
                var cat = new CatalogusSettings(CatalogusMode.CatalogusPlace, "fitting") { BrandserieKey = serie.Key, selectedApplication = s.SelectedApplication, selectedApproval = s.SelectedApproval };
                exporter.ExportBrandConnDefault(cat, serie.Value.ItemCollection, filter, ref minDiam, ref maxDiam, ref index, index, mode);
            }
            // The order matches CreatePipeType's parameters; the null at index 6 is the out slot
            // that receives the created PipeType.
            var create = new object[] { "fitting", s.SelectedApplication, s.SelectedApproval, s.SelectedConnseries, s.SelectedPipeType, s.OnlyStandardFittings, null, minDiam, maxDiam };
            Call("CreatePipeType", create);
            // The value Invoke wrote into the out slot. It stays null if no type came back, which
            // the first test checks with NotNull.
            return (PipeType)create[6];
        }

        [Fact]
        public void PipeWizardCreatesThePipeTypeWithSizesAndARulePerFittingPointingAtGeneratedFamilies()
        {
            // Running Heating first means the Cooling run meets fitting type names that already
            // exist. The asserts then check that the rules point at the Cooling families and not
            // at the Heating ones.
            PipeWizard("Heating");
            PipeType type = PipeWizard("Cooling"); // same fitting type names, other families

            Assert.NotNull(type);
            RoutingPreferenceManager rpm = type.RoutingPreferenceManager;
            // The first Segments rule holds the pipe segment that the wizard created.
            var segment = (Segment)doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, 0).MEPPartId);
            // Sizes come back in feet; for example 0.04921 ft * MM rounds to 15.0 mm.
            Assert.Equal(new[] { 15.0, 20, 25 }, segment.GetSizes().Select(z => Math.Round(z.NominalDiameter * MM, 1)));
            // Outer diameters differ from the nominals: DN20 is 22 mm and DN25 is 28 mm in this
            // pipe series.
            Assert.Equal(new[] { 15.0, 22, 28 }, segment.GetSizes().Select(z => Math.Round(z.OuterDiameter * MM, 1)));
            foreach (var group in new[] { RoutingPreferenceRuleGroupType.Elbows, RoutingPreferenceRuleGroupType.Junctions, RoutingPreferenceRuleGroupType.Transitions, RoutingPreferenceRuleGroupType.Unions })
            {
                // Assert.Single fails unless the group has exactly one rule, and returns that
                // rule.
                RoutingPreferenceRule rule = Assert.Single(Enumerable.Range(0, rpm.GetNumberOfRules(group)).Select(i => rpm.GetRule(group, i)));
                var symbol = Assert.IsType<FamilySymbol>(doc.GetElement(rule.MEPPartId));
                // A generated family is recognised by the prefix of its Content_template
                // parameter.
                Assert.StartsWith("LANDELIA", symbol.LookupParameter("Content_template").AsString());
                // The AL: entry of Content_filter tells the Cooling family apart from the Heating
                // family made by the first run.
                Assert.Contains("AL:Cooling;", symbol.LookupParameter("Content_filter").AsString());
                // The first criterion is the primary size range; its 15 and 25 mm bounds are the
                // smallest and largest nominal sizes of the segment.
                var size = (PrimarySizeCriterion)rule.GetCriterion(0);
                Assert.Equal(15, Math.Round(size.MinimumSize * MM));
                Assert.Equal(25, Math.Round(size.MaximumSize * MM));
            }
        }

        /// <summary>The wizard in an imperial project for a pipe type in mm: the fittings' DN15..DN25 are 1/2"..1", whether or not the elbows' rule combines its item groups.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PipeWizardInAnImperialProjectGivesTheFittingsInchRanges(bool elbowsCombined)
        {
            // Shared static catalogue data: the routing groups of the standard elbow item group of
            // this connection series.
            List<RALRETIAClassItemGroups.RoutingGroup> elbowRules = RALRETIAClassItemGroups.RALRETIA_ClassItemGroupsPipingSystem["vsh-xpress-carbon"]["Elbow standard"].RoutingGroups;
            RALRETIAClassItemGroups.RoutingGroup shipped = elbowRules[0];
            // The value is changed and then written back into the list, and shipped is what the
            // finally block puts back, so later tests see the catalogue unchanged.
            RALRETIAClassItemGroups.RoutingGroup elbows = shipped;
            elbows.Combined = elbowsCombined;
            elbowRules[0] = elbows;
            // Both the document's display units and the add-in's metric flag are switched, because
            // CreateCriterion depends on MyGlobals.rvt_Metric.
            doc.DisplayUnitSystem = DisplayUnit.IMPERIAL;
            MyGlobals.rvt_Metric = false;
            try
            {
                RoutingPreferenceManager rpm = PipeWizard().RoutingPreferenceManager;
                // Every rule of every fitting group must span 0.5 to 1 inch. Multiplying feet by
                // 12 gives inches, so DN15..DN25 must become 1/2"..1" and not 15..25 mm converted
                // to inches.
                foreach (var group in new[] { RoutingPreferenceRuleGroupType.Elbows, RoutingPreferenceRuleGroupType.Junctions, RoutingPreferenceRuleGroupType.Transitions, RoutingPreferenceRuleGroupType.Unions })
                    Assert.All(Enumerable.Range(0, rpm.GetNumberOfRules(group)).Select(i => (PrimarySizeCriterion)rpm.GetRule(group, i).GetCriterion(0)),
                        size => Assert.Equal((0.5, 1.0), (Math.Round(size.MinimumSize * 12, 6), Math.Round(size.MaximumSize * 12, 6))));
            }
            finally
            {
                // Later tests expect metric mode, so the flag is reset even if an assertion fails.
                MyGlobals.rvt_Metric = true;
                elbowRules[0] = shipped;
            }
        }

        [Fact]
        public void PipeWizardLeavesOutOnlyThePipeSizeItCannotRead()
        {
            // Pipe data of the series, keyed by nominal size as a string.
            Dictionary<string, RALRETIAClassPipetype.PipeInfo> pipes = RALRETIAClassPipetype.RALRETIA_ClassPipetype["EN10217-series-1"].Pipes;
            RALRETIAClassPipetype.PipeInfo first = pipes["15"];
            // Replaces DN15 with an entry that keeps its outer diameter but has a wall thickness
            // that cannot be read as a number.
            pipes["15"] = new RALRETIAClassPipetype.PipeInfo { OuterDiameter = first.OuterDiameter, WallThickness = "n/a" };
            try
            {
                RoutingPreferenceManager rpm = PipeWizard().RoutingPreferenceManager;
                var segment = (Segment)doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, 0).MEPPartId);
                // Only DN20 and DN25 remain, so one unreadable entry does not stop the other
                // sizes.
                Assert.Equal(new[] { 20.0, 25 }, segment.GetSizes().Select(z => Math.Round(z.NominalDiameter * MM, 1)));
            }
            finally
            {
                // Restores the original entry for the other tests that use this static catalogue.
                pipes["15"] = first;
            }
        }

        [Fact]
        public void ChangePipeTypeMovesCopperPipesAndTheirElbowOntoTheWizardsType()
        {
            // Creates the company pipe type that GetLANDELIAPipeTypes must then return as its only
            // entry.
            PipeWizard();
            // FormWPFSelectPipeType offers the company pipe types: the wizard's type, mapped by nominal diameter
            PipeType type = exporter.GetPipeTypeByName(doc, Assert.Single(exporter.GetLANDELIAPipeTypes(doc).Keys));
            // The project type named Standard holds the copper pipes that will be moved.
            var copper = (PipeType)new FilteredElementCollector(doc).OfClass(typeof(PipeType)).First(t => t.Name == "Standard");
            Pipe a, b;
            FamilyInstance elbow;
            using (var t = new Transaction(doc, "copper pipes with an elbow"))
            {
                t.Start();
                // Loads an elbow family and makes it the Standard type's elbow rule, so that
                // NewElbowFitting has a family to place.
                doc.LoadFamily(System.IO.Path.Combine(MyGlobals.MyAssemblyResourcesPath, "Templates", "LANDELIA_Elbow.rfa"), out Family generic);
                copper.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(generic.GetFamilySymbolIds().First(), ""));
                ElementId system = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
                ElementId level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
                a = Pipe.Create(doc, system, copper.Id, level, XYZ.Zero, new XYZ(5, 0, 0));
                b = Pipe.Create(doc, system, copper.Id, level, new XYZ(5, 0, 0), new XYZ(5, 5, 0));
                // 20 mm in feet; the wizard's type has DN20, so nominal mapping keeps this size.
                a.Diameter = b.Diameter = 20 / MM;
                // Joins the two pipes' connectors at their shared point (5, 0, 0) with an elbow.
                elbow = doc.Create.NewElbowFitting(a.ConnectorManager.Lookup(1), b.ConnectorManager.Lookup(0));
                t.Commit();
            }

            // The pipes and the elbow are passed in separate lists and mapped by nominal diameter.
            exporter.ChangePipeTypeofSelection(doc, type.Id, type, MappingNominalMethod.Nominal, 0, false, new List<Element> { a, b }, new List<Element> { elbow }, new List<Element>());

            Assert.All(new[] { a, b }, p => { Assert.Equal(type.Id, p.PipeType.Id); Assert.Equal(20, Math.Round(p.Diameter * MM)); });
            // The elbow's new type must be the part of the first elbow rule of the wizard's type.
            Assert.Equal(type.RoutingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId, elbow.GetTypeId());
            // Changing the types must leave the elbow connected at both ends.
            Assert.True(elbow.MEPModel.ConnectorManager.Connectors.Cast<Connector>().All(c => c.IsConnected));
        }

        /// <summary>A copper DN50 pipe (54 x 1.2 mm) taken to a press type of 54 x 2, 66.7 and 76.1 mm (nominal 50, 60, 65): by inner diameter 66.7 is taken only with DN60→66, else 76.1.</summary>
        [Theory]
        [InlineData(MappingNominalMethod.Nominal, false, 50)]
        [InlineData(MappingNominalMethod.Inner, true, 60)]
        [InlineData(MappingNominalMethod.Inner, false, 65)]
        [InlineData(MappingNominalMethod.SelectDiameter, false, 60)]
        public void DiameterMappingByNominalInnerOrSelectedWithDN60To66(MappingNominalMethod mapping, bool dn60to66, double expected)
        {
            Pipe pipe;
            PipeType press;
            using (var t = new Transaction(doc, "press type and a copper pipe"))
            {
                t.Start();
                ElementId steel = Material.Create(doc, "Steel");
                // Tuples are (nominal, outer, inner) in mm, while MEPSize takes nominal, inner and
                // outer in feet, hence the Item1, Item3, Item2 order.
                var sizes = new[] { (50, 54, 50.0), (60, 66.7, 64.1), (65, 76.1, 72.1) }.Select(z => new MEPSize(z.Item1 / MM, z.Item3 / MM, z.Item2 / MM, true, true)).ToList();
                var segment = PipeSegment.Create(doc, steel, PipeScheduleType.Create(doc, "Press").Id, sizes);
                var copper = (PipeType)new FilteredElementCollector(doc).OfClass(typeof(PipeType)).First();
                // A copy of the first pipe type whose segment rule is replaced by the press
                // segment.
                press = (PipeType)copper.Duplicate("Press");
                press.RoutingPreferenceManager.RemoveRule(RoutingPreferenceRuleGroupType.Segments, 0);
                press.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, new RoutingPreferenceRule(segment.Id, ""));
                ElementId system = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
                ElementId level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
                pipe = Pipe.Create(doc, system, copper.Id, level, XYZ.Zero, new XYZ(5, 0, 0));
                pipe.Diameter = 50 / MM;
                // The copper pipe's inner diameter is 54 - 2 × 1.2 = 51.6 mm. Nominal mapping
                // keeps DN50. By inner diameter, DN50's 50 mm is too small, so the result is DN60
                // (64.1 mm) when the DN60 option is on and DN65 (72.1 mm) when it is off.
                // SelectDiameter gives the passed 60 mm.
                exporter.PipeFindCorrespondingInnerDiameter(doc, press, mapping, 60 / MM, dn60to66, pipe);
                t.Commit();
            }
            Assert.Equal(press.Id, pipe.PipeType.Id);
            Assert.Equal(expected, Math.Round(pipe.Diameter * MM, 1));
        }

        /// <summary>A press type whose two segment rules share DN65: each size is offered once and a DN50 copper pipe maps by inner diameter to DN65.</summary>
        [Fact]
        public void SegmentRulesSharingANominalSizeOfferItOnce()
        {
            Pipe pipe;
            PipeType press;
            using (var t = new Transaction(doc, "press type with two segments and a copper pipe"))
            {
                t.Start();
                ElementId steel = Material.Create(doc, "Steel");
                // Takes (nominal, outer, inner) in mm and passes MEPSize the nominal, inner and
                // outer diameters in feet.
                MEPSize Size(double dn, double od, double id) => new MEPSize(dn / MM, id / MM, od / MM, true, true);
                var small = PipeSegment.Create(doc, steel, PipeScheduleType.Create(doc, "Press").Id, new List<MEPSize> { Size(50, 54, 50), Size(65, 76.1, 72.1) });
                // Both segments list DN65, with inner diameters of 72.1 mm and 70.3 mm.
                var large = PipeSegment.Create(doc, steel, PipeScheduleType.Create(doc, "Press large").Id, new List<MEPSize> { Size(65, 76.1, 70.3), Size(80, 88.9, 84.9) });
                var copper = (PipeType)new FilteredElementCollector(doc).OfClass(typeof(PipeType)).First();
                press = (PipeType)copper.Duplicate("Press");
                press.RoutingPreferenceManager.RemoveRule(RoutingPreferenceRuleGroupType.Segments, 0);
                foreach (Segment segment in new[] { small, large })
                    press.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, new RoutingPreferenceRule(segment.Id, ""));
                ElementId system = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
                ElementId level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
                pipe = Pipe.Create(doc, system, copper.Id, level, XYZ.Zero, new XYZ(5, 0, 0));
                pipe.Diameter = 50 / MM;
                // The nominal sizes of both segments, each listed once: 50, 65, 80.
                Assert.Equal(new[] { "50", "65", "80" }, exporter.GetAvailableSegmentNominalSizes(press.RoutingPreferenceManager, doc).Values);
                // Maps by inner diameter with no selected size. The pipe's 51.6 mm inner diameter
                // rules out DN50's 50 mm, so the pipe moves to DN65.
                exporter.PipeFindCorrespondingInnerDiameter(doc, press, MappingNominalMethod.Inner, 0, false, pipe);
                t.Commit();
            }
            Assert.Equal(press.Id, pipe.PipeType.Id);
            Assert.Equal(65, Math.Round(pipe.Diameter * MM, 1));
        }

        [Fact]
        public void SizeCriteriaAreNominalRangesInFeetFromMillimetresOrInchesAllNoneOrNothing()
        {
            // Nominal sizes given as mm strings come back in feet.
            PrimarySizeCriterion metric = exporter.CreateCriterion("15", "25", true);
            Assert.Equal(new[] { 15.0, 25 }, new[] { metric.MinimumSize * MM, metric.MaximumSize * MM }.Select(v => Math.Round(v, 6)));
            // "All" with an empty maximum gives the criterion that covers every size.
            Assert.True(exporter.CreateCriterion("All", "", true).IsEqual(PrimarySizeCriterion.All()));
            Assert.True(exporter.CreateCriterion("None", "None", true).IsEqual(PrimarySizeCriterion.None()));
            // A minimum above the maximum gives null instead of a criterion.
            Assert.Null(exporter.CreateCriterion("25", "15", true));

            MyGlobals.rvt_Metric = false; // DN15..DN25 is 1/2"..1"
            PrimarySizeCriterion imperial = exporter.CreateCriterion("15", "25", true);
            // The flag is reset before asserting, so a failing assert does not leave imperial mode
            // on for later tests.
            MyGlobals.rvt_Metric = true;
            // Feet × 12 gives inches.
            Assert.Equal(new[] { 0.5, 1 }, new[] { imperial.MinimumSize * 12, imperial.MaximumSize * 12 }.Select(v => Math.Round(v, 6)));
        }
    }
}
