/*
 * Places a fitting or valve chosen from the product catalogue as a Revit family. Execute seeds the
 * fittings catalogue settings with place mode and shows the catalogue dialog. It then works on
 * whichever global settings object matches the product group the user picked, so a valve may be
 * placed from here. It loads or regenerates the family, may write a default item code, and then
 * either inserts the family through the import logic or posts a placement request to Revit.
 * PlaceFamily offers interactive placement of a given symbol while listening for document changes.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using WPF = CalvoMex.WPF;

namespace CalvoMex
{
    /// <summary>
    /// Command to place connections
    /// Catalogus is a dialog to select products from the assortment which can be placed as revit families
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Product_catalogus_connection : IExternalCommand
    {
        public bool PlaceFamily(ExternalCommandData commandData, FamilySymbol symbol)
        {
            bool retVal = false;
            Document document = GlobalClass.MyGlobals.rvt_Document;
            UIDocument uidocument = GlobalClass.MyGlobals.rvt_UIDocument;
            Autodesk.Revit.ApplicationServices.Application appl = GlobalClass.MyGlobals.rvt_Application;
            // The handler is attached only for the duration of the placement prompt and is removed
            // afterwards, both when placement finishes and when the user cancels.
            appl.DocumentChanged += OnDocumentChanged;
            try
            {
                uidocument.PromptForFamilyInstancePlacement(symbol);
                // retVal becomes true only when the prompt returns normally; a user cancel leaves
                // it false.
                retVal = true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            appl.DocumentChanged -= OnDocumentChanged;
            return retVal;
        }

        void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            int addedCount = e.GetAddedElementIds().Count;
        }

        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            BLogic.RevitImport exporter = new BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);
            exporter.CheckPreselectionforCatalogus(false);
            StatusText.SetStatusTextGUI("connections hint");
            GlobalClass.MyGlobals.MyCatalogusSettingsFittings.catalogusMode = Data.CatalogusMode.CatalogusPlace;
            WPF.FormWPFCatalogue dlg = new WPF.FormWPFCatalogue(GlobalClass.MyGlobals.MyCatalogusSettingsFittings,
                                                                   null, null, exporter.GetLANDELIAPipeTypes(GlobalClass.MyGlobals.rvt_Document));
            bool? dialogResult = dlg.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                FamilySymbol symbol = null;
                Data.CatalogusSettings cSettings;
                // The dialog's product group, not the command, decides the settings: "valve"
                // selects the valve settings, and any other group selects the fittings settings.
                if (dlg.ProductGroup.Equals("valve"))
                {
                    cSettings = GlobalClass.MyGlobals.MyCatalogusSettingsValve;
                }
                else
                {
                    cSettings = GlobalClass.MyGlobals.MyCatalogusSettingsFittings;
                }
                bool loaded=false;
                if (cSettings.regenerateFamily)
                {
                    loaded=exporter.LoadfamilyFromForm(cSettings, out symbol, true);
                }
                else
                {
                    loaded = exporter.LoadfamilyFromForm(cSettings, out symbol, false);
                    // A default code is written only for non-valve products loaded without
                    // regeneration when exactly one item is selected; for a list ["A"] the code
                    // "A" is stored on the family type, while two items or none leave it unset.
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
                        if (cSettings.placeByInsert)
                        {
                            exporter.InsertFam(cSettings, symbol);
                        }
                        else
                        {
                            // The request is queued and carried out by Revit after this command
                            // returns, so the user places the instance interactively once Execute
                            // has finished.
                            GlobalClass.MyGlobals.rvt_UIDocument.PostRequestForElementTypePlacement(symbol);
                        }
                    }
                }
            }
            StatusText.ResetStatusText();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
