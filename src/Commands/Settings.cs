/*
 * Shows the user settings dialog and, when the settings changed, reconnects to the product
 * database, reloads product objects, saves the settings and applies them. The assortment and
 * language in effect before the dialog are kept. When connecting or loading fails, they are
 * restored and the database is reconnected with them.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace CalvoMex
{
    /// <summary>
    /// Command to show user settings and save user settings after ok
    /// At startup of Revit the settings are loaded
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Settings : IExternalCommand
    {
        public string myAssemblyPath;
        public System.Reflection.Assembly myAssembly;

        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            string assortment = GlobalClass.MyGlobals.MyUserSettings.Assortment;
            string language = GlobalClass.MyGlobals.MyUserSettings.Language;

            WPF.FormWPFSettings dlg = new WPF.FormWPFSettings(GlobalClass.MyGlobals.MyUserSettings);
            bool? dialogResult = dlg.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                if (dlg.UserSettingsChanged)
                {
                    bool connected = Data.AlgoliaDataConnect.AlgoliaDb.ConnectAlgolia();
                    if(connected)
                    {
                        connected = Data.AlgoliaDataConnect.AlgoliaDb.LoadAlgoliaProductObjects();
                        if (connected)
                        {
                            // Saving happens only after a successful connect and load; when saving
                            // returns false, license activation and applying the settings are
                            // skipped, and no restore follows.
                            if (Data.UserSettingsStore.SaveToDisk(GlobalClass.MyGlobals.MyAssemblyApplicationDataPath, GlobalClass.MyGlobals.MyUserSettings))
                            {
                                GlobalClass.MyGlobals.MyLicense.SetActivateData(GlobalClass.MyGlobals.MyUserSettings.License_Email,
                                                                            GlobalClass.MyGlobals.MyUserSettings.License_Key);
                                // The second argument is true only when the assortment differs
                                // from the value held before the dialog.
                                Data.UserSettingsStore.SetUserSettings(GlobalClass.MyGlobals.MyUserSettings, !assortment.Equals(GlobalClass.MyGlobals.MyUserSettings.Assortment));
                            }
                        }
                    }
                    if (!connected)
                    {
                        System.Windows.MessageBox.Show("Could not connect to selected product database", "Contoso Piping Tools", MessageBoxButton.OK);
                        // Only assortment and language are restored; any other edited fields stay
                        // in the settings object.
                        GlobalClass.MyGlobals.MyUserSettings.Assortment = assortment;
                        GlobalClass.MyGlobals.MyUserSettings.Language = language;
                        // The reconnect uses the restored assortment and language, so the product
                        // data follows the earlier settings again.
                        connected = Data.AlgoliaDataConnect.AlgoliaDb.ConnectAlgolia();
                        if (connected)
                        {
                            connected = Data.AlgoliaDataConnect.AlgoliaDb.LoadAlgoliaProductObjects();
                        }
                    }
                    else if (!GlobalClass.MyGlobals.MyLicense.Activated)
                    {
                        // Shown after a successful connect and load when the license is still not
                        // activated.
                        System.Windows.MessageBox.Show(GUIStrings.GetGUIString("forms_errornotactivated"), "Contoso Piping Tools", MessageBoxButton.OK);                    }
                }
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
