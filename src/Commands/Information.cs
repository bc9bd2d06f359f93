/*
 * Opens the website returned for the current assortment in the default browser, and does nothing
 * when that lookup returns an empty string.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalvoMex
{
    /// <summary>
    /// Command to open a browser containing information of the active product
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Information : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Globals are filled from the command data before any lookup, because the data layer
            // reads the active document and settings from them.
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            string website = Data.RALRETIAClassAssortment.AssortmentGetWebsite();
            if (website != "")
            {
                Tools.WebTools.LaunchURL(website);
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
