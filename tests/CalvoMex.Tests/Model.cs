using System;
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

// The add-in keeps the running command's document and settings in static globals (MyGlobals), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoMex.Tests
{
    /// <summary>
    /// A small project as the user has it when a command starts: the pipe type "Standard" routes elbows and couplings
    /// (fitting families loaded into the project); the globals point at the project, as CommandDatatoGlobals leaves them.
    /// </summary>
    internal class Model
    {
        // Stand-in family files: connectors 0.1 ft from the fitting's centre; the elbow belongs to the index's brand series.
        private const string ElbowFamily = "Family\tOST_PipeFitting\tElbow\nParameter\tContent_filter\tText\tType\n" +
            "Connector\t1\t0.1,0,0\t1,0,0\t0.03\n" + "Connector\t2\t0,0.1,0\t0,1,0\t0.03\nType\tStandard\nValue\tContent_filter\tPG:fitting;BS:vsh-xpress-carbon;\n";
        /// <summary>
        /// The connectors sit at x = -0.05 and x = 0.05, so the coupling is 0.1 ft long end to end.
        /// </summary>
        private const string CouplingFamily = "Family\tOST_PipeFitting\tUnion\n" +
            "Connector\t1\t-0.05,0,0\t-1,0,0\t0.03\n" + "Connector\t2\t0.05,0,0\t1,0,0\t0.03\nType\tStandard\n";
        /// <summary>
        /// Must equal the distance between the two CouplingFamily connectors: 0.05 - (-0.05) = 0.1
        /// ft.
        /// </summary>
        public const double CouplingLength = 0.1;

        public readonly Document Doc;
        public readonly UIDocument UIDoc;
        public readonly ExternalCommandData CommandData;
        private readonly ElementId system, type, level;

        /// <summary>A new metric project as a command gets it: EU/en-GB user settings, the add-in's paths, the globals on the project.</summary>
        public static ExternalCommandData Project()
        {
            // Sets the add-in's paths first; OutletTests loads its templates from
            // MyAssemblyResourcesPath.
            MyGlobals.InitAssembly(typeof(App).Assembly);
            MyGlobals.MyUserSettings = new RALRETIAClassUserSettings();
            MyGlobals.MyUserSettings.Initialize();
            MyGlobals.MyUserSettings.Assortment = "EU";
            MyGlobals.MyUserSettings.Language = "en-GB";
            var app = new Application();
            var commandData = new ExternalCommandData { Application = new UIApplication(app) { ActiveUIDocument = new UIDocument(app.NewProjectDocument(UnitSystem.Metric)) } };
            // After this, the globals point at the new project, as a started command would see
            // them.
            MyGlobals.CommandDatatoGlobals(commandData);
            return commandData;
        }

        public Model()
        {
            CommandData = Project();
            UIDoc = CommandData.Application.ActiveUIDocument;
            Doc = UIDoc.Document;
            system = new FilteredElementCollector(Doc).OfClass(typeof(PipingSystemType)).FirstElementId();
            type = new FilteredElementCollector(Doc).OfClass(typeof(PipeType)).FirstElementId();
            level = new FilteredElementCollector(Doc).OfClass(typeof(Level)).FirstElementId();
            Change(() =>
            {
                var routing = ((PipeType)Doc.GetElement(type)).RoutingPreferenceManager;
                // Run's NewElbowFitting takes its family from this Elbows rule; the Unions rule
                // supplies the coupling.
                routing.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(Load("Elbow", ElbowFamily), ""));
                routing.AddRule(RoutingPreferenceRuleGroupType.Unions, new RoutingPreferenceRule(Load("Coupling", CouplingFamily), ""));
            });
        }

        internal ElementId Load(string name, string text)
        {
            // One folder per load, so two families loaded in one test never share a file.
            string folder = Path.Combine(Path.GetTempPath(), "calvomex-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name + ".rfa");
            File.WriteAllText(file, text);
            Assert.True(Doc.LoadFamily(file, out Family family));
            // The family is already in the document, so the file is no longer needed.
            Directory.Delete(folder, true);
            return family.GetFamilySymbolIds().First();
        }

        /// <summary>LoadfamilyFromForm(settings, out symbol, true) below its progress bar (a WPF window): the generation it runs.</summary>
        public static FamilySymbol Generate(CatalogusSettings settings)
        {
            var exporter = new RevitImport(AlgoliaDataConnect.AlgoliaDb);
            // GetAlgoliaItemGroup returns null for an unknown id, so selectedItemGroupObjectID
            // must name a group of the index.
            var groups = new List<AlgoliaClassItemGroup> { AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup(settings.selectedItemGroupObjectID) };
            var minDiams = new Dictionary<string, string>();
            var maxDiams = new Dictionary<string, string>();
            int index = 1;
            // Failures assert here, so a failed generation fails the calling test instead of
            // returning null.
            Assert.True(exporter.ExportBrandConnList(settings, "catalogue", new RALRETIAClassItemFilter(settings), groups, out List<FamilySymbol> symbols,
                ref minDiams, ref maxDiams, out _, ref index, 1, RevitImport.FamilyCreateMode.CreateFamily));
            Assert.True(exporter.GetCompatibleSymbolFromList(settings, symbols, out FamilySymbol symbol));
            return symbol;
        }

        public void Change(Action change)
        {
            using (var t = new Transaction(Doc, "model"))
            {
                t.Start();
                change();
                t.Commit();
            }
        }

        public Pipe Pipe(XYZ start, XYZ end)
        {
            Pipe pipe = null;
            Change(() => pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(Doc, system, type, level, start, end));
            return pipe;
        }

        /// <summary>pipe–elbow–pipe–elbow–pipe through (0,0,0), (5,0,0), (5,5,0), (10,5,0) feet, elbows from the routing preferences.</summary>
        public (Pipe[] pipes, FamilyInstance[] elbows) Run()
        {
            XYZ[] p = { XYZ.Zero, new XYZ(5, 0, 0), new XYZ(5, 5, 0), new XYZ(10, 5, 0) };
            // Consecutive pipes share a point, so the end connector of pipe i lies on the start
            // connector of pipe i + 1.
            Pipe[] pipes = { Pipe(p[0], p[1]), Pipe(p[1], p[2]), Pipe(p[2], p[3]) };
            var elbows = new FamilyInstance[2];
            Change(() =>
            {
                // Two elbows, at (5,0,0) and (5,5,0).
                for (int i = 0; i < 2; i++)
                    elbows[i] = Doc.Create.NewElbowFitting(End(pipes[i], 1), End(pipes[i + 1], 0));
            });
            return (pipes, elbows);
        }

        /// <summary>
        /// Connector 0 is the start of the pipe curve and 1 its end; Run and Point depend on that.
        /// </summary>
        public static Connector End(Pipe pipe, int end) => pipe.ConnectorManager.Lookup(end);

        public static XYZ Point(Pipe pipe, int end) => ((LocationCurve)pipe.Location).Curve.GetEndPoint(end);

        /// <summary>The fitting's connector joined to the pipe, or null.</summary>
        public static Connector Joint(FamilyInstance fitting, Pipe pipe) =>
            fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.AllRefs.Cast<Connector>().Any(r => r.Owner.Id == pipe.Id));
    }
}
