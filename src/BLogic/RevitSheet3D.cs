/*
 * Finds a sheet view by name and makes it the active view. CreateAndAddSheet3D searches first.
 * When nothing matches, it calls CreateSheet3D inside a transaction group, which repeats the
 * lookup inside a transaction and returns the sheet or null. A null result leaves the active view
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using Level = Autodesk.Revit.DB.Level;
using Autodesk.Revit.Exceptions;
using CalvoMex.Data;


namespace CalvoMex.BLogic
{
    internal static class RevitSheet3D
    {
        /// <summary>
        /// Function to find a sheet with the given name
        /// </summary>
        /// <param name="uiDocument"></param>
        /// <param name="sheetName"></param>
        /// <returns></returns>
        public static ViewSheet? findSheet3D(UIDocument uiDocument, string sheetName)
        {
            var viewCollector = new FilteredElementCollector(uiDocument.Document);
            viewCollector.OfClass(typeof(ViewSheet));
            var viewSheets = viewCollector.ToElements().Cast<ViewSheet>();
            
            // Names are compared ignoring case under the invariant culture, so "Iso 1" and "ISO 1"
            // both match; the first sheet in collector order wins.
            foreach (var viewSheet in viewSheets)
            {
                if (viewSheet.Name.Equals(sheetName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return viewSheet;
                }
            }
            return null;
        }

        /// <summary>
        /// Activates the sheet only when one is found. If the inner step throws, the transaction
        /// group is rolled back and the exception rethrown; otherwise Assimilate merges it into one
        /// undo entry.
        /// </summary>
        public static void CreateAndAddSheet3D(UIDocument uiDocument, 
            Sheet3DSettings sheet3DSettings,
            IList<ElementId> ids)
        {
            var sheet = findSheet3D(uiDocument, sheet3DSettings.SheetName);
            if (sheet == null)
            {
                using (TransactionGroup tg = new TransactionGroup(uiDocument.Document))
                {
                    tg.Start("Create Isometric group");
                    try
                    {
                        sheet = CreateSheet3D(uiDocument,
                            sheet3DSettings,
                            ids);
                    }
                    catch (Exception general)
                    {
                        tg.RollBack();
                        throw;
                    }

                    tg.Assimilate();
                }
            }
            
            if (sheet != null)
            {
                uiDocument.ActiveView = sheet;
            }
        }

        /// <summary>
        /// Looks up the sheet with the configured name inside a transaction
        /// </summary>
        private static ViewSheet? CreateSheet3D(
            UIDocument uiDocument,
            Sheet3DSettings sheet3DSettings,
            IList<ElementId> ids)
        {
            var doc = uiDocument.Document;
            using (Transaction t = new Transaction(doc))
            {
                t.Start("Create Sheet3D");
                ViewSheet? viewSheet;

                try
                {
                    viewSheet = findSheet3D(uiDocument, sheet3DSettings.SheetName);
                }
                catch (Exception generalEx)
                {
                    t.RollBack();
                    throw;
                }
                
                // Commits even though the lookup itself changes nothing in the document.
                t.Commit();

                return viewSheet;
            }
        }
        
        /// <summary>
        /// List of built-in parameters holding only the mark parameter.
        /// </summary>
        static BuiltInParameter[] s_skipParameters = new BuiltInParameter[]
        {
            BuiltInParameter.ALL_MODEL_MARK
        };
    }
}
