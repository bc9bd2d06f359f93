/*
 * Holds the add-in's shared state in static fields that the rest of the add-in reads and writes.
 * InitAssembly fills the assembly, folder and version fields once at startup. It must run before
 * the window icon is loaded, because that reads MyAssembly. CommandDatatoGlobals then refreshes
 * the Revit handles at the start of each command. It creates the user settings and each dialog
 * settings object on its first call only, so later commands reuse those instances and keep the
 * user's choices. Until the first command sets MyUserSettings, GUIStrings falls back to its en-GB
 * texts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CalvoMex.Data;

namespace CalvoMex.GlobalClass
{
    /// <summary>
    /// Application state: filled at startup (App.OnStartup) and by every command (CommandDatatoGlobals).
    /// </summary>
    public static class MyGlobals
    {
        // Revit handles of the running command
        public static Autodesk.Revit.ApplicationServices.Application rvt_Application;
        public static UIDocument rvt_UIDocument;
        public static Document rvt_Document;
        /// <summary>
        /// Starts as true and changes only when a command runs with an open document, so without a
        /// document it keeps the last document's value.
        /// </summary>
        public static bool rvt_Metric = true;

        // Add-in, paths and version
        public static Assembly MyAssembly;
        public static string MyAssemblyPath;
        public static string MyAssemblyResourcesPath;
        public static string MyAssemblyApplicationDataPath;
        public static string MyTempPath;
        public const string TargetRevitVersion = "2024";
        public static string PluginVersion;
        public static string PluginVersionDate;
        public static bool PluginTest = false;

        // User settings and licence
        public static RALRETIAClassUserSettings MyUserSettings;
        public static License MyLicense = new License();

        // Settings of the dialogs, kept between commands
        public static CatalogusSettings MyCatalogusSettingsFittings;
        public static CatalogusSettings MyCatalogusSettingsValve;
        public static OutletTeeSettings MyOutletTeeSettings;
        public static PipeConnSettings MyPipeConnSettings;
        public static PipeTypesSettings MyPipeTypesSettings;
        public static RotatePipeSettings MyRotatePipeSettings;
        public static CutPipeSettings MyCutPipeSettings;
        public static SchedulesSettings MySchedulesSettings;
        public static IsometricSettings MyIsometricSettings;
        public static Sheet3DSettings MySheet3DSettings;

        /// <summary>
        /// Fills the paths and versions of the add-in assembly.
        /// </summary>
        public static void InitAssembly(Assembly assembly)
        {
            MyAssembly = assembly;
            MyAssemblyPath = Path.GetDirectoryName(assembly.Location);
            MyAssemblyResourcesPath = Path.Combine(MyAssemblyPath, "Resources");
            // Only the path is built here; unlike MyTempPath, this folder is not created.
            MyAssemblyApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoMex");
            MyTempPath = Path.Combine(Path.GetTempPath(), "CalvoMex");
            // CreateDirectory also succeeds when the folder already exists, so repeated startups
            // need no check.
            Directory.CreateDirectory(MyTempPath);
            PluginVersion = assembly.GetName().Version.ToString();
            // The date is the DLL's last-write time rather than a build stamp, so anything that
            // rewrites the file changes it; the format is a zero-padded year-month-day.
            PluginVersionDate = File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Takes Revit's application, document and unit system from the command data; creates the dialog settings once.
        /// </summary>
        public static void CommandDatatoGlobals(ExternalCommandData commandData)
        {
            rvt_Application = commandData.Application.Application;
            rvt_UIDocument = commandData.Application.ActiveUIDocument;
            // ActiveUIDocument is null when no project is open; Document then stays null and the
            // unit check below is skipped.
            rvt_Document = rvt_UIDocument?.Document;
            if (rvt_Document != null)
                rvt_Metric = rvt_Document.DisplayUnitSystem == DisplayUnit.METRIC;
            // Initialize runs right after construction, and only on this first creation.
            if (MyUserSettings == null)
            {
                MyUserSettings = new RALRETIAClassUserSettings();
                MyUserSettings.Initialize();
            }
            // Both catalogue settings share one type and differ by mode and item kind, so fittings
            // and valves keep separate choices.
            if (MyCatalogusSettingsFittings == null) MyCatalogusSettingsFittings = new CatalogusSettings(CatalogusMode.CatalogusPlace, "fitting");
            if (MyCatalogusSettingsValve == null) MyCatalogusSettingsValve = new CatalogusSettings(CatalogusMode.CatalogusPlace, "valve");
            if (MyOutletTeeSettings == null) MyOutletTeeSettings = new OutletTeeSettings();
            if (MyPipeConnSettings == null) MyPipeConnSettings = new PipeConnSettings();
            if (MyPipeTypesSettings == null) MyPipeTypesSettings = new PipeTypesSettings();
            if (MyRotatePipeSettings == null) MyRotatePipeSettings = new RotatePipeSettings();
            if (MyCutPipeSettings == null) MyCutPipeSettings = new CutPipeSettings();
            if (MySchedulesSettings == null) MySchedulesSettings = new SchedulesSettings();
            if (MyIsometricSettings == null) MyIsometricSettings = new IsometricSettings();
            if (MySheet3DSettings == null) MySheet3DSettings = new Sheet3DSettings();
        }

        /// <summary>
        /// Makes Revit's main window the owner of a dialog.
        /// </summary>
        public static void SetWindowParent(Window w)
        {
            // The current process's main window is Revit's main window; owning the dialog by it
            // keeps the dialog above Revit, so set it before the window is shown.
            new WindowInteropHelper(w).Owner = Process.GetCurrentProcess().MainWindowHandle;
        }

        /// <summary>
        /// Needs InitAssembly to have run, because MyAssembly is the assembly the icon is read
        /// from.
        /// </summary>
        public static ImageSource SetWindowIconLANDELIA()
        {
            return LoadFromEmbeddedresources(MyAssembly, "icon.png");
        }

        /// <summary>
        /// Image from an embedded resource of the assembly.
        /// </summary>
        public static ImageSource LoadFromEmbeddedresources(Assembly asm, string resourceName)
        {
            using Stream stream = asm.GetManifestResourceStream(resourceName);
            // A resource that is not found gives a null image instead of an exception.
            if (stream == null) return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            // OnLoad decodes the whole stream during EndInit, so the image stays usable after the
            // using block disposes the stream.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }
    }
}
