using Autodesk.Revit.UI;
using CalvoMex.Data;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System;

namespace CalvoMex.BLogic
{
    /// <summary>
    /// ISOMETRIC:
    /// 1. find (and delete) old isometrics (in case of having 2 in the same project)
    /// 2. create an isometric according to specification (name) in the data files
    /// </summary>
    static class RevitIsometric
    {
        /// <summary>
        /// Returns the first 3D view whose name matches, ignoring case under invariant culture.
        /// Returns null when no view matches.
        /// </summary>
        public static Autodesk.Revit.DB.View3D findView3D(UIDocument uiDocument, string isometricName)
        {
            FilteredElementCollector collector = new FilteredElementCollector(uiDocument.Document);

            // if we don't specify the class filter we will get a FilteredElementCollector that includes all elements of all types in the document
            // it will throw the exception when converting to View3D
            collector.OfClass(typeof(View3D));
            var views = collector.ToElements().Cast<Autodesk.Revit.DB.View3D>();

            foreach (Autodesk.Revit.DB.View3D v in views)
            {
                if (v.Name.Equals(isometricName, StringComparison.InvariantCultureIgnoreCase))
                    return v;
            }
            return null;
        }

        /// <summary>
        /// An existing view with this name is only activated. The ids are not applied to it again,
        /// so filtering only happens when the view is first created.
        /// </summary>
        public static void CreateAndAddIsometric(UIDocument uiDocument, IsometricSettings isometricSettings, IList<ElementId> ids)
        {
            View3D view3D = findView3D(uiDocument, isometricSettings.IsometricName);

            if (view3D == null)
            {

                // The group collects the inner transaction, and Assimilate turns it into one undo
                // step. On an exception the group is rolled back and the exception rethrown, so a
                // half-made view is never left behind.
                using (TransactionGroup tg = new TransactionGroup(uiDocument.Document))
                {
                    tg.Start("Create Isometric group");
                    try
                    {
                        view3D = CreateIsometric(uiDocument, isometricSettings, ids);
                    }
                    catch (Exception)
                    {
                        tg.RollBack();
                        throw;
                    }
                    tg.Assimilate();
                }
            }

            // set active view to be isometric we create
            if (view3D != null)
            {
                // This runs after the transaction group has closed, because Revit refuses to
                // change the active view while a transaction is open.
                uiDocument.ActiveView = view3D;
            }
        }

        private static View3D CreateIsometric(UIDocument uiDocument, IsometricSettings isometricSettings, IList<ElementId> ids)
        {
            Document doc = uiDocument.Document;

            View3D view3D = null;
            using (Transaction t = new Transaction(doc))
            {
                t.Start("Create Isometric");
                try
                {
                    // The view is searched for again inside the transaction. If it is found, it is
                    // not recreated, and only the filtering below is applied.
                    view3D = findView3D(uiDocument, isometricSettings.IsometricName);
                    if (view3D == null)
                    {
                        // First() throws when the document has no three-dimensional view family
                        // type. The catch below then rolls back the transaction.
                        var viewFamilyType =
                          from elem in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                          let type = elem as ViewFamilyType
                          where type.ViewFamily == ViewFamily.ThreeDimensional
                          select type;

                        // There may be a threeD not of the isometric view type, but the first one found will be.
                        view3D = View3D.CreateIsometric(doc, viewFamilyType.First().Id);

                        // if create new isometric
                        if (view3D != null)
                        {
                            // name the view
                            view3D.Name = isometricSettings.IsometricName;
                            // set Cropbox to be 3D
                            view3D.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION).Set(3);
                            // save current view as default view
                            view3D.SaveOrientationAndLock();
                        }
                    }

                    // if view is found or created
                    if (view3D != null)
                    {
                        // filter element in these 2 cases
                        if (isometricSettings.Filter_Selection || isometricSettings.Filter_SystemType)
                        {
                            // Stays empty when no element matches the system type.
                            ICollection<ElementId> filteredIds = new List<ElementId>();
                            if (isometricSettings.Filter_SystemType)
                            {
                                // if user didn't select a group of elements, the for loop will then happen for all elements
                                if (!isometricSettings.Filter_Selection)
                                {
                                    // Without a user selection, ids is replaced by every
                                    // FamilyInstance in the document. Pipes are not family
                                    // instances, so in this case they never pass the system type
                                    // filter.
                                    var collector = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfClass(typeof(FamilyInstance));
                                    ids = collector.ToElementIds().ToList();
                                }

                                // perform filtation
                                foreach (var id in ids)
                                {
                                    Element tElem = doc.GetElement(id);
                                    // The parameter is looked up by its display name. Elements
                                    // without it are skipped.
                                    var param = tElem.LookupParameter("System Type");

                                    // The comparison is ordinal and case-sensitive. A null value
                                    // string gives null, and "== true" turns that into a
                                    // non-match.
                                    if ((param != null) && (param.AsValueString()?.Equals(isometricSettings.SystemType) == true))
                                    {
                                        filteredIds.Add(id);
                                    }
                                }
                            }

                            // else taking all ids selected
                            else
                            {
                                filteredIds = new List<ElementId>(ids);
                            }

                            // Temporary isolation is applied first because the conversion below
                            // acts on the view's current temporary hide/isolate state. Together
                            // they keep the isolation stored with the view.
                            view3D.IsolateElementsTemporary(filteredIds);
                            view3D.ConvertTemporaryHideIsolateToPermanent();
                        }
                    }
                }
                catch (Exception)
                {
                    // Rolling back and rethrowing also makes the enclosing transaction group roll
                    // back.
                    t.RollBack();
                    throw;
                }
                t.Commit();
                return view3D;
            }
        }

        static private BuiltInParameter[] s_skipParameters = {
      BuiltInParameter.ROOM_LEVEL_ID
    };
    }
}
