/*
 * Drives RevitImport, built over the Algolia catalogue data, through the work the catalogue
 * commands do in a Revit document. That work covers generating connection and valve families from
 * a chosen item group, finding them again, placing and inserting instances, switching a placed
 * elbow's type, writing the size CSV and reading diameters, lengths and nominal/outer mappings.
 * Chosen plays the window's OK by filling a CatalogusSettings, which Model.Generate and the
 * exporter's methods then consume. Several steps write to MyGlobals, so the class sits in the
 * "MyGlobals" collection, whose tests xUnit runs one at a time. Two tests build their own Model
 * from a tab-separated family text; the others use Model.Project().
 */
using System.Collections.Generic;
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
    /// <summary>
    /// Product catalogue (connection, valve) and edit diameter: the logic the commands call after FormWPFCatalogue,
    /// with the settings its OK sets for an item group of the shipped catalogue.
    /// </summary>
    [Collection("MyGlobals")]
    public class CatalogueJobTests
    {
        /// <summary>
        /// Document of the UI document below; the Assert.Single checks on families and instances
        /// need it to hold none of them when a test starts.
        /// </summary>
        private readonly Document doc;
        private readonly UIDocument uidoc;
        /// <summary>
        /// The object under test, reading item groups, items and templates from
        /// AlgoliaDataConnect.AlgoliaDb.
        /// </summary>
        private readonly RevitImport exporter;

        /// <summary>
        /// xUnit builds a new instance per test, so these fields are set again before each one.
        /// </summary>
        public CatalogueJobTests()
        {
            uidoc = Model.Project().Application.ActiveUIDocument;
            doc = uidoc.Document;
            exporter = new RevitImport(AlgoliaDataConnect.AlgoliaDb);
        }

        /// <summary>What FormWPFCatalogue's OK writes for an item group (and item) of the brand serie.</summary>
        private static CatalogusSettings Chosen(string productGroup, string groupCode, string templateKey, string itemCode, CatalogusMode mode = CatalogusMode.CatalogusPlace)
        {
            var settings = new CatalogusSettings(mode, productGroup);
            settings.filterTemplateKey = templateKey;
            settings.BrandserieKey = "vsh-xpress-carbon";
            // Read only after BrandserieKey is assigned, in the same order as the settings are
            // filled for the window.
            settings.selectedFilterBrandserie = settings.SelectedBrandserie;
            // The object id is "ig:" + group code + ":main": group XC20 gives "ig:XC20:main", the
            // id GetAlgoliaItemGroup resolves in the catalogue tests.
            settings.selectedItemGroupObjectID = "ig:" + groupCode + ":main";
            // A null item code gives an empty list, not null; the preselection test below expects
            // null when no item is known.
            settings.selectedItemGroupItems = itemCode == null ? new List<string>() : new List<string> { itemCode };
            return settings;
        }

        /// <summary>
        /// Casts each type id of the family to its FamilySymbol, in the order GetFamilySymbolIds
        /// returns them.
        /// </summary>
        private List<FamilySymbol> Types(Family family) => family.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id)).ToList();

        /// <summary>
        /// AsDouble gives Revit's internal feet; times 304.8 gives millimetres, rounded to 3
        /// decimals so that, for example, 20 / 304.8 ft reads back as exactly 20.
        /// </summary>
        private static double Mm(Element e, string parameter) => System.Math.Round(e.LookupParameter(parameter).AsDouble() * 304.8, 3);

        /// <summary>
        /// Takes the first piping system type, pipe type and level found, so the document must hold
        /// at least one of each.
        /// </summary>
        private Pipe NewPipe(XYZ start, XYZ end)
        {
            Pipe pipe = Pipe.Create(doc, new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId(),
                new FilteredElementCollector(doc).OfClass(typeof(PipeType)).FirstElementId(), new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId(), start, end);
            // Diameter 15 mm, written in feet as 15 / 304.8.
            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(15 / 304.8);
            return pipe;
        }

        [Fact]
        public void ConnectionFamilyIsGeneratedWithItsSizeTableAndASecondRunFindsIt()
        {
            // Elbow group XC20 with item XC2015, placed in the default CatalogusPlace mode.
            CatalogusSettings settings = Chosen("fitting", "XC20", "Elbow standard", "XC2015");
            FamilySymbol symbol = Model.Generate(settings);

            // Generating one group must load exactly one family with exactly one type, the
            // returned symbol.
            Family family = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>());
            Assert.Equal(symbol.Id, Assert.Single(Types(family)).Id);
            // The type name lists both groups, XC20 and XC21, whose items fill the size table
            // below.
            Assert.Equal("Elbow XC20 XC21", symbol.Name);
            // The size table is found by the name in the type's "Lookup Table Name" parameter.
            FamilySizeTable table = FamilySizeTableManager.GetFamilySizeTableManager(doc, family.Id).GetSizeTable(symbol.LookupParameter("Lookup Table Name").AsString());
            // Column 0 of each row is the item code: six rows, three items of each of the two
            // groups.
            var codes = Enumerable.Range(0, table.NumberOfRows).Select(r => table.AsValueString(r, 0));
            Assert.Equal(new[] { "XC2015", "XC2022", "XC2028", "XC2115", "XC2122", "XC2128" }, codes);
            Assert.Equal("LANDELIA_Elbow", symbol.LookupParameter("Content_template").AsString());

            // second run with the window's regenerate box unticked: the family is found; the command then sets the type's default item
            settings.selectedItemGroupItems = new List<string> { "XC2022" };
            // With regenerateFamily false, LoadfamilyFromForm must find the existing family
            // instead of building it again.
            settings.regenerateFamily = false;
            Assert.True(exporter.LoadfamilyFromForm(settings, out FamilySymbol found, settings.regenerateFamily));
            Assert.Equal(symbol.Id, found.Id);
            // XC2022 becomes the type's default item, so a new instance takes its sizes (DN1 20,
            // Do1 22 below).
            Assert.True(exporter.SetFamilyTypeDefaultCode(doc, found.Family, found, "XC2022"));
            // Still one family: the second run loaded no copy.
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Family)).ToElements());
            using (var t = new Transaction(doc, "place"))
            {
                t.Start();
                found.Activate();
                FamilyInstance elbow = doc.Create.NewFamilyInstance(XYZ.Zero, found, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                Assert.Equal(20, Mm(elbow, "DN1"));
                Assert.Equal(22, Mm(elbow, "Do1"));

                // a placed fitting of the catalogue, preselected, prefills the catalogue
                uidoc.Selection.SetElementIds(new List<ElementId> { elbow.Id });
                // Reads the current selection, the elbow just set, and writes what it finds into
                // the global MyGlobals.MyCatalogusSettingsFittings, which the three asserts then
                // check.
                exporter.CheckPreselectionforCatalogus(false);
                Assert.Equal("ig:XC20:main", MyGlobals.MyCatalogusSettingsFittings.selectedItemGroupObjectID);
                Assert.Equal("Elbow standard", MyGlobals.MyCatalogusSettingsFittings.filterTemplateKey);
                Assert.Equal("vsh-xpress-carbon", MyGlobals.MyCatalogusSettingsFittings.BrandserieKey);
                // The placement is rolled back rather than committed.
                t.RollBack();
            }
        }

        [Fact]
        public void APreselectedFittingOfTheCatalogueWithoutProductTypeAndItemCodeValuesPrefillsItsSerie()
        {
            // One tab-separated record per line: the family and its category, three parameters,
            // two connectors, a type and two type values. Content_filter carries PG:fitting and
            // the brand serie key; product_type and item_code are declared but get no value.
            const string fittingFamily = "Family\tOST_PipeFitting\tElbow\nParameter\tContent_filter\tText\tType\nParameter\tproduct_type\tText\tInstance\nParameter\titem_code\tText\tInstance\n" +
                "Connector\t1\t0.1,0,0\t1,0,0\t0.03\nConnector\t2\t0,0.1,0\t0,1,0\t0.03\n" +
                "Type\tStandard\nValue\tManufacturer\tLorbevia integrated piping systems\nValue\tContent_filter\tPG:fitting;BS:vsh-xpress-carbon;\n";
            var m = new Model();
            FamilyInstance fitting = null;
            // The symbol is loaded, activated and placed inside m.Change, in the test's own Model.
            m.Change(() =>
            {
                var symbol = (FamilySymbol)m.Doc.GetElement(m.Load("Fitting", fittingFamily));
                symbol.Activate();
                fitting = m.Doc.Create.NewFamilyInstance(XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            });

            m.UIDoc.Selection.SetElementIds(new List<ElementId> { fitting.Id });
            // Only the brand serie can come from Content_filter, since the instance has no item
            // code.
            exporter.CheckPreselectionforCatalogus(false);
            Assert.Equal("vsh-xpress-carbon", MyGlobals.MyCatalogusSettingsFittings.BrandserieKey);
            // The items stay null here, whereas Chosen gives an empty list when it has no item
            // code.
            Assert.Null(MyGlobals.MyCatalogusSettingsFittings.selectedItemGroupItems);
        }

        [Fact]
        public void ValveFamilyHasATypePerItemAndIsInsertedBetweenTwoPipes()
        {
            // ToList runs Model.Generate for all three items before [0] takes the first symbol;
            // with First() alone only XC7015 would be generated.
            FamilySymbol valve15 = new[] { "XC7015", "XC7022", "XC7028" }.Select(item => Model.Generate(Chosen("valve", "XC70", "BallValve", item))).ToList()[0];
            // The three runs add their types to one family, the one of the first symbol.
            List<FamilySymbol> types = Types(valve15.Family);
            // One type per item, named code plus description.
            Assert.Equal(new[] { "XC7015 Ball valve 15 mm", "XC7022 Ball valve 22 mm", "XC7028 Ball valve 28 mm" }, types.Select(s => s.Name));
            // Per item code, nominal diameter DN1, outer diameter Do1 and length l1: XC7022, for
            // example, gives 20, 22 and 40 mm.
            Assert.Equal(new[] { 15.0, 20, 25 }, types.Select(s => Mm(s, "DN1")));
            Assert.Equal(new[] { 15.0, 22, 28 }, types.Select(s => Mm(s, "Do1")));
            Assert.Equal(new[] { 33.0, 40, 46 }, types.Select(s => Mm(s, "l1")));

            Pipe left, right;
            using (var t = new Transaction(doc, "pipes"))
            {
                t.Start();
                // Both pipes lie on the x axis and meet at x = 5 ft.
                left = NewPipe(XYZ.Zero, new XYZ(5, 0, 0));
                right = NewPipe(new XYZ(5, 0, 0), new XYZ(10, 0, 0));
                // Joins the two ends at x = 5, so the two pipes form one run.
                left.ConnectorManager.Lookup(1).ConnectTo(right.ConnectorManager.Lookup(0));
                t.Commit();
            }
            // The user's click: on the left pipe, 0.2 ft short of the joint.
            uidoc.Selection.EnqueuePick(left.Id, new XYZ(4.8, 0, 0));
            // InsertFam answers its PickObject from this queued pick.
            exporter.InsertFam(Chosen("valve", "XC70", "BallValve", "XC7015"), valve15);

            FamilyInstance valve = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>());
            Assert.Equal(valve15.Id, valve.Symbol.Id);
            // Keys each valve connector by the one pipe connector joined to it; Single throws if a
            // valve connector has no joined connector or has several.
            var ends = valve.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToDictionary(c => c.AllRefs.Cast<Connector>().Single(), c => c);
            // One end of the valve on each pipe.
            Assert.Equal(new[] { left.Id, right.Id }, ends.Keys.Select(c => c.Owner.Id).OrderBy(i => i.IntegerValue));
            // Each valve end sits exactly where the pipe end it joins sits.
            Assert.All(ends, e => Assert.True(e.Key.Origin.IsAlmostEqualTo(e.Value.Origin)));
            // The pipes no longer meet at x = 5: the left one now ends before the right one
            // starts, leaving the gap the valve fills.
            Assert.True(left.ConnectorManager.Lookup(1).Origin.X < right.ConnectorManager.Lookup(0).Origin.X);
        }

        [Fact]
        public void AValveWhoseItemCodeHasNoValueIsInsertedBetweenTwoPipesToo()
        {
            // A pipe accessory with two opposite connectors and an item_code parameter that no
            // type gives a value.
            const string valveFamily = "Family\tOST_PipeAccessory\tUndefined\nParameter\titem_code\tText\tInstance\n" +
                "Connector\t1\t-0.1,0,0\t-1,0,0\t0.025\t-\tPrimary\nConnector\t2\t0.1,0,0\t1,0,0\t0.025\t-\tSecondary\nType\tStandard\n";
            var m = new Model();
            FamilySymbol symbol = null;
            m.Change(() => symbol = (FamilySymbol)m.Doc.GetElement(m.Load("Valve", valveFamily)));
            // Two pipes of the test's own Model meeting at x = 5, joined inside m.Change.
            Pipe left = m.Pipe(XYZ.Zero, new XYZ(5, 0, 0)), right = m.Pipe(new XYZ(5, 0, 0), new XYZ(10, 0, 0));
            m.Change(() => Model.End(left, 1).ConnectTo(Model.End(right, 0)));

            m.UIDoc.Selection.EnqueuePick(left.Id, new XYZ(4.8, 0, 0));
            // The symbol is the loaded one, not generated from the settings, so the insert must
            // work without an item code value.
            exporter.InsertFam(Chosen("valve", "XC70", "BallValve", "XC7015"), symbol);

            FamilyInstance valve = Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>());
            Assert.Equal(symbol.Id, valve.Symbol.Id);
            // Model.Joint must find a connection between the valve and each pipe.
            Assert.True(Model.Joint(valve, left) != null && Model.Joint(valve, right) != null);
        }

        [Fact]
        public void EditDiameterSwitchesAPlacedElbowToTheChosenType()
        {
            // an elbow of another family, between two pipes
            Family plain;
            FamilyInstance elbow;
            Pipe a, b;
            using (var t = new Transaction(doc, "model"))
            {
                t.Start();
                // The elbow template family from the resources folder, loaded as a family of its
                // own.
                doc.LoadFamily(System.IO.Path.Combine(MyGlobals.MyAssemblyResourcesPath, "Templates", "LANDELIA_Elbow.rfa"), out plain);
                PipeType pipeType = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>().First();
                // Adds an elbow routing rule naming the first type of that family, which
                // NewElbowFitting below uses.
                pipeType.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(Types(plain)[0].Id, ""));
                a = NewPipe(XYZ.Zero, new XYZ(5, 0, 0));
                // b runs along y from a's end, so the two pipes meet at a right angle at (5, 0,
                // 0).
                b = NewPipe(new XYZ(5, 0, 0), new XYZ(5, 5, 0));
                elbow = doc.Create.NewElbowFitting(a.ConnectorManager.Lookup(1), b.ConnectorManager.Lookup(0));
                t.Commit();
            }

            // as the command: the preselected elbow gives the settings, the window's OK writes the chosen group and item (regenerate ticked)
            Assert.True(exporter.CheckPreselectionforEditDiameter(elbow, out bool valve, out CatalogusSettings settings));
            Assert.False(valve);
            Assert.Equal(("fitting", "Elbow standard", CatalogusMode.CatalogusReplace), (settings.selectedProductGroup, settings.filterTemplateKey, settings.catalogusMode));
            // The compatible templates of the elbow's key are set, as for the replace case of the
            // compatible-symbol test below.
            settings.SetCompatibleTemplates(settings.filterTemplateKey);
            settings.BrandserieKey = "vsh-xpress-carbon";
            settings.selectedFilterBrandserie = settings.SelectedBrandserie;
            settings.selectedItemGroupObjectID = "ig:XC20:main";
            settings.selectedItemGroupItems = new List<string> { "XC2022" };
            // Generates the XC20 family for item XC2022 from the settings the preselection
            // produced.
            FamilySymbol symbol = Model.Generate(settings);
            // Switches the placed instance to the new symbol with the sizes of XC2022.
            Assert.True(exporter.SetInstanceDimensions(doc, elbow, symbol, settings.selectedItemGroupItems[0], true));

            Assert.Equal(symbol.Id, elbow.Symbol.Id);
            var owners = elbow.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Select(c => c.AllRefs.Cast<Connector>().Single().Owner.Id);
            // The switched elbow stays joined to both pipes: its connectors' partners belong to a
            // and b.
            Assert.Equal(new[] { a.Id, b.Id }.OrderBy(i => i.IntegerValue), owners.OrderBy(i => i.IntegerValue));
        }

        [Fact]
        public void TheCsvHasTheTemplateHeaderAndALinePerItemWithNominalOrOuterDiameters()
        {
            CatalogusSettings settings = Chosen("fitting", "XC20", "Elbow standard", "XC2022");
            var groups = new List<AlgoliaClassItemGroup> { AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:XC20:main") };
            // Both booleans take the same flag: false keeps nominal diameters, true writes outer
            // diameters in their place.
            string Csv(bool outer, out string min, out string max)
            {
                Assert.True(exporter.ItemGroupList2CSV(RevitImport.FamilyCreateMode.FamilyDiameters, groups, null, settings, new RALRETIAClassItemFilter(settings),
                    "Elbow standard", "LANDELIA_Elbow", outer, outer, out string csv, out _, out _, out min, out max, out _));
                return csv;
            }

            // Lines end with "\r\n"; empty entries are dropped, so index 0 is the header and each
            // further line is one item.
            string[] lines = Csv(false, out string min, out string max).Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.True(RALRETIAClassTemplate.GetCSVHeader("Elbow standard", out string header));
            Assert.Equal(header, lines[0]);
            Assert.StartsWith(",ND1##length##millimeters,ND2##length##millimeters,Do1##length##millimeters,", header);
            // Only the three items of group XC20, in catalogue order; the size table of the first
            // test also held XC21's items.
            Assert.Equal(new[] { "XC2015", "XC2022", "XC2028" }, lines.Skip(1).Select(l => l.Split(',')[0]));
            // The XC2022 line follows the header: nominal 20 in ND1 and ND2, then outer 22; the
            // line ends with the serie name and group code.
            Assert.Equal("XC2022,20,20,22,22,EV020287,EV020287,90,40,0,\"22 mm\",\"Elbow 90° 22 mm\",XPress Carbon,XC20", lines[2]);
            // Smallest and largest nominal diameter of the group: 15 and 25, the nominal of
            // XC2028.
            Assert.Equal(("15", "25"), (min, max));

            // nominal diameters replaced by outer diameters
            Assert.StartsWith("XC2022,22,22,22,22,", Csv(true, out min, out max).Split(new[] { "\r\n" }, System.StringSplitOptions.None)[2]);
            // The maximum rises from 25 to 28 because XC2028's outer 28 replaces its nominal 25.
            Assert.Equal(("15", "28"), (min, max));
        }

        /// <summary>A generated family with the NBS COBie parameters: its object name follows the value of its Type parameter.</summary>
        [Fact]
        public void TheCobieObjectNameTakesTheValueOfTheTypeParameter()
        {
            // Opens the elbow template itself as a family document, not a project.
            Document famDoc = doc.Application.OpenDocumentFile(System.IO.Path.Combine(MyGlobals.MyAssemblyResourcesPath, "Templates", "LANDELIA_Elbow.rfa"));
            FamilyManager fman = famDoc.FamilyManager;
            using (var t = new Transaction(famDoc, "COBie parameters"))
            {
                t.Start();
                // Adds the shared parameters defined in the NBS COBie parameter file from the
                // resources.
                Assert.True(exporter.AddSharedParameters(famDoc, "LANDELIA_SharedParameter_NBSCobie.txt"));
                // A type text parameter named "Type" with value XC20 on the current type; its
                // value is what the object name is built from.
                fman.Set(fman.AddParameter("Type", GroupTypeId.General, SpecTypeId.String.Text, false), "XC20");
                Assert.True(exporter.SetSharedParameters_NBSCobie(famDoc, "Heating", "XC20"));
                t.Commit();
            }
            // BIMObjectName ends with XC20, the Type value, after a fixed prefix.
            Assert.Equal("Lorbevia_IPSXC20", fman.CurrentType.AsString(fman.get_Parameter("BIMObjectName")));
        }

        /// <summary>The size combinations of a size table's text: every row, or the one row of an item code, with its diameters, angle and size.</summary>
        [Fact]
        public void TheDiameterAndAngleCombinationsAreReadPerRowOfTheTable()
        {
            string nl = System.Environment.NewLine;
            // Semicolon-separated: a header row whose first cell is empty and whose columns name
            // parameter, unit kind and unit, then one row per item code.
            string csv = ";ND1##length##millimeters;ND2##length##millimeters;Bend Angle##angle##degrees;Size##other##" + nl + "XC2015;15;15;90;15 mm" + nl + "XC2022;20;20;90;22 mm" + nl;
            List<string> Combinations(bool allCodes, string itemCode)
            {
                // Third argument is the item code; slots 3 and 4 receive the method's out values.
                var args = new object[] { csv, allCodes, itemCode, null, null };
                // GetDiamAngleFromCSV is private, so it is found by name through reflection;
                // renaming it makes GetMethod return null and this call throw.
                Assert.True((bool)typeof(RevitImport).GetMethod("GetDiamAngleFromCSV", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(exporter, args));
                // Invoke copies the out values back into args, so slot 4 holds the list of
                // combinations.
                return (List<string>)args[4];
            }

            // With every code asked for, one string per data row, in row order, each labelled
            // CODE, ND1, ND2, Angle and Size.
            Assert.Equal(new[] { "CODE_XC2015 ND1_15 ND2_15 Angle_90 Size_15 mm", "CODE_XC2022 ND1_20 ND2_20 Angle_90 Size_22 mm" }, Combinations(true, ""));
            // With allCodes false, only the row of the given item code.
            Assert.Equal(new[] { "CODE_XC2022 ND1_20 ND2_20 Angle_90 Size_22 mm" }, Combinations(false, "XC2022"));
        }

        /// <summary>Lengths with a decimal comma: a check valve's l1, halved per port, and a flange adapter's l1 + l2.</summary>
        [Theory]
        [InlineData("V909_CheckValve", "6.25")]
        [InlineData("Flange adapter standard", "15")]
        public void LengthsWithADecimalCommaAreReadAsDecimals(string templateKey, string expected)
        {
            // Column l1, whose drawing code is L1.
            var csvInfo = new RALRETIAClassTemplate.CSVInfoStruct { CSVHeader = "l1##length##millimeters", ETIMCode = "", ETIMMCCode = "", DrawingCode = "L1" };
            // The item's own l1 dimension, 12,5 with a decimal comma.
            var itemB = new AlgoliaClassItemMainB { dimensions = new List<ItemMainB_Dimension> { new ItemMainB_Dimension { label = "l1", value = "12,5" } } };
            var itemD = new AlgoliaClassItemMainD();
            // Only the flange adapter gets ETIM-MC values, L1 10,5 and L2 4,5.
            if (templateKey != "V909_CheckValve")
                itemD.etimmc = new List<ItemMainD_EtimMC> { new ItemMainD_EtimMC { drawingCode = "L1", value = "10,5" }, new ItemMainD_EtimMC { drawingCode = "L2", value = "4,5" } };
            // The check valve gives 12.5 / 2 = 6.25. The flange adapter gives 10.5 + 4.5 = 15, so
            // its ETIM-MC values win over the 12,5 dimension. Both results are written with a
            // decimal point.
            Assert.Equal(expected, exporter.GetFeatureValue(new CSVStringsStruct(), csvInfo, csvInfo.CSVHeader, "vsh-xpress-carbon", "", null, null, null, null, itemB, itemD, templateKey, "", out _, out _));
        }

        [Fact]
        public void NominalAndOuterDiametersAreMappedPerAssortmentAndPipeType()
        {
            // In the EU assortment an outer 73 maps to DN 65; in the US assortment 76.1 does, and
            // EU has no 76.1 entry.
            Assert.Equal("65", RALRETIAClassNominalDiameters.GetReplaceNominalOuterCatalogus("EU")["73"]);
            Assert.Equal("65", RALRETIAClassNominalDiameters.GetReplaceNominalOuterCatalogus("US")["76.1"]);
            Assert.False(RALRETIAClassNominalDiameters.GetReplaceNominalOuterCatalogus("EU").ContainsKey("76.1"));

            // a pipe type whose DN65 is 76.1 mm takes the other DN65 outer diameters as 65
            RALRETIAClassNominalDiameters.UpdateReplaceNominalOuter(new Dictionary<string, string> { { "65", "76.1" }, { "150", "168.3" } }, true);
            // The other DN65 diameters 66.7 and 73 map to 65, and 165.1 maps to 150; the pipe
            // type's own 76.1 and 168.3 are left out.
            Assert.Equal(new Dictionary<string, string> { { "66.7", "65" }, { "73", "65" }, { "165.1", "150" } }, RALRETIAClassNominalDiameters.ReplaceNominalOuter);
            // Written to the shared user settings, so it also holds for the two updates that
            // follow.
            MyGlobals.MyUserSettings.NominalUseOuter = true;
            RALRETIAClassNominalDiameters.UpdateReplaceNominalOuter(new Dictionary<string, string> { { "66.7", "66.7" } }, true);
            // With the pipe type's outer 66.7, the DN65 outers 76.1 and 73 map to 65; DN150 now
            // has no entry.
            Assert.Equal(new Dictionary<string, string> { { "76.1", "65" }, { "73", "65" } }, RALRETIAClassNominalDiameters.ReplaceNominalOuter);
            RALRETIAClassNominalDiameters.UpdateReplaceNominalOuter(new Dictionary<string, string> { { "76.1", "76.1" }, { "168.3", "168.3" }, { "139.7", "139.7" } }, true);
            // From 139.7 a DN125 entry appears, 141.3 to 125, next to the DN65 and DN150 entries.
            Assert.Equal(new Dictionary<string, string> { { "66.7", "65" }, { "73", "65" }, { "165.1", "150" }, { "141.3", "125" } }, RALRETIAClassNominalDiameters.ReplaceNominalOuter);

            // The same diameter "14" is skipped for one brand serie and kept for the other.
            Assert.True(RALRETIAClassNominalDiameters.TestSkipNominalOuter("vsh-xpress-copper", "14"));
            Assert.False(RALRETIAClassNominalDiameters.TestSkipNominalOuter("vsh-xpress-carbon", "14"));
            Assert.True(RALRETIAClassNominalDiameters.TestSkipNominalOuter("vsh-xpress-carbon", "1 3/4\""));
            // Inch fractions to millimetre nominal sizes: 1/2" gives 15 and 1 1/4" gives 32.
            Assert.Equal(new[] { "15", "32" }, new[] { "1/2\"", "1 1/4\"" }.Select(RevitHelperUnits.NominalInchFractiontoMM));
        }

        [Fact]
        public void TheCompatibleSymbolIsTheLastOneOrWhenReplacingTheOneOfACompatibleTemplate()
        {
            FamilySymbol elbow = Model.Generate(Chosen("fitting", "XC20", "Elbow standard", "XC2015"));
            FamilySymbol valve = Model.Generate(Chosen("valve", "XC70", "BallValve", "XC7015"));
            var symbols = new List<FamilySymbol> { elbow, valve };

            // In place mode the answer is the last symbol of the list, here the valve, although
            // the template key is the elbow's.
            Assert.True(exporter.GetCompatibleSymbolFromList(Chosen("fitting", "XC20", "Elbow standard", null), symbols, out FamilySymbol chosen));
            Assert.Equal(valve.Id, chosen.Id);
            CatalogusSettings replace = Chosen("fitting", "XC20", "Elbow standard", null, CatalogusMode.CatalogusReplace);
            replace.SetCompatibleTemplates("Elbow standard");
            // In replace mode with the elbow's compatible templates, the elbow is chosen instead.
            Assert.True(exporter.GetCompatibleSymbolFromList(replace, symbols, out chosen));
            Assert.Equal(elbow.Id, chosen.Id);
            // An empty list gives false.
            Assert.False(exporter.GetCompatibleSymbolFromList(replace, new List<FamilySymbol>(), out chosen));
        }
    }
}
