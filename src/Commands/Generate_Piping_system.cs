/*
 * Runs the pipe wizard. After the current selection is checked, a WPF dialog edits the shared
 * MyPipeConnSettings, RevitImport builds a pipe type from those settings, and Revit is asked to
 * start placing that type. The placement request is only posted, and Revit carries it out after
 * Execute returns, so the command itself places nothing.
 */
using System;
using System.Web;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using System.Reflection;
using System.Resources;
using System.Windows;
using Autodesk.Revit.DB.Plumbing;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.FileIO;
using Microsoft.VisualBasic;

using System.Timers;

using CalvoMex.GlobalClass;
using CalvoMex.Data;


namespace CalvoMex
{
    [Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class Generate_Piping_system : IExternalCommand
    {
        #region Public Methods
        public string myAssemblyPath;
        public Assembly myAssembly;
        public virtual Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            GlobalClass.MyGlobals.CommandDatatoGlobals(commandData);
            StatusText.SetStatusTextGUI("pipe wizard hint");

            var exporter = new CalvoMex.BLogic.RevitImport(Data.AlgoliaDataConnect.AlgoliaDb);

            // This runs before the dialog, so it sees the selection the user made before starting
            // the command.
            exporter.CheckPreselectionforPipeWizard();

            Boolean? dialogreturnvalue = new WPF.FormWPFPipeConn(GlobalClass.MyGlobals.MyPipeConnSettings).ShowDialog();
            // Comparing the nullable result with true skips both a cancel (false) and a null
            // result.
            if (dialogreturnvalue == true)
            {
                Autodesk.Revit.DB.Plumbing.PipeType aPipeType;
                // A null out value means no type was produced, and the wizard stops without a
                // message.
                exporter.ExportBrandPipeType(GlobalClass.MyGlobals.MyPipeConnSettings, out aPipeType);

                // Start placement wizard                    
                if (aPipeType != null)
                {
                    // A non-graphical view also ends the command quietly here, after the type has
                    // already been exported.
                    if (exporter.CheckCurrentViewIsGraphical())
                    {
                        GlobalClass.MyGlobals.rvt_UIDocument.PostRequestForElementTypePlacement(aPipeType);
                    }
                }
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
