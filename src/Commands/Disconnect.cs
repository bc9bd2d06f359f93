/*
 * Lets the user pick elements one after another and disconnects each one from its neighbour, until
 * a pick returns nothing. For each pick, RevitImport finds a connector on the element near the
 * picked point and the neighbouring connector it touches. It then disconnects that pair and
 * reselects the picked element. A status hint stays set for the whole loop and is reset at the
 * end. In a non-graphical view the command only shows a message.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using CalvoMex.Data;
using CalvoMex.GlobalClass;

namespace CalvoMex
{
    [Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Disconnect : IExternalCommand
    {
        #region Public Methods
        public virtual Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            StatusText.SetStatusTextGUI("disconnect_hint");

            var exporter = new CalvoMex.BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);

            // *** Disconnect ***
            if (exporter.CheckCurrentViewIsGraphical())
            {
                // The loop ends only when the pick step returns null.
                Boolean again = true;
                while (again)
                {
                    SmartConnection myconnector = null;
                    SmartConnection myneighbor = null;
                    // Clearing here keeps the element reselected in the previous round out of the
                    // next pick.
                    exporter.SelectionClear();
                    // select single fitting and get closest connector
                    Element e;
                    XYZ location;
                    e = exporter.PreselectionorSelectForEditSingleAccFittPipe(out location, null, true, GUIStrings.GetGUIString("disconnect_selectelement"));
                    // disconnect an element if fitting
                    if (e != null)
                    {
                        // If no connected neighbour is found, the loop just asks for the next
                        // element.
                        if (exporter.GetConnectedElements(GlobalClass.MyGlobals.rvt_Document, e, location, -1, out myconnector, out myneighbor))
                        {
                            // The connElem members of both SmartConnection results are the pair
                            // that gets disconnected. If the disconnect fails, the selection stays
                            // cleared.
                            if (exporter.DisconnectElements(GlobalClass.MyGlobals.rvt_Document, myconnector.connElem, myneighbor.connElem))
                            {
                                // Preselection to fitting
                                exporter.SelectionClear();
                                List<ElementId> selectedIds = new List<ElementId>();
                                selectedIds.Add(e.Id);
                                // Selecting the freed element shows the user which element was
                                // just disconnected.
                                GlobalClass.MyGlobals.rvt_UIDocument.Selection.SetElementIds(selectedIds);
                            }
                        }
                    }
                    else
                    {
                        again = false;
                    }
                }
            }
            else
            {
                System.Windows.MessageBox.Show(GUIStrings.GetGUIString("activeview"), GUIStrings.GetGUIString("disconnect_title"), System.Windows.MessageBoxButton.OK);
            }
            StatusText.ResetStatusText();

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application)
        {
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        #endregion
    }
}
