/*
 * Adds an outlet branch to a pipe in the active Revit document, either as a tee that splits the
 * main pipe or as a takeoff or mechanical tee placed on it. The public TeeOutletPipe overloads
 * open a TransactionGroup and load the outlet family symbol. For outlet types other than Tee, they
 * first switch the pipe type's routing to Tap junctions with that symbol through
 * changeAutoRoutingToSpud. They then build geometry with CreateOutletWithPipe or
 * createOutletFromPipeOld, restore routing with changeAutoRoutingFromSpud using the returned
 * flags, and assimilate or roll back the group. Each step runs its own Transaction on
 * GlobalClass.MyGlobals.rvt_Document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CalvoMex.Data;
using CalvoMex.Tools;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace CalvoMex.BLogic
{
    public partial class RevitImport
    {
        #region toolBoltOn

        /// <summary>
        /// Works inside one "create arm" transaction. It finds the picked pipe's axis, computes
        /// teeIntersection on it, draws a branch pipe from there and joins it with a tee or
        /// takeoff. It then handles flanges and, for angled directions, rotates the branch and adds
        /// a horizontal stub with an elbow. It returns true only when every step succeeds; a
        /// failure or exception rolls the whole transaction back and sets errorString to the raw
        /// key "armover_error". A requested grooved coupling is added only after the commit.
        /// </summary>
        private bool CreateOutletWithPipe(Pipe userPipe, XYZ userCoordinate, XYZ userSelection, bool vert, OutletTeeSettings settings, out Autodesk.Revit.DB.Plumbing.Pipe newSpring, out FamilyInstance takeoff, out FamilyInstance newElbow, out XYZ teeIntersection, out string errorString)
        {
            // C# requires every out to be assigned before any return; teeIntersection starts at
            // the origin and stays there if the intersection step throws.
            var success = false;
            newSpring = null;
            takeoff = null;
            newElbow = null;
            teeIntersection = new XYZ(0, 0, 0);
            errorString = "";

            var rvtDoc = GlobalClass.MyGlobals.rvt_Document;
            using (var t = new Transaction(rvtDoc))
            {
                t.Start("create arm");
                try
                {
                    // success starts true and later steps set it to false on failure; the blocks
                    // below check it before they touch the model.
                    success = true;

                    var mylevel = userPipe.ReferenceLevel;

                    var userPipeConnectors = userPipe.GetConnectorArray();
                    // A is the connector at the pipe end nearest the picked point and B the end
                    // farthest from it; their origins give the two points of the pipe axis used
                    // for the intersection.
                    var userConnectorA = userPipeConnectors.NearestConnectorTypeEnd(userCoordinate);
                    var userConnectorB = userPipeConnectors.FarthestConnector(userCoordinate);
                    var topConnectorsA = userConnectorA.AllRefs;
                    var topConnectorsB = userConnectorB.AllRefs;
                    // These start as the pipe's own end points and can be replaced by the loops
                    // below.
                    var AConnector = userConnectorA.Origin;
                    var BConnector = userConnectorB.Origin;
                    // When an end is joined to another element, the origin of that element's End,
                    // Curve or PhysicalSurface connector replaces the pipe's own end point; the
                    // loop has no break, so with several matches the last one wins.
                    foreach (Connector c in topConnectorsA)
                    {
                        if (c.Owner.Id != userConnectorA.Owner.Id)
                        {
                            // only use valid connectors without physical flow (eg: end connectors)
                            if (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve ||
                                c.ConnectorType == ConnectorType.PhysicalSurface) // connector coordinate changed
                            {
                                AConnector = c.Origin;
                            }
                        }
                    }
                    foreach (Connector c in topConnectorsB)
                    {
                        if (c.Owner.Id != userConnectorB.Owner.Id)
                        {
                            // only use valid connectors without physical flow (eg: end connectors)
                            if (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve ||
                                c.ConnectorType == ConnectorType.PhysicalSurface) // connector coordinate changed
                            {
                                BConnector = c.Origin;
                            }
                        }
                    }

                    XYZ targetConnector;
                    // vert keeps the picked point's height, so the branch can rise or fall;
                    // otherwise the target is flattened to end A's height, e.g. a pick at (10, 5,
                    // 3) with A.Z = 8 gives a target of (10, 5, 8).
                    if (vert)
                    {
                        // vertical
                        targetConnector = new XYZ(userCoordinate.X, userCoordinate.Y, userCoordinate.Z);
                    }
                    else
                    {
                        targetConnector = new XYZ(userCoordinate.X, userCoordinate.Y, AConnector.Z);
                    }
                    try
                    {
                        // If the helper throws, success turns false, no element is created and the
                        // transaction is rolled back at the end.
                        teeIntersection = RevitHelperConnector.PerpIntersection(AConnector, BConnector, targetConnector);
                    }
                    catch (Exception)
                    {
                        success = false;
                    }

                    var createCoupling = false;
                    // newBentSpring is the pipe that may later receive the grooved coupling; it
                    // stays null unless the takeoff was placed.
                    Autodesk.Revit.DB.Plumbing.Pipe newBentSpring = null;
                    if (success)
                    {
                        // get pipe family
                        var pipingSystemType = new FilteredElementCollector(rvtDoc).OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType)).First() as PipingSystemType;
                        try
                        {
                            // MEPSystem is null for a pipe that belongs to no system, so GetTypeId
                            // throws and the empty catch keeps the document-wide default.
                            pipingSystemType = rvtDoc.GetElement(userPipe.MEPSystem.GetTypeId()) as PipingSystemType;
                        }
                        catch
                        {
                        }

                        var pipetype = userPipe.PipeType;

                        var userCoordinatePipeDiameter = userPipe.Diameter;
                        var selectedDiameter = settings.SelectedDiameter;
                        // Line.CreateBound throws when teeIntersection and targetConnector
                        // coincide or lie too close together; the outer catch then rolls
                        // everything back.
                        var vertTeeLine = Line.CreateBound(teeIntersection, targetConnector);

                        // With FixedLength, the target moves along the branch direction to the
                        // entered length; text that fails to parse, zero or a negative value
                        // leaves the picked target unchanged.
                        if (settings.FixedLength)
                        {
                            double armLength = 0;
                            try
                            {
                                // The invariant culture reads a dot as the decimal point and, with
                                // NumberStyles.Any, a comma as a thousands separator, so "1,5"
                                // becomes 15 and not one and a half.
                                if (!double.TryParse(settings.EnteredLength, NumberStyles.Any, CultureInfo.InvariantCulture, out armLength))
                                {
                                    armLength = 0;
                                }
                            }
                            catch (Exception)
                            {
                                armLength = 0;
                            }

                            if (armLength > 0)
                            {

                                // In metric documents the entered value is multiplied by 1000 and
                                // divided by FeettoMMFact; otherwise it is used unchanged as feet,
                                // Revit's internal length unit.
                                if (GlobalClass.MyGlobals.rvt_Metric)
                                {
                                    // convert from mm to feet 
                                    armLength = 1000 * armLength / RevitHelperUnits.FeettoMMFact;
                                }
                                // In an imperial document, an entered 2 with a branch direction of
                                // (0, 1, 0) puts the target 2 feet along +Y from teeIntersection.
                                targetConnector = teeIntersection + vertTeeLine.Direction * armLength;
                            }
                        }

                        // create the vertical pipe
                        XYZ targetConnector20in;
                        // Center builds the branch at its full length. Every other direction first
                        // builds a 20-inch segment, 20 divided by FeettoInchFact in feet, and the
                        // rotation and horizontal stub below then carry it toward the target.
                        if (settings.Direction == OutletDirection.Center)
                        {
                            targetConnector20in = targetConnector;
                        }
                        else
                        {
                            targetConnector20in = teeIntersection + vertTeeLine.Direction * 20 / RevitHelperUnits.FeettoInchFact;
                        }
                        // The branch starts at its free end and ends at teeIntersection, so curve
                        // end 0 read further down is the free end.
                        var newVertPipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(rvtDoc, pipingSystemType.Id, pipetype.Id, mylevel.Id, targetConnector20in, teeIntersection);

                        // The diameter comes from the settings and not from the picked pipe, so
                        // the branch can differ in size from the main run.
                        newVertPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(selectedDiameter);

                        var teeVertConnectors = newVertPipe.GetConnectorArray();
                        // This connector is snapped exactly onto teeIntersection before the
                        // fitting is made, so the tee or takeoff sits on the main pipe axis.
                        var VertPipeTopConnector = teeVertConnectors.NearestConnector(teeIntersection);

                        // someNewPipe is the main-run pipe passed to RotatePipeLow; for a Tee it
                        // becomes newHorPipe1 from the split.
                        var someNewPipe = userPipe;

                        if (success)
                        {
                            VertPipeTopConnector.Origin = teeIntersection;

                            if (settings.OutletType == OutletTeeMode.Tee)
                            {
                                // 2 PIPE TYPE
                                Autodesk.Revit.DB.Plumbing.Pipe newHorPipe1;
                                Autodesk.Revit.DB.Plumbing.Pipe newHorPipe2;
                                Connector newHorConn1;
                                Connector newHorConn2;
                                // For a Tee the picked pipe is split at teeIntersection and the
                                // tee joins both halves and the branch; if the split fails,
                                // takeoff stays null and success turns false.
                                if (SplitPipeAtPoint(rvtDoc, userPipe, teeIntersection, out newHorPipe1, out newHorPipe2,
                                    out newHorConn1, out newHorConn2))
                                {
                                    takeoff = rvtDoc.Create.NewTeeFitting(newHorConn2, newHorConn1, VertPipeTopConnector);
                                    someNewPipe = newHorPipe1;
                                }
                            }
                            else
                            {
                                bool wrongmessage;
                                // Other outlet types place a takeoff on the unsplit pipe, sized
                                // from the picked pipe's diameter; its message out is not passed
                                // on.
                                takeoff = CreateTakeOff(rvtDoc, VertPipeTopConnector, userPipe, userCoordinatePipeDiameter, settings, false, out wrongmessage);
                            }
                            success = takeoff != null;
                        }

                        // reroute the pipe
                        if (success)
                        {
                            int idx;
                            // createCoupling is true when the pipe type's MechanicalJoints routing
                            // group holds a PipeFlange part; it drives both the flange handling
                            // here and the grooved coupling after the commit.
                            createCoupling = PipeTypeRoutingGroupContainsPartType(rvtDoc, pipetype, RoutingPreferenceRuleGroupType.MechanicalJoints, PartType.PipeFlange, out idx) !=
                                             null;
                            ElementId flangeId = null;
                            if (createCoupling)
                            {
                                // find flange to remove
                                if ((settings.OutletType == OutletTeeMode.MechTee) && RALRETIAClassAssortment.AssortmentGroupcodeInMechTeeCodesGrooved(settings.GroupCode) || (settings.OutletType == OutletTeeMode.Tee))
                                {
                                    FamilyInstance flange;
                                    if (FindFlangeEl(rvtDoc, takeoff, settings.OutletType == OutletTeeMode.Tee, out flange))
                                    {
                                        flangeId = flange.Id;
                                    }
                                }
                                else
                                {
                                    // remove flange
                                    success = RemoveFlange(rvtDoc, takeoff);
                                }
                            }

                            // set rotation
                            var rotangle = 0.0;
                            // Up90, Down90, Up45 and Down45 map to +90, -90, +45 and -45 degrees;
                            // Center and any other direction leave 0, so no rotation, stub or
                            // elbow is made and newSpring stays null.
                            if (settings.Direction == OutletDirection.Up90)
                            {
                                rotangle = 90;
                            }
                            else if (settings.Direction == OutletDirection.Down90)
                            {
                                rotangle = -90;
                            }
                            else if (settings.Direction == OutletDirection.Up45)
                            {
                                rotangle = 45;
                            }
                            else if (settings.Direction == OutletDirection.Down45)
                            {
                                rotangle = -45;
                            }
                            // Without rotation the straight branch is the pipe that may get the
                            // grooved coupling after the commit.
                            newBentSpring = newVertPipe;

                            if (rotangle != 0)
                            {
                                // The takeoff, the branch and any kept flange rotate together, so
                                // their connections stay aligned.
                                var rotateIds = new List<ElementId>();
                                rotateIds.Add(takeoff.Id);
                                rotateIds.Add(newVertPipe.Id);
                                if (flangeId != null)
                                {
                                    rotateIds.Add(flangeId);
                                }
                                // RotatePipeLow may fill errorString, but a failed rotation ends
                                // in rollback, where that message is replaced by the generic key.
                                success = RotatePipeLow(rotangle, rotateIds, someNewPipe, out errorString);

                                if (success)
                                {
                                    newSpring = newVertPipe;

                                    // horizontal stub out where cut by arm
                                    var newStubStart = (newVertPipe.Location as LocationCurve).Curve.GetEndPoint(0);
                                    var newStubEnd = new XYZ(targetConnector.X, targetConnector.Y, newStubStart.Z);
                                    // create horizontal stub
                                    newBentSpring = Autodesk.Revit.DB.Plumbing.Pipe.Create(rvtDoc, pipingSystemType.Id, pipetype.Id, mylevel.Id, newStubEnd, newStubStart);

                                    newBentSpring.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(selectedDiameter);
                                    var newBentSpringConnectors = newBentSpring.GetConnectorArray();
                                    // Both connectors are the ones nearest the stub start, where
                                    // the stub and the rotated branch meet, and the elbow joins
                                    // them there.
                                    var newHorPipeTopConnector = newBentSpringConnectors.NearestConnector(newStubStart);
                                    var newBentSpringEndConnector = newVertPipe.GetConnectorArray().NearestConnector(newStubStart);

                                    newElbow = rvtDoc.Create.NewElbowFitting(newHorPipeTopConnector, newBentSpringEndConnector);

                                    // A null elbow counts as failure and undoes the branch,
                                    // takeoff and stub together.
                                    success = newElbow != null;
                                }
                            }
                        }
                    }

                    if (success)
                    {
                        // The coupling is inserted after the commit, outside this transaction. It
                        // runs only when the pipe type uses flanged mechanical joints, a branch
                        // exists and AddCoupling is set. Its result does not change the return
                        // value.
                        t.Commit();

                        if (createCoupling)
                        {
                            if (newBentSpring != null)
                            {
                                if (settings.AddCoupling)
                                {
                                    RevitHelperFittings.InsertGroovedCouplingAtPipeTrans(GlobalClass.MyGlobals.rvt_Document, newBentSpring, true);
                                }
                            }
                        }
                    }
                    else
                    {
                        t.RollBack();
                        errorString = "armover_error";
                    }
                }
                catch (Exception)
                {
                    // Any exception, including one thrown by a Revit API call, rolls back every
                    // element this method created.
                    t.RollBack();
                    errorString = "armover_error";
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Deletes a PipeFlange fitting joined to the takeoff and connects the takeoff directly to
        /// whatever sat on the flange's far side, so the run stays connected. For each takeoff
        /// connector, the flange's connectors at indexes 0 and 1 are searched for foreign partners,
        /// and whichever partner belongs to the takeoff is connected to the other. It always
        /// returns true; exceptions reach the caller's catch.
        /// </summary>
        public bool RemoveFlange(Document doc, FamilyInstance takeoff)
        {
            var takeoffConnectors = takeoff.GetConnectorArray();
            if (takeoffConnectors != null)
            {
                foreach (var takeoffConnector in takeoffConnectors)
                {
                    var takeoffAllRefs = takeoffConnector.AllRefs;
                    if (takeoffAllRefs != null)
                    {
                        foreach (Connector takeoffRef in takeoffAllRefs)
                        {
                            // Stale connectors and the takeoff's own connectors are skipped, so
                            // only neighbouring elements are examined.
                            if ((takeoffRef.IsValidObject) && (takeoffRef.Owner.Id != takeoff.Id))
                            {
                                var flange = takeoffRef.Owner as FamilyInstance;
                                if (flange != null)
                                {
                                    var mech = flange.MEPModel as MechanicalFitting;
                                    if (mech != null && mech.PartType == PartType.PipeFlange)
                                    {
                                        var flangeConnectors = flange.GetConnectorArray();

                                        var flangeAConnectorAllRefs = flangeConnectors[0].AllRefs;
                                        var flangeBConnectorAllRefs = flangeConnectors[1].AllRefs;
                                        Connector flangeAconnTakeoffRef = null;
                                        Connector flangeBconnTakeoffRef = null;
                                        // On each flange side, the last valid connector not owned
                                        // by the flange is kept as that side's partner.
                                        foreach (Connector flangeAConnectorAllRef in flangeAConnectorAllRefs)
                                        {
                                            if ((flangeAConnectorAllRef.IsValidObject) && (flangeAConnectorAllRef.Owner.Id != flange.Id))
                                            {
                                                flangeAconnTakeoffRef = flangeAConnectorAllRef;
                                            }
                                        }

                                        foreach (Connector flangeBConnectorAllRef in flangeBConnectorAllRefs)
                                        {
                                            if ((flangeBConnectorAllRef.IsValidObject) && (flangeBConnectorAllRef.Owner.Id != flange.Id))
                                            {
                                                flangeBconnTakeoffRef = flangeBConnectorAllRef;
                                            }
                                        }

                                        // If either side has no partner, nothing is reconnected,
                                        // but the flange is still deleted below.
                                        if (flangeAconnTakeoffRef != null && flangeBconnTakeoffRef != null)
                                        {
                                            if (flangeBconnTakeoffRef.Owner.Id == takeoff.Id)
                                            {
                                                flangeBconnTakeoffRef.ConnectTo(flangeAconnTakeoffRef);
                                            }
                                            else if (flangeAconnTakeoffRef.Owner.Id == takeoff.Id)
                                            {
                                                flangeAconnTakeoffRef.ConnectTo(flangeBconnTakeoffRef);
                                            }
                                        }

                                        doc.Delete(flange.Id);
                                        // The break stops iterating refs that include a connector
                                        // of the flange just deleted; the outer loop still moves
                                        // on to the takeoff's next connector.
                                        break;
                                    }
                                }

                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true with the first PipeFlange found on any takeoff connector. With tee true,
        /// connectors whose Angle is 0 are skipped; with tee false every connector is checked. On
        /// false, flangeInstance may still hold the last family instance inspected rather than
        /// null, so it means something only when the result is true.
        /// </summary>
        public bool FindFlangeEl(Document doc, FamilyInstance takeoff, bool tee, out FamilyInstance flangeInstance)
        {
            flangeInstance = null;
            var takeoffConnectors = takeoff.GetConnectorArray();
            if (takeoffConnectors != null)
            {
                foreach (var takeoffConnector in takeoffConnectors)
                {
                    var takeoffAllRefs = takeoffConnector.AllRefs;
                    if (takeoffAllRefs != null)
                    {
                        // ignore connecions at 0 angle -> incoming tee
                        if (!tee || takeoffConnector.Angle > 0)
                        {
                            foreach (Connector takeoffRef in takeoffAllRefs)
                            {
                                if ((takeoffRef.IsValidObject) && (takeoffRef.Owner.Id != takeoff.Id))
                                {
                                    flangeInstance = takeoffRef.Owner as FamilyInstance;
                                    if (flangeInstance != null)
                                    {
                                        var mech = flangeInstance.MEPModel as MechanicalFitting;
                                        if (mech != null && mech.PartType == PartType.PipeFlange)
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// In its own transaction, sets the pipe type's routing to prefer Tap junctions and makes
        /// outletSymbol the SpudPerpendicular entry in the Junctions group. removeSpud reports that
        /// something here needs undoing, and removeOutletSymbol that the symbol was added or moved.
        /// Both are handed to changeAutoRoutingFromSpud after the branch exists. The flags are set
        /// before the commit and are not cleared if the transaction rolls back.
        /// </summary>
        public bool changeAutoRoutingToSpud(PipeType pipetype, FamilySymbol outletSymbol, RoutingPreferenceManager routePrefManager, PreferredJunctionType oldPreferredJunctionType, out bool removeSpud, out bool removeOutletSymbol, out string errorString)
        {
            var success = true;
            removeSpud = false;
            removeOutletSymbol = false;
            errorString = "";

            var rvtDoc = GlobalClass.MyGlobals.rvt_Document;
            using (var t = new Transaction(rvtDoc))
            {
                t.Start("check outlet routing");

                FamilySymbol existOutletSymbol = null;
                try
                {
                    if (oldPreferredJunctionType != PreferredJunctionType.Tap)
                    {
                        // temp change to use spuds for arm
                        routePrefManager.PreferredJunctionType = PreferredJunctionType.Tap;
                        removeSpud = true;
                    }

                    // check of tee in routing
                    int idx;
                    // idx is filled by this lookup and passed to the add-or-move helper as the
                    // slot to use.
                    existOutletSymbol = PipeTypeRoutingGroupContainsPartType(rvtDoc, pipetype, RoutingPreferenceRuleGroupType.Junctions, PartType.SpudPerpendicular, out idx);

                    // When the group already lists this exact symbol, nothing changes; a missing
                    // spud or a different one is added or moved.
                    if (existOutletSymbol == null || (existOutletSymbol != null && existOutletSymbol.Id != outletSymbol.Id))
                    {
                        // add, change or move spud in routing
                        const string outletText = "Mechanical tee";
                        // outletText is the rule description handed to the helper with the symbol.
                        success = PipeTypeRoutingGroupAddOrMoveSymbol(rvtDoc, pipetype, RoutingPreferenceRuleGroupType.Junctions, outletText, outletSymbol, idx);
                        if (success)
                        {
                            removeSpud = true;
                            removeOutletSymbol = true;
                        }
                    }

                    if (success)
                    {
                        t.Commit();
                        errorString = "";
                    }
                    else
                    {
                        t.RollBack();
                        // Unlike CreateOutletWithPipe, errors here are turned into display text
                        // through GUIStrings.
                        errorString = GUIStrings.GetGUIString("armover_error");
                    }
                }
                catch (Exception)
                {
                    t.RollBack();
                    success = false;
                    errorString = GUIStrings.GetGUIString("armover_error");
                }
            }

            return success;
        }

        /// <summary>
        /// Reverses changeAutoRoutingToSpud in its own transaction. It restores the saved junction
        /// type when it differs from the current one and, if removeOutletSymbol is set, removes
        /// outletSymbol from the Junctions group. success starts false and becomes true only
        /// through one of these steps, so a call with nothing to undo rolls back and returns false.
        /// The shown callers ignore the result, but the errorString written here replaces theirs.
        /// </summary>
        public bool changeAutoRoutingFromSpud(PipeType pipetype, FamilySymbol outletSymbol, RoutingPreferenceManager routePrefManager, PreferredJunctionType oldPreferredJunctionType, bool removeSpud, bool removeOutletSymbol, out string errorString)
        {
            var success = false;
            errorString = "";

            var rvtDoc = GlobalClass.MyGlobals.rvt_Document;
            using (var t = new Transaction(rvtDoc))
            {
                t.Start("remove outlet routing");
                try
                {
                    // The current type differs from the saved one only if changeAutoRoutingToSpud
                    // switched it to Tap.
                    if (oldPreferredJunctionType != routePrefManager.PreferredJunctionType)
                    {
                        // restore the original junction type
                        success = true;
                        routePrefManager.PreferredJunctionType = oldPreferredJunctionType;
                    }

                    if (removeOutletSymbol)
                    {
                        // The removal result overrides the true from the restore above, so a
                        // failed removal also rolls back the junction type restore.
                        success = PipeTypeRoutingGroupRemoveSymbol(rvtDoc, pipetype, RoutingPreferenceRuleGroupType.Junctions, outletSymbol);

                    }

                    if (success)
                    {
                        t.Commit();
                        errorString = "";
                    }
                    else
                    {
                        t.RollBack();
                        errorString = GUIStrings.GetGUIString("armover_error");
                    }
                }
                catch (Exception)
                {
                    t.RollBack();
                    success = false;
                    errorString = GUIStrings.GetGUIString("armover_error");
                }
            }

            return success;
        }

        /// <summary>
        /// One-pipe overload. A TransactionGroup wraps the routing switch, branch creation and
        /// routing restore so that together they become one undo step or are all undone. After the
        /// branch exists, RemovePipeTrans is called on the rotated branch pipe at a point chosen by
        /// outlet type.
        /// </summary>
        public bool TeeOutletPipe(Pipe userPipeA, XYZ userCoordinateA, bool vert, OutletTeeSettings settings, out string errorString)
        {
            errorString = "";
            var success = false;

            var rvtApp = GlobalClass.MyGlobals.rvt_Application;
            var rvtDoc = GlobalClass.MyGlobals.rvt_Document;
            using (var mytransactiongroup = new TransactionGroup(GlobalClass.MyGlobals.rvt_Document))
            {
                mytransactiongroup.Start("Tee outlet pipe");

                var activeView = rvtDoc.ActiveView;
                var pipetype = userPipeA.PipeType;
                // A null symbol fails the whole call before any routing or geometry is changed.
                var outletSymbol = LoadTeeOutletFamily(rvtDoc, pipetype, settings);
                var createdRoute = false;
                var removeMechTee = false;
                var routePrefManager = pipetype.RoutingPreferenceManager;
                // The junction type is saved before any change so changeAutoRoutingFromSpud can
                // put it back.
                var oldPreferredJunctionType = routePrefManager.PreferredJunctionType;

                success = outletSymbol != null;
                if (success)
                {

                    // Plain tees skip the routing switch; every other outlet type gets Tap
                    // junctions and the outlet symbol in place before the outlet is created.
                    if (settings.OutletType != OutletTeeMode.Tee)
                    {
                        // check, if an transition exists for this pipetype

                        success = changeAutoRoutingToSpud(pipetype, outletSymbol, routePrefManager, oldPreferredJunctionType, out createdRoute, out removeMechTee, out errorString);
                    }
                    if (success)
                    {
                        try
                        {
                            // create the tee with pipe
                            Autodesk.Revit.DB.Plumbing.Pipe springPipe;
                            FamilyInstance takeoff;
                            FamilyInstance newElbow;
                            XYZ teeIntersection;
                            // The picked point is passed both as userCoordinate and as
                            // userSelection.
                            success = CreateOutletWithPipe(userPipeA, userCoordinateA, userCoordinateA, vert, settings,
                                out springPipe, out takeoff, out newElbow, out teeIntersection, out errorString);

                            // springPipe and newElbow are non-null only when the branch was
                            // rotated, so with Center direction RemovePipeTrans is not called.
                            if (success && springPipe != null && newElbow != null)
                            {
                                // Tee and grooved mechanical tee outlets use the elbow's location
                                // point; other outlets use the takeoff's location point.
                                if (settings.OutletType == OutletTeeMode.Tee)
                                {
                                    var nearestPipeConn = ((newElbow.Location as LocationPoint)).Point;
                                    success = RemovePipeTrans(springPipe, nearestPipeConn,
                                        true, out errorString);
                                }
                                else
                                {
                                    if (settings.OutletType == OutletTeeMode.MechTee && RALRETIAClassAssortment.AssortmentGroupcodeInMechTeeCodesGrooved(settings.GroupCode))
                                    {
                                        var nearestPipeConn = ((newElbow.Location as LocationPoint)).Point;
                                        success = RemovePipeTrans(springPipe, nearestPipeConn,
                                              true, out errorString);
                                    }
                                    else
                                    {
                                        var nearestPipeConn = ((takeoff.Location as LocationPoint)).Point;
                                        success = RemovePipeTrans(springPipe, nearestPipeConn,
                                              true, out errorString);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // An exception here only marks failure; the routing restore below
                            // still runs and the group is then rolled back.
                            success = false;
                        }
                    }
                }

                // The restore runs whether or not the branch was made. Because it runs inside the
                // group, a rollback undoes it together with the switch it reverses.
                if (createdRoute)
                {
                    changeAutoRoutingFromSpud(pipetype, outletSymbol, routePrefManager, oldPreferredJunctionType, createdRoute, removeMechTee, out errorString);
                }

                if (success)
                {
                    // commit the sub-transactions and assimilate this group into one undo operation
                    mytransactiongroup.Assimilate();
                }
                else
                {
                    // Any more specific message from the steps above is replaced by this raw key.
                    errorString = "armover_error";
                    mytransactiongroup.RollBack();
                }
            }

            return success;
        }

        /// <summary>
        /// Two-pipe overload with the same group frame as the one-pipe version. The routing switch
        /// uses userPipeA's pipe type, and createOutletFromPipeOld receives the pipes in swapped
        /// order: its first parameter, the branch, is userPipeB here, and its second is userPipeA.
        /// </summary>
        public bool TeeOutletPipe(Pipe userPipeA, Pipe userPipeB, XYZ userCoordinateA, OutletTeeSettings settings, out string errorString)
        {
            errorString = "";
            var success = false;

            var rvtDoc = GlobalClass.MyGlobals.rvt_Document;
            using (var mytransactiongroup = new TransactionGroup(rvtDoc))
            {
                mytransactiongroup.Start("Tee outlet pipe");

                var pipetype = userPipeA.PipeType;
                var outletSymbol = LoadTeeOutletFamily(rvtDoc, pipetype, settings);
                var createdRoute = false;
                var removeMechTee = false;
                var routePrefManager = pipetype.RoutingPreferenceManager;
                var oldPreferredJunctionType = routePrefManager.PreferredJunctionType;

                success = outletSymbol != null;
                if (success && settings.OutletType != OutletTeeMode.Tee)
                {
                    success = changeAutoRoutingToSpud(pipetype, outletSymbol, routePrefManager, oldPreferredJunctionType, out createdRoute, out removeMechTee, out errorString);
                }
                if (success)
                {
                    // the first pipe is the main pipe: the outlet sits on it
                    success = createOutletFromPipeOld(userPipeB, userPipeA, userCoordinateA, settings, out errorString);
                }

                if (createdRoute)
                {
                    changeAutoRoutingFromSpud(pipetype, outletSymbol, routePrefManager, oldPreferredJunctionType, createdRoute, removeMechTee, out errorString);
                }

                if (success)
                {
                    mytransactiongroup.Assimilate();
                }
                else
                {
                    errorString = "armover_error";
                    mytransactiongroup.RollBack();
                }
            }

            return success;
        }

        /// <summary>
        /// In one transaction, joins the end of branch pipe userPipeA to main pipe userPipeB with
        /// an outlet. Two helper points from the pipe axes decide the case. When intersection1 and
        /// intersectionhalf nearly coincide, the branch end moves onto intersection1 and joins
        /// directly. Otherwise an elbow and a new segment bridge from the branch end toward the
        /// main pipe, with the outlet on the segment's far end. errorString gets text only when an
        /// exception occurs.
        /// </summary>
        public bool createOutletFromPipeOld(Pipe userPipeA, Autodesk.Revit.DB.Plumbing.Pipe userPipeB,
            XYZ userCoordinateA, OutletTeeSettings settings, out string errorString)
        {
            var retObj = false;

            errorString = "";

            var rvtDoc = GlobalClass.MyGlobals.rvt_Document;
            using (var t = new Transaction(rvtDoc))
            {
                t.Start("create the teeoutlet");
                try
                {
                    // default pipe type A, so create pipes from botpipe in pipetype A
                    var pipetypeA = userPipeA.PipeType;
                    var pipetypeB = userPipeB.PipeType;
                    bool istypeAB = pipetypeA.Id != pipetypeB.Id;

                    var pickA = userPipeA;
                    var pickB = userPipeB;

                    var userPipeAConnectors = pickA.GetConnectorArray();

                    var nearestConnA = userPipeAConnectors.NearestConnector(userCoordinateA);
                    var closestConnpointA = nearestConnA.Origin;

                    var userPipeAconn0 = userPipeAConnectors[0].AllRefs;
                    var userPipeAconn1 = userPipeAConnectors[1].AllRefs;

                    var userPipeAconn0Origin = userPipeAConnectors[0].Origin;
                    var userPipeAconn1Origin = userPipeAConnectors[1].Origin;

                    // get info on pickline_ Pipe
                    var pickBConnectors = pickB.GetConnectorArray();
                    var userPipeBconn0 = pickBConnectors[0].AllRefs;
                    var userPipeBconn1 = pickBConnectors[1].AllRefs;

                    var userPipeBconn0Origin = pickBConnectors[0].Origin;
                    var userPipeBconn1Origin = pickBConnectors[1].Origin;

                    // Determine inner intersection location for above vectors
                    var intersection1 = RevitHelperConnector.IntersectionTwoVectors(userPipeAconn0Origin,
                        userPipeAconn1Origin, userPipeBconn1Origin, userPipeBconn0Origin);

                    // The branch end used from here on is the one nearest intersection1, not the
                    // one nearest the pick.
                    nearestConnA = userPipeAConnectors.NearestConnector(intersection1);
                    var intersectionhalf = RevitHelperConnector.HalfIntersectionTwoVectors(userPipeAconn0Origin,
                        userPipeAconn1Origin, userPipeBconn1Origin, userPipeBconn0Origin);
                    // The tolerance is 0.001 feet; helper points at (3, 4, 5) and (3, 4, 5.0005)
                    // are 0.0005 apart, so the direct case is taken.
                    var linesAreParallel = (intersection1 - intersectionhalf).GetLength() < 0.001;
                    var mypipetypeBDiameter = (userPipeB).Diameter;
                    FamilyInstance teeFittingSpring = null;
                    if (linesAreParallel)
                    {
                        // In the direct case the branch end itself is moved onto intersection1 so
                        // the fitting can be joined to it.
                        nearestConnA.Origin = intersection1;
                        if (settings.OutletType == OutletTeeMode.Tee)
                        {
                            // insert into longer pipe
                            if (SplitPipeAtPoint(rvtDoc, userPipeB, intersection1, out var newHorPipe1, out var newHorPipe2,
                                    out var newHorConn1, out var newHorConn2))
                            {
                                // The tee joins both halves of the split main pipe and the moved
                                // branch end.
                                teeFittingSpring = rvtDoc.Create.NewTeeFitting(newHorConn2, newHorConn1, nearestConnA);
                            }
                        }
                        else
                        {
                            // The takeoff is sized from the main pipe's diameter; the flag passed
                            // is false here and true in the bridged case below.
                            teeFittingSpring = CreateTakeOff(rvtDoc, nearestConnA, userPipeB, mypipetypeBDiameter, settings, false, out var wrongMessage);
                        }
                        retObj = teeFittingSpring != null;
                    }
                    else
                    {
                        // A temporary pipe in the branch's type and level runs from the branch end
                        // to intersection1; it is deleted once the branch is joined to the elbow.
                        var otherPipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(rvtDoc, pipetypeA.Id,
                            userPipeA.ReferenceLevel.Id, nearestConnA, intersection1);
                        var otherPipeConnectors = otherPipe.GetConnectorArray();
                        Connector otherPipeTopConnector = null;
                        Connector otherPipeEndConnector = null;
                        otherPipeTopConnector = otherPipeConnectors.NearestConnector(intersection1);
                        otherPipeEndConnector = otherPipeConnectors.FarthestConnector(intersection1);

                        // newHorPipe1 runs from intersection1 to intersectionhalf, and the outlet
                        // is later placed on its far end.
                        var newHorPipe1 = Autodesk.Revit.DB.Plumbing.Pipe.Create(rvtDoc, pipetypeA.Id,
                            userPipeA.ReferenceLevel.Id, otherPipeTopConnector, intersectionhalf);
                        var newHorPipeConnectors = newHorPipe1.GetConnectorArray();


                        var newHorPipeTopConnector = newHorPipeConnectors.NearestConnector(intersection1);
                        var newHorPipeEndConnector = newHorPipeConnectors.FarthestConnector(intersection1);

                        // create elbow form both pipes
                        retObj = rvtDoc.Create.NewElbowFitting(newHorPipeTopConnector, otherPipeTopConnector) != null;
                        if (retObj)
                        {
                            // The connector is read again after the elbow exists, so its AllRefs
                            // include the elbow's connection.
                            otherPipeTopConnector = otherPipe.GetConnectorArray().NearestConnector(intersection1);
                            var otherPipeAllRefs = otherPipeTopConnector.AllRefs;
                            if (otherPipeAllRefs != null)
                            {
                                foreach (Connector c in otherPipeAllRefs)
                                {
                                    // The first matching connector of another element joined at
                                    // intersection1 takes over. The branch is connected to it and
                                    // its end moved there, and the temporary pipe is deleted, so
                                    // the user's branch pipe runs straight into the elbow.
                                    if (c.IsValidObject && c.IsMovable &&
                                        (c.Owner.Id != otherPipe.Id))
                                    {
                                        // only use valid connectors without physical flow (eg: end connectors)
                                        if (c.ConnectorType == ConnectorType.End ||
                                            c.ConnectorType == ConnectorType.Curve ||
                                            c.ConnectorType == ConnectorType.PhysicalSurface) // connector coordinate changed
                                        {
                                            // connect the elements
                                            nearestConnA.ConnectTo(c);
                                            nearestConnA.Origin = c.Origin;
                                            rvtDoc.Delete(otherPipe.Id);
                                            break;
                                        }
                                    }
                                }
                            }

                            // 3. Create the outlet
                            if (settings.OutletType == OutletTeeMode.Tee)
                            {
                                // teePoint is where the new segment's axis meets the main pipe's
                                // axis, and the main pipe is split there.
                                var teePoint = RevitHelperConnector.IntersectionTwoVectors(intersection1,
                                    intersectionhalf, userPipeBconn1Origin, userPipeBconn0Origin);
                                if (SplitPipeAtPoint(rvtDoc, userPipeB, teePoint, out var splitPipe1, out var splitPipe2,
                                        out var splitConn1, out var splitConn2))
                                {
                                    teeFittingSpring = rvtDoc.Create.NewTeeFitting(splitConn2, splitConn1, newHorPipeEndConnector);
                                }
                            }
                            else
                            {
                                // The takeoff sits on the main pipe and receives the new segment's
                                // far-end connector.
                                teeFittingSpring = CreateTakeOff(rvtDoc, newHorPipeEndConnector, userPipeB, mypipetypeBDiameter, settings, true, out var newWrongMessage);
                            }
                            retObj = teeFittingSpring != null;
                        }
                    }

                    if (retObj)
                    {
                        int idx;
                        // The flange check uses the branch's pipe type, while the routing switch
                        // in TeeOutletPipe used the main pipe's type.
                        var existFlangeSymbol = PipeTypeRoutingGroupContainsPartType(rvtDoc, pipetypeA, RoutingPreferenceRuleGroupType.MechanicalJoints, PartType.PipeFlange, out idx);

                        // The flange is deleted only when this pipe type has flanged joints and
                        // the outlet is neither a grooved mechanical tee nor a plain tee.
                        if (existFlangeSymbol != null
                            && !((settings.OutletType == OutletTeeMode.MechTee) && RALRETIAClassAssortment.AssortmentGroupcodeInMechTeeCodesGrooved(settings.GroupCode))
                            && settings.OutletType != OutletTeeMode.Tee)
                        {
                            // remove flange
                            retObj = RemoveFlange(rvtDoc, teeFittingSpring);
                        }
                        else
                        {
                            FamilyInstance flange;
                            // find flange to remove
                            var foundFlange = FindFlangeEl(rvtDoc, teeFittingSpring, settings.OutletType == OutletTeeMode.Tee, out flange);
                        }
                    }
                }
                catch (Exception)
                {
                    // This message is literal English text, not a GUIStrings key.
                    errorString = "Could not create mechanical tee / outlet";
                    retObj = false;
                }

                // The commit happens only when the outlet and the flange step both succeeded;
                // anything else undoes the moved ends, split pipes and new fittings.
                if (retObj)
                {
                    t.Commit();
                }


                else
                {
                    t.RollBack();
                }
            }

            return retObj;
        }

        #endregion
    }
}
