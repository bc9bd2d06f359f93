using System.IO;

namespace CalvoMex.Data
{
    public static class UserSettingsStore
    {
        /// <summary>
        /// Saves the settings into the json file
        /// </summary>
        /// <param name="userSettings"></param>
        public static bool SaveToDisk(string path, RALRETIAClassUserSettings userSettings)
        {
            var jt = new Tools.JSonTools();

            // The folder is created first so the file can be written on a first save.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return jt.SaveToDisk(path: path, name: SettingsFNam, data: userSettings);
        }

        public static void SetUserSettings(RALRETIAClassUserSettings settings, bool changedAssortment)
        {
            // First set the user specific settings
            if (settings.HideProductSeries == null)
            {
                // HIDDEN PRODUCT SERIES
                RALRETIAClassBrandSeries.ProductSeriesHidden = new System.Collections.Generic.List<string>();
            }
            else
            {
                // This stores the same list object, not a copy, so later edits to either list show
                // in both.
                RALRETIAClassBrandSeries.ProductSeriesHidden = settings.HideProductSeries;
            }

            // HIDDEN BRANDS
            RALRETIAClassBrandSeries.BrandSeriesHidden = RALRETIAClassAssortment.GetAssortmentLangHiddenBrandSeries();

            // We need to reload all user setting dependent variables how if the assortment has been changed.
            if (changedAssortment)
            {
                // APPROVALS
                RALRETIAClassApprovals.LoadRALRETIAClassApprovals();

                // BRANDS/SERIES
                RALRETIAClassBrandSeries.LoadRALRETIAClassBrandSeries();

                // ITEMGROUPS (Only where user setting dependent)
                RALRETIAClassItemGroups.LoadRALRETIAClassItemGroups();

                // SYSTEMSTYPES
                RALRETIAClassPipetype.LoadRALRETIAClassPipetype();

                // PIPECONNECTION
                RALRETIAClassPipeConnection.LoadRALRETIAClassPipeConnection();
            }
        }

        /// <summary>
        /// Loads the settings from the json file.
        /// </summary>
        public static RALRETIAClassUserSettings LoadFromDisk(string path, out bool loaded)
        {
            var jt = new Tools.JSonTools();
            // These defaults are returned when the file is missing or cannot be read. loaded is
            // then false.
            var settings = new RALRETIAClassUserSettings();
            settings.Initialize();
            loaded = jt.LoadFromDisk(path, SettingsFNam, out RALRETIAClassUserSettings read);
            if (loaded)
            {
                // A successful read replaces the defaults completely.
                settings = read;
                // Fix for previously use NL to EU and language to Dutch.
                if (settings.Assortment.Equals("NL"))
                {
                    settings.Assortment = "EU";
                    settings.Language = "nl-NL";
                }
                // CHANGES FROM 2.4.6 to 2.4.8 for cobicompatible.
                // Figured out something was wrong. Incorrect version file is loaded for NL. Not used. Time to use it to assign cobie for uk (2.4.5)
                if (settings.Assortment.Equals("UK"))
                {
                    System.Version.TryParse(settings.VersionInfo, out var VersionFile);
                    var VersionInfo = new System.Version("2.4.5.0");
                    // That means. UK is with Cobie
                    if (VersionFile != null && VersionFile.CompareTo(VersionInfo) <= 0)
                    {
                        settings.NBSCobiecompliant = true;
                    }
                }
                // Callers can rely on HideProductSeries never being null after a successful load.
                if (settings.HideProductSeries == null) { settings.HideProductSeries = new System.Collections.Generic.List<string>(); }
            }

            return settings;
        }
        /// <summary>
        /// Save and load both use this name, so changing it orphans existing settings files.
        /// </summary>
        public static string SettingsFNam = "Settings.dat";
    }
}
