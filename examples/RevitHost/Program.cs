using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// Plays Revit: reads CalvoMex.addin, loads the add-in, calls OnStartup, prints the ribbon,
// then clicks the button whose command class is given on the command line.
class Program
{
    static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        XElement addIn = XDocument.Load(Path.Combine(folder, "CalvoMex.addin")).Root.Element("AddIn");
        Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
        var application = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
        var uiControlled = new UIControlledApplication();
        try
        {
            Console.WriteLine("OnStartup: " + application.OnStartup(uiControlled));
        }
        catch (Exception e)
        {
            // Revit reports an add-in whose start fails and goes on with what it registered
            Console.WriteLine("OnStartup failed: " + (e.InnerException ?? e).Message);
        }
        foreach (string tab in uiControlled.RibbonTabs) Console.WriteLine("Tab: " + tab);
        foreach (RibbonPanel panel in uiControlled.RibbonPanels)
        {
            Console.WriteLine("  Panel: " + panel.Name);
            foreach (PushButton button in panel.GetItems().OfType<PushButton>())
                Console.WriteLine($"    [{button.ItemText}] {button.ClassName}" + (assembly.GetType(button.ClassName) == null ? " (not in the build)" : ""));
        }
        if (args.Length == 0) return 0;

        Type commandType = assembly.GetType(args[0]);
        if (commandType == null)
        {
            Console.WriteLine(args[0] + " is not in the build.");
            return 1;
        }
        var uiApplication = new UIApplication();
        uiApplication.ActiveUIDocument = new UIDocument(uiApplication.Application.NewProjectDocument(UnitSystem.Metric));
        var commandData = new ExternalCommandData { Application = uiApplication };
        string message = "";
        var command = (IExternalCommand)Activator.CreateInstance(commandType);
        Result result = command.Execute(commandData, ref message, new ElementSet());
        Console.WriteLine($"{args[0]}: {result} {message}");
        return 0;
    }
}
