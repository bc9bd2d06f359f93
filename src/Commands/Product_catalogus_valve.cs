/*
 * Places a valve or fitting chosen from the product catalogue as a Revit family. Execute checks
 * the preselection, seeds the valve catalogue settings with place mode and shows the catalogue
 * dialog. The product group returned by the dialog then selects the valve or fittings settings
 * used to load the family, optionally set its default code, and place it. Nothing is placed if the
 * dialog is cancelled, loading fails or the active view is not graphical.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WPF = CalvoMex.WPF;

namespace CalvoMex
{
    /// <summary>
    /// Command to place valves
    /// Catalogus is a dialog to select products from the assortment which can be placed as revit families
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Product_catalogus_valve : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            BLogic.RevitImport exporter = new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
            exporter.CheckPreselectionforCatalogus(true);
            StatusText.SetStatusTextGUI("valves hint");
            GlobalClass.MyGlobals.MyCatalogusSettingsValve.catalogusMode = Data.CatalogusMode.CatalogusPlace;
            WPF.FormWPFCatalogue dlg = new WPF.FormWPFCatalogue(GlobalClass.MyGlobals.MyCatalogusSettingsValve,
                                                                   null, null, exporter.GetLANDELIAPipeTypes(GlobalClass.MyGlobals.rvt_Document));
            bool? dialogResult = dlg.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                FamilySymbol symbol = null;
                Data.CatalogusSettings cSettings;
                if (dlg.ProductGroup.Equals("valve"))
                {
                    cSettings = GlobalClass.MyGlobals.MyCatalogusSettingsValve;
                }
                else
                {
                    cSettings = GlobalClass.MyGlobals.MyCatalogusSettingsFittings;
                }
                bool loaded=false;
                // When regenerateFamily is set, the family is loaded with regeneration and no
                // default code is written; otherwise the plain load may be followed by the default
                // code step below.
                if (cSettings.regenerateFamily)
                {
                    loaded=exporter.LoadfamilyFromForm(cSettings, out symbol, true);
                }
                else
                {
                    loaded = exporter.LoadfamilyFromForm(cSettings, out symbol, false);
                    // Valves never get a default code; a fitting gets one only when exactly one
                    // item is selected, and that item becomes the type's code.
                    if(loaded && !dlg.ProductGroup.Equals("valve") && cSettings.selectedItemGroupItems != null && cSettings.selectedItemGroupItems.Count == 1)
                    {
                        //for fittings set the default code after loading family
                        string typecomments = cSettings.selectedItemGroupItems[0];//default item code 
                        exporter.SetFamilyTypeDefaultCode(GlobalClass.MyGlobals.rvt_Document, symbol.Family, symbol, typecomments);
                    }
                }
                if (loaded && symbol!=null)
                {
                    //place/insert family
                    if(exporter.CheckCurrentViewIsGraphical())
                    {
                        // placeByInsert chooses between inserting through the import logic now and
                        // posting a placement request that Revit runs after Execute returns.
                        if (cSettings.placeByInsert)
                        {
                            exporter.InsertFam(cSettings, symbol);
                        }
                        else
                        {
                            GlobalClass.MyGlobals.rvt_UIDocument.PostRequestForElementTypePlacement(symbol);
                        }
                    }
                }
            }
            // The status hint is reset whether or not anything was placed.
            StatusText.ResetStatusText();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
