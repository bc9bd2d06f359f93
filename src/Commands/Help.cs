/*
 * Opens a help page in the browser by trying up to three addresses in turn and stopping at the
 * first that WebTools reports as reachable. The first is the assortment's help page. The second is
 * the plugin page, with its .de or .fr part turned into .eu. The third is the design service page,
 * tried only when the plugin address contains .eu. If none of them answers, nothing opens and the
 * command still returns Succeeded.
 */
using System;
using System.Web;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using System.Windows;
using Autodesk.Revit.DB.Plumbing;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.FileIO;
using Microsoft.VisualBasic;

using CalvoMex.Data;
using CalvoMex.GlobalClass;
using CalvoMex.Tools;

namespace CalvoMex
{
    [Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Help : IExternalCommand
    {
        #region Public Methods
        public virtual Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);

            string informationButtonHREF = RALRETIAClassAssortment.AssortmentGetWebsiteHelp();
            bool success = false;
            if (WebTools.URLExists(informationButtonHREF))
            {
                WebTools.LaunchURL(informationButtonHREF);
                success = true;
            }
            else
            {
                // Backup to Plugin website
                informationButtonHREF = RALRETIAClassAssortment.AssortmentGetWebsitePlugin();
                // Only one branch applies: an address with .de gets .eu and the .fr check is
                // skipped. For example, a plugin address ending in .fr becomes the same address
                // ending in .eu. Replace changes every occurrence of the text in the address.
                if (informationButtonHREF.Contains(".de"))
                {
                    informationButtonHREF = informationButtonHREF.Replace(".de", ".eu");
                }
                else if (informationButtonHREF.Contains(".fr"))
                {
                    informationButtonHREF = informationButtonHREF.Replace(".fr", ".eu");
                }
                if (WebTools.URLExists(informationButtonHREF))
                {
                    WebTools.LaunchURL(informationButtonHREF);
                    success = true;
                }
                // success can only be true here if the plugin address just opened, because a help
                // page that opened never enters this branch.
                if (!success)
                {
                    // The check runs on the rewritten address, so a plugin address that had .de or
                    // .fr also qualifies.
                    if (informationButtonHREF.Contains(".eu"))
                    {
                        // Backup to Assortment Design Service website
                        informationButtonHREF = RALRETIAClassAssortment.AssortmentGetWebsiteDesignService();
                        if (WebTools.URLExists(informationButtonHREF))
                        {
                            WebTools.LaunchURL(informationButtonHREF);
                        }
                    }
                }
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application)
        {
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        #endregion
    }
}
