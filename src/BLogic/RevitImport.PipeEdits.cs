/*
 * Edits pipes and fittings in a Revit model. It can change a coupling type's default diameter by
 * editing its family and reloading it, swap fitting or valve types while keeping their pipe
 * connections, remove a pipe and close the gap it leaves, rotate a set of elements about a pipe's
 * axis, load tee and outlet families, create takeoff fittings and split a pipe in two. Most public
 * entry points open and commit or roll back their own Transaction. RotatePipeLow, CreateTakeOff
 * and SplitPipeAtPoint open none, so the caller must already have one open. RemovePipe wraps
 * RemovePipeTrans in a TransactionGroup, which then either cuts the pipe through CutPipeLow or
 * removes it through RemovePipeLow, which opens its own transaction.
 */
using CalvoMex.Data;
using CalvoMex.Tools;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Document = Autodesk.Revit.DB.Document;
using Line = Autodesk.Revit.DB.Line;
using Plumbing = Autodesk.Revit.DB.Plumbing;

namespace CalvoMex.BLogic
{
    /// <summary>
    /// RevitImport holds taking objects from the database, checking if they exist in the database, 
    /// retrieving the template from the database and placing them, automatically connected with other pipes
    /// </summary>
    public partial class RevitImport
    {
        #region Set values
        /// <summary>
        /// Returns true when the type already has the wanted DN1 or when the edited family was
        /// reloaded, and false when any exception is raised. The check uses a throwaway instance of
        /// sym. The change is made in the family document through
        /// SetTypeDefaultCouplingFlangeDimensions, saved to a temporary .rfa file and loaded back
        /// into doc.
        /// </summary>
        public bool SetFamilyTypeCouplingDefaultDiameter(Document doc, Family family, FamilySymbol sym, double NewDN1)
        {
            bool retval = false;
            try
            {
                using (Transaction tr = new Transaction(doc))
                {
                    // The instance exists only so its DN1 value can be read; the rollback below
                    // discards it, so the check leaves the model unchanged.
                    tr.Start("Create test instace");

                    // First, create the family instance
                    XYZ location = new XYZ(0, 0, 0);
                    FamilyInstance FI = doc.Create.NewFamilyInstance(location, sym, StructuralType.NonStructural);
                    if (FI != null)
                    {
                        Parameter NewDN1_pf = FI.LookupParameter("DN1");
                        if (NewDN1_pf != null && NewDN1_pf.HasValue)
                        {
                            // Compares with a tolerance rather than equality. For example, a
                            // stored 0.30005 against a requested 0.3 differs by 0.00005, which is
                            // under 0.0001, so the family edit is skipped.
                            retval = (Math.Abs(NewDN1_pf.AsDouble() - NewDN1) < 0.0001);
                        }
                    }
                    tr.RollBack();
                }

                if (!retval)
                {
                    retval = true;
                    if (retval)
                    {
                        Document famDoc = null;
                        if (family.IsEditable)
                        {
                            try
                            {
                                // EditFamily can throw; the exception is swallowed and a null
                                // famDoc then makes retval false.
                                famDoc = doc.EditFamily(family);
                            }
                            catch (Exception)
                            {
                            }
                            retval = famDoc != null;
                        }
                        if (retval)
                        {
                            using (Transaction tr = new Transaction(famDoc))
                            {
                                tr.Start("Load Family2");

                                FamilyManager famMgr = famDoc.FamilyManager;
                                // The defaults are set on the family type whose name matches sym,
                                // inside the family document's own transaction.
                                SetTypeDefaultCouplingFlangeDimensions(famMgr, sym.Name, NewDN1);

                                if (retval) tr.Commit();
                                else tr.RollBack();
                            }
                        }
                        if (retval && famDoc != null)
                        {
                            string filePath = Path.Combine(Path.Combine(new string[] { GlobalClass.MyGlobals.MyTempPath, family.Name + ".rfa" }));
                            // Any older file with the same family name is removed first, so the
                            // save below writes a fresh file under that exact name.
                            if (File.Exists(filePath)) File.Delete(filePath);       // such file in LANDELIA script temp folder will overwrite it!

                            // Save as temporary new project
                            SaveAsOptions opt = new SaveAsOptions();
                            opt.OverwriteExistingFile = true;
                            famDoc.SaveAs(filePath, opt);
                            // Closed without saving again, because SaveAs has already written the
                            // edited family to filePath.
                            famDoc.Close(false);

                            // Reload family
                            using (Transaction tr = new Transaction(doc, "reload family."))
                            {
                                tr.Start();
                                // Loading replaces the local family reference with the reloaded
                                // one. The temporary file is deleted right after the load, whether
                                // or not the load succeeded.
                                retval = LoadRevitFamilyFile(doc, filePath, out family);
                                File.Delete(filePath);
                                if (retval) tr.Commit();
                                else tr.RollBack();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// set_fitting_instance_dimensions
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="familyInstance"></param>
        /// <param name="selectedDiameters"></param>
        /// <returns></returns>
        public bool SetFittingInstanceDimensions(Document doc, FamilyInstance familyInstance, string selectedDiameters)
        {
            bool bRetval = false;

            using (Transaction t = new Transaction(doc))
            {
                t.Start("Create test instace");

                try
                {
                    bRetval = SetFittingInstanceDimensions(familyInstance, selectedDiameters);
                }
                catch (Exception e)
                {
                    bRetval = false;
                }
                if (bRetval)
                {
                    t.Commit();
                }
                else
                {
                    t.RollBack();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Swaps the valve's type for the catalogue item named in selectedDiameters. It returns
        /// false, and opens no transaction, when no catalogue settings can be read from the element
        /// or when no CODE token is found.
        /// </summary>
        public bool SetValveInstanceDimensions(Document doc, Element element, string selectedDiameters)
        {
            bool retval = false;
            CatalogusSettings settings1 = new CatalogusSettings(CatalogusMode.CatalogusReplace);
            settings1.selectedProductGroup = "valve";
            if (GetCatalogusSettingsFromElement(element, true, ref settings1))
            {
                // Tokens are separated by single spaces; extra spaces give empty tokens, and those
                // can never match the CODE prefix.
                selectedDiameters = selectedDiameters.Trim(' ');
                string[] sub = selectedDiameters.Split(' ');
                string itemCode = "";
                foreach (string s in sub)
                {
                    if (s.StartsWith("CODE"))
                    {
                        // Takes the text after the first underscore. For example, the token
                        // "CODE_12345" gives "12345". A token without an underscore makes IndexOf
                        // return -1, so the whole token is kept, and "CODE" gives "CODE".
                        itemCode = s.Substring(s.IndexOf("_") + 1, s.Length - s.IndexOf("_") - 1);
                        break;
                    }
                }
                if (!itemCode.Equals(""))
                {
                    // Narrows the settings to exactly this one item before the family is loaded.
                    settings1.selectedItemGroupItems.Clear();
                    settings1.selectedItemGroupItems.Add(itemCode);
                    retval = true;
                    FamilySymbol sym;
                    // If the first load attempt fails, it is retried with the third argument set
                    // to true.
                    retval = LoadfamilyFromForm(settings1, out sym, false);
                    if (!retval)
                    {
                        retval = LoadfamilyFromForm(settings1, out sym, true);
                    }
                    if (retval && sym != null)
                    {
                        using (Transaction t = new Transaction(doc))
                        {
                            t.Start("Create valve family type");
                            try
                            {
                                FamilyInstance familyInstance = element as FamilyInstance;
                                // An element that is not a FamilyInstance is left unchanged, but
                                // the transaction still commits and the method returns true.
                                if (familyInstance != null)
                                {
                                    familyInstance.Symbol = sym;
                                }
                            }
                            catch (Exception e)
                            {
                                retval = false;
                            }
                            if (retval)
                            {
                                t.Commit();
                            }
                            else
                            {
                                t.RollBack();
                                return false;
                            }
                        }
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// set_instance_dimensions
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="element"></param>
        /// <param name="sym"></param>
        /// <param name="itemCode"></param>
        /// <param name="valve"></param>
        /// <returns></returns>
        public bool SetInstanceDimensions(Document doc, Element element, FamilySymbol sym, string itemCode, bool valve)
        {
            bool retval = false;
            if (sym != null)
            {
                using (Transaction t = new Transaction(doc))
                {
                    t.Start("Create valve family type");
                    try
                    {
                        FamilyInstance familyInstance = element as FamilyInstance;
                        if (familyInstance != null)
                        {
                            // A family symbol must be activated before it can be assigned to an
                            // instance in the Revit API.
                            if (!sym.IsActive)
                            {
                                sym.Activate();
                            }
                            Connector[] connectors = RevitHelperConnector.GetConnectorArray(familyInstance);

                            // get the connected tubes for offset

                            List<Connector> connectee = new List<Connector>();
                            if (connectors != null)
                            {
                                foreach (Connector c in connectors)
                                {
                                    if (c.IsConnected)
                                    {
                                        ConnectorSet cSet = c.AllRefs;
                                        Connector cRef = null;
                                        // Keeps the first referencing connector owned by another
                                        // element that is an End, Curve or Physical connector;
                                        // logical links are skipped.
                                        foreach (Connector cr in cSet)
                                        {
                                            if (cr.Owner.Id != c.Owner.Id)
                                            {
                                                if (cr.ConnectorType == ConnectorType.End || cr.ConnectorType == ConnectorType.Curve || cr.ConnectorType == ConnectorType.Physical)
                                                {
                                                    cRef = cr;
                                                    break;
                                                }
                                            }
                                        }
                                        if (cRef != null)
                                        {
                                            connectee.Add(cRef);
                                            // Only connectors recorded in connectee are reattached
                                            // later, so a link whose partner was not found in the
                                            // loop above stays as it was.
                                            cRef.DisconnectFrom(c);
                                        }
                                    }
                                }
                            }

                            familyInstance.Symbol = sym;
                            retval = true;
                            if (!valve)
                            {
                                // Type default dimensions are applied to non-valve fittings only.
                                SetTypeDefaultDimensionsToFamilyInstance(doc, familyInstance, valve, itemCode);
                            }
                            connectors = RevitHelperConnector.GetConnectorArray(familyInstance);
                            foreach (var item in connectee)
                            {
                                if (!item.IsConnected)
                                {
                                    // Matches by position. For example, a neighbour at (1,0,0)
                                    // with new connectors at (0.9,0,0) and (-1,0,0) is joined to
                                    // the first, which is 0.1 away instead of 2.
                                    Connector cFound = RevitHelperConnector.NearestConnector(connectors, item.Origin);
                                    if (cFound != null)
                                    {
                                        item.ConnectTo(cFound);
                                        try
                                        {
                                            // Moves the neighbour's connector onto the new one so
                                            // the joint closes; if that origin cannot be set, the
                                            // exception is ignored and the connection is kept.
                                            item.Origin = cFound.Origin;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }

                        // change flanges into multiport flange
                        RevitHelperFittings.ChangeFlangeIntoMultiPort(doc, familyInstance);
                    }
                    catch (Exception e)
                    {
                        retval = false;
                    }
                    if (retval)
                    {
                        t.Commit();
                    }
                    else
                    {
                        t.RollBack();
                        return false;
                    }
                }
            }
            return retval;
        }
        #endregion

        #region Remove Code
        /// <summary>
        /// RemovePipe
        /// </summary>
        /// <param name="userPipe"></param>
        /// <param name="userCoordinate"></param>
        /// <param name="coupling"></param>
        /// <param name="errorString"></param>
        /// <returns></returns>
        public bool RemovePipeLow(Plumbing.Pipe userPipe, XYZ userCoordinate, bool coupling, out string errorString)
        {
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            using (Transaction t = new Transaction(doc))
            {
                t.Start("remove pipe object");

                try
                {
                    Element pipeElmt = userPipe;

                    Connector[] connectors = RevitHelperConnector.GetConnectorArray(pipeElmt);
                    ConnectorSet toConnectors = RevitHelperConnector.FarthestConnector(connectors, userCoordinate).AllRefs;
                    Connector toConnect = null;
                    ConnectorSet fromConnectors = RevitHelperConnector.NearestConnector(connectors, userCoordinate).AllRefs;
                    Connector fromConnect = null;

                    // No break, so when several connectors qualify, the last one wins.
                    foreach (Connector c in toConnectors)
                    {
                        if (c.IsValidObject)
                        {
                            if (c.Owner.Id != pipeElmt.Id)
                            {
                                toConnect = c;
                            }
                        }
                    }
                    foreach (Connector c in fromConnectors)
                    {
                        if (c.IsValidObject)
                        {
                            if (c.Owner.Id != pipeElmt.Id)
                            {
                                fromConnect = c;
                            }
                        }
                    }
                    FamilySymbol sym = null;
                    FamilyInstance fFitting = null;

                    if (toConnect != null && fromConnect != null && toConnect.IsValidObject && fromConnect.IsValidObject && toConnect.IsMovable && fromConnect.IsMovable)
                    {
                        Element elemToCoupling = toConnect.Owner;

                        // check special case of the two separate pipes that are connected by a coupling
                        if (coupling && elemToCoupling != null)
                        {
                            Connector[] connectorsToCoupling = RevitHelperConnector.GetConnectorArray(elemToCoupling);
                            if (connectorsToCoupling != null)
                            {
                                Connector otherEnd = RevitHelperConnector.FarthestConnector(connectorsToCoupling, toConnect.Origin);
                                if (otherEnd != null)
                                {
                                    ConnectorSet lastConnectors = otherEnd.AllRefs;
                                    if (lastConnectors != null)
                                    {
                                        foreach (Connector c in lastConnectors)
                                        {
                                            if (c.IsValidObject)
                                            {
                                                if (c.Owner.Id != pipeElmt.Id && c.Owner.Id != elemToCoupling.Id)
                                                {
                                                    toConnect = c;
                                                    doc.Delete(elemToCoupling.Id);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (coupling)
                        {
                            // The multiport coupling is looked up from the near-side references
                            // before the pipe is deleted; the flange change at the end needs both
                            // results.
                            RevitHelperFittings.FindMultiPortCoupling(doc, fromConnectors, out sym, out _, out fFitting);
                        }
                    }

                    doc.Delete(pipeElmt.Id);

                    // Checked again because deleting the pipe and any coupling can invalidate the
                    // connector objects captured above.
                    if (toConnect != null && fromConnect != null && toConnect.IsValidObject && fromConnect.IsValidObject && toConnect.IsMovable && fromConnect.IsMovable)
                    {
                        XYZ c1 = toConnect.Origin;
                        XYZ c2 = fromConnect.Origin;

                        // For example, with the to-connector at (10,0,0) and the from-connector at
                        // (4,0,0), delta is (6,0,0), so the from-side element shifts 6 units along
                        // X and its end meets the target.
                        XYZ delta = c1 - c2;

                        try
                        {
                            ElementTransformUtils.MoveElement(doc, fromConnect.Owner.Id, delta);
                        }
                        catch
                        {
                            // If moving by delta throws, the move is retried in the opposite
                            // direction.
                            delta = delta.Negate();
                            ElementTransformUtils.MoveElement(doc, fromConnect.Owner.Id, delta);
                        }

                        try
                        {
                            // If connecting from one side throws, the connection is retried from
                            // the other side.
                            toConnect.ConnectTo(fromConnect);
                        }
                        catch
                        {
                            fromConnect.ConnectTo(toConnect);
                        }
                    }

                    // change flanges into multiport flange
                    if (coupling)
                    {
                        if (sym != null && fFitting != null)
                        {
                            RevitHelperFittings.ChangeFlangeIntoMultiPort(doc, fFitting);
                        }
                    }

                    t.Commit();
                    errorString = "";
                    return true;
                }
                catch (Exception e)
                {
                    t.RollBack();
                    errorString = GUIStrings.GetGUIString("error_cut_general");
                    return false;
                }
            }
        }

        /// <summary>
        /// Chooses between shortening the pipe and removing it, and opens no transaction of its
        /// own. If no coupling was detected or a mechanical tee is connected, the pipe may be cut
        /// instead. With a mechanical tee it is always cut at userCoordinate; otherwise
        /// PipeFittingsToTubeEnd decides, may ask the user when askConfirm is set, and supplies the
        /// cut location. After a cut, lengthCheck is cleared so the pipe is not also removed.
        /// </summary>
        public bool RemovePipeTrans(Plumbing.Pipe userPipe, XYZ userCoordinate, bool askConfirm, out string errorString)
        {
            errorString = "";
            bool retval = true;
            bool coupling;
            RevitHelperFittings.RemovePipeTestDist(userPipe, out coupling);

            bool teeMech = RevitHelperFittings.HasMechTeeConnected(userPipe);
            bool lengthCheck = true;
            if ((!coupling) | (teeMech))
            {
                bool doShortenPipes = false;
                XYZ userLocation;
                if (teeMech)
                {
                    retval = true;
                    doShortenPipes = true;
                    userLocation = userCoordinate;
                }
                else
                {
                    retval = RevitHelperFittings.PipeFittingsToTubeEnd(userPipe, userCoordinate, askConfirm, out lengthCheck, out doShortenPipes, out userLocation);
                }
                if (retval & doShortenPipes)
                {
                    RevitImport ri = new RevitImport(AlgoliaDataConnect.AlgoliaDb);
                    // The cut is done by a separate RevitImport instance, with a length of 0.0 and
                    // ForceMinLength mode.
                    retval = ri.CutPipeLow(0.0, userPipe, userLocation, CutPipeMode.ForceMinLength, out errorString);
                    lengthCheck = false;
                }
            }

            // Reached with lengthCheck still true either when a coupling was detected and no
            // mechanical tee is connected, or when PipeFittingsToTubeEnd left it set.
            if (retval & lengthCheck)
            {
                retval = RemovePipeLow(userPipe, userCoordinate, coupling, out errorString);
            }
            return retval;
        }

        /// <summary>
        /// The group merges the cut or remove transactions into one undo step through Assimilate,
        /// or rolls back all of them when RemovePipeTrans fails.
        /// </summary>
        public bool RemovePipe(Plumbing.Pipe userPipe, XYZ userCoordinate, out string errorString)
        {
            errorString = "";
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            using (TransactionGroup tg = new TransactionGroup(doc))
            {
                tg.Start("Remove pipe");
                if (RemovePipeTrans(userPipe, userCoordinate, true, out errorString))
                {
                    tg.Assimilate();
                    return true;
                }
                tg.RollBack();
                return false;
            }
        }
        #endregion

        #region Rotate code
        /// <summary>
        /// Finds the lowest and highest Z among the elements' connector origins, family instance
        /// location points and pipe end points. The starting values are 100000 for the minimum and
        /// -100000 for the maximum, and they are returned unchanged when nothing contributes. Ids
        /// that resolve to no element are skipped. An element that throws, for example a family
        /// instance whose Location is not a LocationPoint, is skipped too, but keeps whatever its
        /// connectors already added.
        /// </summary>
        public void GetZValMinMax(Document doc, IList<ElementId> ids, out double zvalMin, out double zvalMax)
        {
            zvalMax = -100000;
            zvalMin = 100000;
            foreach (ElementId eid in ids)
            {
                Element element = doc.GetElement(eid);
                if (element != null)
                {
                    try
                    {
                        Connector[] connectors = RevitHelperConnector.GetConnectorArray(element);
                        if (connectors != null && connectors.Length > 0)
                        {
                            foreach (Connector c in connectors)
                            {
                                if (c.Origin.Z > zvalMax)
                                {
                                    zvalMax = c.Origin.Z;
                                }
                                if (c.Origin.Z < zvalMin)
                                {
                                    zvalMin = c.Origin.Z;
                                }
                            }
                        }
                        if (element is FamilyInstance)
                        {
                            XYZ loc = (element.Location as LocationPoint).Point;
                            if (loc.Z > zvalMax)
                            {
                                zvalMax = loc.Z;
                            }
                            if (loc.Z < zvalMin)
                            {
                                zvalMin = loc.Z;
                            }
                        }
                        else if (element is Plumbing.Pipe)
                        {
                            LocationCurve lc = (element.Location as LocationCurve);
                            XYZ first = lc.Curve.GetEndPoint(0);
                            if (first.Z > zvalMax)
                            {
                                zvalMax = first.Z;
                            }
                            if (first.Z < zvalMin)
                            {
                                zvalMin = first.Z;
                            }
                            XYZ second = lc.Curve.GetEndPoint(1);
                            if (second.Z > zvalMax)
                            {
                                zvalMax = second.Z;
                            }
                            if (second.Z < zvalMin)
                            {
                                zvalMin = second.Z;
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Rotates the elements about the pipe's centreline by angle degrees, then checks the Z
        /// extents to choose the direction. A positive angle must not lower the lowest point, or
        /// the highest point when the lowest is unchanged. A negative angle must not raise the
        /// highest point, or the lowest point when the highest is unchanged. If the check fails,
        /// the elements are rotated back by twice the angle. The caller must have an open
        /// transaction; any exception returns false and leaves errorString empty.
        /// </summary>
        public bool RotatePipeLow(double angle, IList<ElementId> ids, Plumbing.Pipe pipe, out string errorString)
        {
            errorString = "";
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            try
            {
                GetZValMinMax(doc, ids, out double zvalMin, out double zvalMax);

                LocationCurve lc = (pipe.Location as LocationCurve);
                Line axis = Autodesk.Revit.DB.Line.CreateBound(lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1));
                // Converts degrees to radians; for example, 30 gives about 0.5236.
                double rangle = (Math.PI / 180.0) * angle;
                ElementTransformUtils.RotateElements(doc, ids, axis, rangle);
                GetZValMinMax(doc, ids, out double newZvalMin, out double newZvalMax);
                bool reverseRotate = false;
                // Differences of 0.00001 or less count as unchanged.
                bool minChanged = Math.Abs(newZvalMin - zvalMin) > 0.00001;
                bool maxChanged = Math.Abs(newZvalMax - zvalMax) > 0.00001;
                if (angle > 0)
                {
                    if (minChanged)
                        reverseRotate = newZvalMin < zvalMin;
                    else if (maxChanged)
                        reverseRotate = newZvalMax < zvalMax;
                    else reverseRotate = false;
                }
                else if (angle < 0)
                {
                    if (maxChanged)
                        reverseRotate = newZvalMax > zvalMax;
                    else if (minChanged)
                        reverseRotate = newZvalMin > zvalMin;
                    else reverseRotate = false;
                }
                if (reverseRotate)
                {
                    // For example, with angle 30, if the minimum Z fell from 10 to 9.5, the
                    // elements turn by about -1.0472 radians, so the net rotation is -30 degrees.
                    ElementTransformUtils.RotateElements(doc, ids, axis, (-2.0 * rangle));
                }
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Commits the rotation and selects the rotated elements before committing. On failure it
        /// rolls back and sets a localized error message.
        /// </summary>
        public bool RotatePipe(double angle, IList<ElementId> ids, Plumbing.Pipe pipe, out string errorString)
        {
            errorString = "";
            bool retval = false;

            Document doc = GlobalClass.MyGlobals.rvt_Document;
            using (Transaction t = new Transaction(doc))
            {
                t.Start("Rotate pipe");
                retval = RotatePipeLow(angle, ids, pipe, out errorString);
                if (retval)
                {
                    GlobalClass.MyGlobals.rvt_UIDocument.Selection.SetElementIds(ids);

                    t.Commit();
                }
                else
                {
                    t.RollBack();
                    errorString = GUIStrings.GetGUIString("error_pipe_general");
                }
            }
            return retval;
        }
        #endregion

        #region Tee code
        /// <summary>
        /// Loads a mechanical tee or generic template tee
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="pipeType"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public FamilySymbol LoadTeeOutletFamily(Document doc, PipeType pipeType, OutletTeeSettings settings)
        {
            FamilySymbol familySymbol = null;

            string resourceName;
            if (settings.OutletType == OutletTeeMode.MechTee)
                resourceName = "Mechanical tee";
            else if (settings.OutletType == OutletTeeMode.ThreadedOlet)
                resourceName = "Thread Olet generic";
            else if (settings.OutletType == OutletTeeMode.WeldedOlet)
                resourceName = "Weld Olet generic";
            else
                resourceName = "Weld Pipe generic";

            string templateName;
            // The template name comes from the resource name chosen above; it is used only when
            // the family has to be loaded.
            RALRETIAClassTemplate.GetTemplateName(resourceName, out templateName);
            if (settings.OutletType != OutletTeeMode.MechTee)
            {
                string labelDescr = CreateFamilyName("fitting", "", "", resourceName, "", null, null);
                Family family = RevitHelperBuildingCoder.FindFamily(GlobalClass.MyGlobals.rvt_Document, labelDescr);
                if (family == null)
                {
                    string famPath = Path.Combine(GlobalClass.MyGlobals.MyAssemblyResourcesPath, "Templates", templateName + ".rfa");
                    LoadRevitFamilyFromTemplate(GlobalClass.MyGlobals.rvt_Document, famPath, labelDescr, out family);
                }
                if (family != null)
                {
                    ICollection<ElementId> fia = family.GetFamilySymbolIds();
                    foreach (ElementId eid in fia)
                    {
                        familySymbol = GlobalClass.MyGlobals.rvt_Document.GetElement(eid) as FamilySymbol;
                        // Only the first id in the family's symbol collection is used.
                        break;
                    }
                }
                else
                    return null;
            }
            else // is mechtee
            {
                CatalogusSettings settings1 = new CatalogusSettings(CatalogusMode.CatalogusPlace, "fitting");
                if (PipeTypeRoutingCatalogusSettings(doc, pipeType, ref settings1))
                {
                    settings1.selectedItemGroupObjectID = settings.GroupCode;
                    // For these two group codes, an application other than "-" or "Sprinkler" is
                    // reset to "-".
                    if (settings.GroupCode.Equals("723") || settings.GroupCode.Equals("SS-723E"))
                    {
                        if (!settings1.selectedApplication.Equals("-") && !settings1.selectedApplication.Equals("Sprinkler"))
                        {
                            settings1.selectedApplication = "-";
                        }
                    }

                    settings1.BrandserieKey = "vsh-shurjoint";
                    RALRETIAClassItemFilter nitemFilter = new RALRETIAClassItemFilter(settings1);
                    Dictionary<string, string> jsonDict = new Dictionary<string, string>();
                    Dictionary<string, string> rulesJsonDict = new Dictionary<string, string>();

                    // If the first export fails, it is retried with the last argument set to
                    // false, and that result is returned either way.
                    if (!ExportSingleItemGroup(settings1, nitemFilter, resourceName, out familySymbol, ref jsonDict, ref rulesJsonDict, true))
                    {
                        // fallback
                        ExportSingleItemGroup(settings1, nitemFilter, resourceName, out familySymbol, ref jsonDict, ref rulesJsonDict, false);
                    }
                }
            }
            return familySymbol;
        }

        /// <summary>
        /// takeOff creation
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="branchPipeTee"></param>
        /// <param name="pipe"></param>
        /// <param name="mainDiameter"></param>
        /// <param name="settings"></param>
        /// <param name="vert"></param>
        /// <param name="itemFound"></param>
        /// <returns></returns>
        public FamilyInstance CreateTakeOff(Document doc, Connector branchPipeTee, MEPCurve pipe, double mainDiameter, OutletTeeSettings settings, bool vert, out bool itemFound)
        {
            FamilyInstance famInstance = null;
            itemFound = false;
            try
            {
                famInstance = doc.Create.NewTakeoffFitting(branchPipeTee, pipe);
                if (famInstance != null)
                {
                    Parameter dN2 = famInstance.LookupParameter("DN2");
                    if (dN2 != null && !dN2.IsReadOnly)
                    {
                        dN2.Set(mainDiameter);
                    }
                    if (settings.OutletType == OutletTeeMode.MechTee)
                    {
                        Parameter item_code = famInstance.LookupParameter("item_code");
                        if (item_code != null)
                        {
                            string ic = item_code.AsString();
                            itemFound = ic != null && !ic.Equals("NA");
                        }
                    }
                    if (vert)
                    {
                        XYZ axisZ = XYZ.BasisZ;
                        XYZ axisX = XYZ.BasisX;

                        LocationCurve lc = (pipe.Location as LocationCurve);
                        Line axis = Line.CreateBound(lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1));
                        // Finds the angle from the X axis to the pipe direction, measured in the
                        // horizontal plane. For example, a pipe running along +Y gives pi/2, so
                        // the fitting is turned 90 degrees about a vertical line through its
                        // location.
                        double angleOnPlane = axisX.AngleOnPlaneTo(axis.Direction, axisZ);
                        XYZ origin;
                        RevitHelperBuildingCoder.GetElementLocation(out origin, famInstance);
                        Line rotateAxis = Line.CreateUnbound(origin, axisZ);
                        famInstance.Location.Rotate(rotateAxis, angleOnPlane);
                    }
                }
            }
            catch (Exception e)
            {
                famInstance = null;
            }
            return famInstance;
        }
        #endregion

        #region Automation
        /// <summary>
        /// Splits the pipe at a certain point
        /// </summary>
        /// <param name="userPipe"></param>
        /// <param name="splitPoint"></param>
        /// <param name="newPipe1"></param>
        /// <param name="newPipe2"></param>
        /// <returns></returns>
        public bool SplitPipeAtPoint(Document doc, Plumbing.Pipe userPipe, XYZ splitPoint, out Plumbing.Pipe newPipe1, out Plumbing.Pipe newPipe2, out Connector Pipe1TeeConnector, out Connector Pipe2TeeConnector)
        {
            // Starts with the document's first piping system type and, in the try below, uses the
            // pipe's own system type instead; if reading it throws, for example when the pipe has
            // no system, the exception is swallowed and the first type is kept.
            PipingSystemType pipingSystemType = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).First() as PipingSystemType;
            try
            {
                pipingSystemType = doc.GetElement(userPipe.MEPSystem.GetTypeId()) as PipingSystemType;
            }
            catch
            {
                
            }
            
            PipeType pipeType = userPipe.PipeType;
            Level level = userPipe.ReferenceLevel;

            Element pipeElmt = userPipe;

            Connector[] connectors = RevitHelperConnector.GetConnectorArray(pipeElmt);
            Connector toConnect1 = RevitHelperConnector.NearestConnectorTypeEnd(connectors, splitPoint);
            Connector toConnect2 = RevitHelperConnector.FarthestConnector(connectors, splitPoint);

            ConnectorSet toConnectors1 = toConnect1.AllRefs;
            ConnectorSet toConnectors2 = toConnect2.AllRefs;

            Connector toConnect1a = null;
            Connector toConnect2a = null;

            XYZ negLoc = toConnect1.Origin;
            XYZ posLoc = toConnect2.Origin;

            // When several connectors qualify, the last matching neighbour and its origin win.
            foreach (Connector c in toConnectors1)
            {
                if (c.Owner.Id != toConnect1.Owner.Id)
                {
                    if (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve || c.ConnectorType == ConnectorType.Physical)
                    {
                        toConnect1a = c;
                        negLoc = c.Origin;
                    }
                }
            }
            foreach (Connector c in toConnectors2)
            {
                if (c.Owner.Id != toConnect2.Owner.Id)
                {
                    if (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve || c.ConnectorType == ConnectorType.Physical)
                    {
                        toConnect2a = c;
                        posLoc = c.Origin;
                    }
                }
            }
            // Each new pipe runs from its outer point to the split point, so its second connector
            // lies at splitPoint.
            newPipe1 = Plumbing.Pipe.Create(doc, pipingSystemType.Id, pipeType.Id, level.Id, negLoc, splitPoint);
            newPipe2 = Plumbing.Pipe.Create(doc, pipingSystemType.Id, pipeType.Id, level.Id, posLoc, splitPoint);

            newPipe1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(userPipe.Diameter);
            newPipe2.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(userPipe.Diameter);

            Connector[] connectors1 = RevitHelperConnector.GetConnectorArray(newPipe1);
            Connector[] connectors2 = RevitHelperConnector.GetConnectorArray(newPipe2);

            if (toConnect1a != null)
            {
                // Joins to the neighbour through the new pipe's connector nearest the neighbour's
                // origin.
                Connector foundConnector = RevitHelperConnector.NearestConnector(RevitHelperConnector.GetConnectorArray(newPipe1), toConnect1a.Origin);
                foundConnector.ConnectTo(toConnect1a);
            }
            if (toConnect2a != null)
            {
                Connector foundConnector = RevitHelperConnector.NearestConnector(RevitHelperConnector.GetConnectorArray(newPipe2), toConnect2a.Origin);
                foundConnector.ConnectTo(toConnect2a);
            }

            doc.Delete(pipeElmt.Id);
            // Uses connector arrays read before the original pipe was deleted.
            Pipe1TeeConnector = RevitHelperConnector.NearestConnector(connectors1, splitPoint);
            Pipe2TeeConnector = RevitHelperConnector.NearestConnector(connectors2, splitPoint);
            return true;
        }
        #endregion
    }
}
