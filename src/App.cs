/*
 * The ribbon is built first, so the button labels are looked up before this method loads the user
 * settings. After that it reads the settings from disk or creates defaults, activates the licence
 * from the stored e-mail and key, and stores the settings again.
 */
using System.Reflection;
using Autodesk.Revit.UI;

namespace CalvoMex
{
    /// <summary>
    /// Start of the add-in: Revit calls OnStartup when it loads CalvoMex.dll (CalvoMex.addin).
    /// Fills the globals, loads the user settings and licence, and creates the ribbon.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>Command classes, one ribbon button each.</summary>
        public static readonly string[] CommandClasses =
        {
            "CalvoMex.Product_catalogus_connection", "CalvoMex.Product_catalogus_valve", "CalvoMex.Generate_Piping_system",
            "CalvoMex.ChangePipeType", "CalvoMex.EditDiameter", "CalvoMex.Outlet_tee", "CalvoMex.Remove_pipe",
            "CalvoMex.Arm_over_under",
            "CalvoMex.Rotate_pipe", "CalvoMex.Cut_pipe", "CalvoMex.Disconnect", "CalvoMex.Set_Piping_system", "CalvoMex.Schedules",
            "CalvoMex.Isometric", "CalvoMex.Sheet3D",
            "CalvoMex.UpgradeTemplates", "CalvoMex.Settings", "CalvoMex.Information", "CalvoMex.Help",
        };

        public Result OnStartup(UIControlledApplication application)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            MyGlobals.InitAssembly(assembly);
            string tab = GUIStrings.GetGUIString("ribbon_tab");
            application.CreateRibbonTab(tab);
            RibbonPanel panel = application.CreateRibbonPanel(tab, GUIStrings.GetGUIString("ribbon_panel"));
            foreach (string commandClass in CommandClasses)
            {
                // E.g. the class ending in ".Cut_pipe" gives the button name "Cut_pipe" and the
                // label key "ribbon_Cut_pipe"; a class without a dot gives LastIndexOf -1, and the
                // whole string is used.
                string name = commandClass.Substring(commandClass.LastIndexOf('.') + 1);
                panel.AddItem(new PushButtonData(name, GUIStrings.GetGUIString("ribbon_" + name), assembly.Location, commandClass));
            }

            MyGlobals.MyUserSettings = Data.UserSettingsStore.LoadFromDisk(MyGlobals.MyAssemblyApplicationDataPath, out bool loaded);
            // When nothing could be read from disk, new settings are created and initialized in
            // their place.
            if (!loaded)
            {
                MyGlobals.MyUserSettings = new Data.RALRETIAClassUserSettings();
                MyGlobals.MyUserSettings.Initialize();
            }
            // The licence is validated on every startup with the e-mail and key stored in the
            // settings.
            MyGlobals.MyLicense.SetActivateData(MyGlobals.MyUserSettings.License_Email, MyGlobals.MyUserSettings.License_Key);
            Data.UserSettingsStore.SetUserSettings(MyGlobals.MyUserSettings, true);

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
