/*
 * Main alone drives the run. BuildModel fills the document in one transaction before any pick is
 * resolved. Elements is the one filter used both by the nearest-element search and by PrintModel,
 * so a pick can only land on a pipe or family instance that also appears in the printout. Distance
 * and PrintModel share the split between curve-located pipes and point-located fittings. Exit code
 * 1 means the first argument named no button with a command class in the assembly; 0 covers the
 * listing-only run and any executed command, whatever its Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

// Plays Revit: reads CalvoMex.addin, loads the add-in, calls OnStartup and prints the ribbon; then opens a small model
// (pipe–elbow–pipe–elbow–pipe), queues the user's picks ("x,y,z" in feet: the element nearest the point, picked there),
// clicks the ribbon button whose command class (or button name) is given, and prints the result and the model.
// Usage: RevitHost.exe [CommandClass|ButtonName [x,y,z ...]]
class Program
{
    const string ElbowFamily = "Family\tOST_PipeFitting\tElbow\nConnector\t1\t0.1,0,0\t1,0,0\t0.03\nConnector\t2\t0,0.1,0\t0,1,0\t0.03\nType\tStandard\n";

    static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        // Only the first AddIn element of the manifest is read, and its Assembly path is resolved
        // against the executable's folder, so the add-in DLL must sit beside the host.
        XElement addIn = XDocument.Load(Path.Combine(folder, "CalvoMex.addin")).Root.Element("AddIn");
        Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
        var application = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
        var uiControlled = new UIControlledApplication();
        // OnStartup fills uiControlled with the tabs and panels that the loops below print; a
        // failed Result is printed but does not stop the run.
        Console.WriteLine("OnStartup: " + application.OnStartup(uiControlled));
        foreach (string tab in uiControlled.RibbonTabs) Console.WriteLine("Tab: " + tab);
        foreach (RibbonPanel panel in uiControlled.RibbonPanels)
        {
            Console.WriteLine("  Panel: " + panel.Name);
            // A button is marked when its ClassName resolves to no type in the loaded assembly,
            // the same check that makes a click on it end with exit code 1.
            foreach (PushButton button in panel.GetItems().OfType<PushButton>())
                Console.WriteLine($"    [{button.ItemText}] {button.ClassName}" + (assembly.GetType(button.ClassName) == null ? " (not in the build)" : ""));
        }
        if (args.Length == 0) return 0;

        // A button matches on its full command class or on its Name, which App takes from the
        // class after its last dot, so "Cut_pipe" and the full class name both work; the first
        // match in panel order wins.
        PushButton clicked = uiControlled.RibbonPanels.SelectMany(p => p.GetItems().OfType<PushButton>()).FirstOrDefault(b => b.ClassName == args[0] || b.Name == args[0]);
        Type commandType = clicked == null ? null : assembly.GetType(clicked.ClassName);
        if (commandType == null)
        {
            Console.WriteLine(args[0] + " is not a button of the ribbon in the build.");
            return 1;
        }
        Console.WriteLine($"Click [{clicked.ItemText}]");
        var app = new Application();
        Document doc = app.NewProjectDocument(UnitSystem.Metric);
        var uiDocument = new UIDocument(doc);
        BuildModel(doc);
        Console.WriteLine("Model before:");
        PrintModel(doc);
        foreach (string pick in args.Skip(1))
        {
            // Invariant culture keeps '.' as the decimal point on any locale, since ',' separates
            // the coordinates; a pick with fewer than three numbers throws at c[2].
            double[] c = pick.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            var point = new XYZ(c[0], c[1], c[2]);
            // OrderBy is stable, so on a tie the earlier element in collector order wins; e.g.
            // "2.5,0.1,0" is 0.1 ft from the first pipe (0,0,0)-(5,0,0) and 2.5 ft from the
            // second, so the first pipe gets the pick.
            Element nearest = Elements(doc).OrderBy(e => Distance(e, point)).First();
            uiDocument.Selection.EnqueuePick(nearest.Id, point);
        }
        var commandData = new ExternalCommandData { Application = new UIApplication(app) { ActiveUIDocument = uiDocument } };
        string message = "";
        var command = (IExternalCommand)Activator.CreateInstance(commandType);
        Result result = command.Execute(commandData, ref message, new ElementSet());
        Console.WriteLine($"{args[0]}: {result} {message}");
        Console.WriteLine("Model after:");
        PrintModel(doc);
        return 0;
    }

    static void BuildModel(Document doc)
    {
        string file = Path.Combine(Path.GetTempPath(), "RevitHost-Elbow.rfa");
        File.WriteAllText(file, ElbowFamily);
        ElementId system = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
        var type = (PipeType)new FilteredElementCollector(doc).OfClass(typeof(PipeType)).FirstElement();
        ElementId level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId();
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            doc.LoadFamily(file, out Family elbow);
            // The family has to be loaded and set as the pipe type's elbow rule before
            // NewElbowFitting, which takes its elbow from the routing preferences.
            type.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(elbow.GetFamilySymbolIds().First(), ""));
            // Corners at (5,0,0) and (5,5,0): pipe 0 runs along x, pipe 1 along y and pipe 2 along
            // x again, giving two right-angle turns.
            XYZ[] p = { XYZ.Zero, new XYZ(5, 0, 0), new XYZ(5, 5, 0), new XYZ(10, 5, 0) };
            Pipe[] pipes = Enumerable.Range(0, 3).Select(i => Pipe.Create(doc, system, type.Id, level, p[i], p[i + 1])).ToArray();
            // Pairs connector 1 of pipe i with connector 0 of pipe i+1, one elbow per corner.
            for (int i = 0; i < 2; i++)
                doc.Create.NewElbowFitting(pipes[i].ConnectorManager.Lookup(1), pipes[i + 1].ConnectorManager.Lookup(0));
            t.Commit();
        }
    }

    static IEnumerable<Element> Elements(Document doc) =>
        new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements().Where(e => e is Pipe || e is FamilyInstance);

    /// <summary>
    /// Anything without a LocationCurve is cast to LocationPoint, so Elements must not let through
    /// an element that has neither.
    /// </summary>
    static double Distance(Element e, XYZ point) => e.Location is LocationCurve curve
        ? curve.Curve.Distance(point) : ((LocationPoint)e.Location).Point.DistanceTo(point);

    static void PrintModel(Document doc)
    {
        foreach (Element e in Elements(doc))
        {
            string where = e.Location is LocationCurve curve ? $"{Format(curve.Curve.GetEndPoint(0))} - {Format(curve.Curve.GetEndPoint(1))}" : Format(((LocationPoint)e.Location).Point);
            ConnectorManager manager = e is Pipe pipe ? pipe.ConnectorManager : ((FamilyInstance)e).MEPModel.ConnectorManager;
            // References owned by the element itself are dropped; a neighbour reached through two
            // connectors is listed twice.
            var joined = manager.Connectors.Cast<Connector>().SelectMany(c => c.AllRefs.Cast<Connector>()).Where(r => r.Owner.Id != e.Id).Select(r => r.Owner.Id.ToString());
            Console.WriteLine($"  {e.GetType().Name} {e.Id} {where} joined to [{string.Join(", ", joined)}]");
        }
    }

    /// <summary>
    /// Up to two decimals with trailing zeros dropped, e.g. 5 gives "5" and 1/3 gives "0.33".
    /// </summary>
    static string Format(XYZ p) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", p.X, p.Y, p.Z);
}
