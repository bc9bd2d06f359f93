/*
 * Holds one user's settings, such as assortment, language, compliance flags, license fields,
 * outer-diameter options and hidden product series. Initialize fills the defaults from the
 * machine's current region and installed UI language. The other methods derive update and
 * product-page URLs from the assortment, or test Assortment and Language for exact values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalvoMex.Data
{
    /// <summary>
    /// Its Assortment, Language and NominalUseOuter fields drive the lookups in the pipe type,
    /// template and solution tables.
    /// </summary>
    public class RALRETIAClassUserSettings
    {
        public string Assortment;
        public string Language;

        public bool NLRScompliant;
        public bool UOBcompliant;
        public bool BERScompliant;
        public bool NBSCobiecompliant;

        public string License_Email;
        public string License_Key;

        public bool NominalUseOuter;
        public bool NominalUseOuterDN;

        public List<string> HideProductSeries;

        public string VersionInfo;

        /// <summary>
        /// Chooses the assortment from the current region, then the language from the installed UI
        /// language, but only for the EU assortment. For example, a region in none of the three
        /// region tables with a Swedish UI gives "EU" and "sv-SE". Only nl-NL, de-DE, fr-FR, sv-SE
        /// and en-GB are produced here.
        /// </summary>
        public void Initialize()
        {
            string tworegion = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            //regions
            if (RALRETIAClassRegions.Region_AM.ContainsKey(tworegion))
            {
                Assortment = "US";
            }
            else if (RALRETIAClassRegions.Region_ME.ContainsKey(tworegion) || RALRETIAClassRegions.Region_UK.ContainsKey(tworegion))
            {
                Assortment = "UK";
            }
            else
            {
                Assortment = "EU";
            }
            NLRScompliant = false;
            BERScompliant = false;
            UOBcompliant = false;
            string twolang = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;

            //languages
            if (Assortment.Equals("EU"))
            {
                if (twolang.Equals("nl"))
                {
                    Language = "nl-NL";
                    // NLRScompliant is set only for a Dutch UI in region NL.
                    NLRScompliant = tworegion.Equals("NL");
                }
                else if (twolang.Equals("de"))
                {
                    Language = "de-DE";
                }
                else if (twolang.Equals("fr"))
                {
                    Language = "fr-FR";
                }
                else if (twolang.Equals("sv"))
                {
                    Language = "sv-SE";
                }
                else
                {
                    Language = "en-GB";
                }
            }
            else
            {
                Language = "en-GB";
            }
            // NBSCobiecompliant follows the assortment alone: true only for "UK".
            NBSCobiecompliant = Assortment.Equals("UK");
            NominalUseOuter = false;
            NominalUseOuterDN = false;
            License_Email = "";
            License_Key = "";
            HideProductSeries = new List<string>();
            VersionInfo = "";
        }

        /// <summary>
        /// Appends the setup file name, a test variant when PluginTest is set, to the assortment's
        /// update base URL. If the assortment has no update base URL, the EU English one is used
        /// instead.
        /// </summary>
        public string GetUpdateURL()
        {
            string exepath;
            if (GlobalClass.MyGlobals.PluginTest)
            {
                exepath = "Setup_Lorbevia-IPS_Revit_AddIn_Test.xml";
            }
            else
            {
                exepath = "Setup_Lorbevia-IPS_Revit_AddIn.xml";
            }
            string url = RALRETIAClassAssortment.AssortmentGetWebsiteUpdate();
            if (url.Equals(""))
            {
                url = RALRETIAClassAssortment.AssortmentGetWebsiteUpdateEU_enGB();
            }
            url += exepath;
            return url;
        }

        /// <summary>
        /// The code is lower-cased and followed by "/", e.g. "AB12" gives the product base plus
        /// "ab12/".
        /// </summary>
        public string GetProductsURL(string code)
        {
            return RALRETIAClassAssortment.AssortmentGetWebsiteProdDetails() + code.ToLower() + "/"; //id
        }

        public bool AssortmentIsEU_enGB()
        {
            return Assortment.Equals("EU") && Language.Equals("en-GB");
        }

        public bool AssortmentIsEU_nlNL()
        {
            return Assortment.Equals("EU") && Language.Equals("nl-NL");
        }
        public bool AssortmentIsEU_SE()
        {
            return Assortment.Equals("EU") && Language.Equals("sv-SE");
        }
        public bool AssortmentIsEU_nlBE()
        {
            return Assortment.Equals("EU") && Language.Equals("nl-BE");
        }
        /// <summary>
        /// True for either Belgian language tag; AssortmentIsEU_nlBE accepts only nl-BE.
        /// </summary>
        public bool AssortmentIsEU_BE()
        {
            return Assortment.Equals("EU") && (Language.Equals("nl-BE") || Language.Equals("fr-BE"));
        }

        public bool AssortmentIsEU_frFR()
        {
            return Assortment.Equals("EU") && Language.Equals("fr-FR");
        }

        public bool AssortmentIsUK()
        {
            return Assortment.Equals("UK");
        }
    }
}
