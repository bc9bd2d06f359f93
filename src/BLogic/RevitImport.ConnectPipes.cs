/*
 * Connects piping elements in an open Revit document and builds CSV text for family type catalogs.
 * ConnectElements moves or copies a selected element set and rotates it so that one of its
 * connectors meets a target connector. It then either joins the two connectors directly or splits
 * the target pipe and inserts a tee, all inside one transaction group. ConnectPipes picks a
 * fitting from the brand series stored on both pipes, and TryToConnectPipes finds the two
 * connections near a click and hands them to it. The CSV helpers build catalog rows from item
 * group data, from bendable pipe diameters, or from an embedded resource, and read the shared
 * document and unit setting from GlobalClass.MyGlobals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CalvoMex.Data;
using CalvoMex.Tools;

namespace CalvoMex.BLogic
{
    public partial class RevitImport
    {
        /// <summary>
        /// Runs up to three transactions inside one TransactionGroup: disconnect and size, then
        /// place and join, then fittings for pipe pairs. The group is assimilated into one undo
        /// step only when every phase succeeds; any failure rolls back the whole group, so partial
        /// moves never stay in the model. With copy set, elem1List is copied instead of moved. With
        /// onlyConnect set, the set is not moved as a block; only elem1 is snapped onto the target.
        /// </summary>
        public bool ConnectElements(
            Document doc, bool onlyConnect, bool copy,
            Element elem1, List<ElementId> elem1List, Connector connElem1,
            Element elem2, Connector connElem2, XYZ userCoordinate
        )
        {
            bool success = false;
            // Set to true when elem2 is a pipe that will be cut and get a tee, rather than be
            // joined end to end with elem1.
            bool elem2MakeHost = false;

            List<ElementId> eIdList = elem1List;
            // Default meeting point; in the host case it is replaced later by an axis intersection
            // or by a point measured back from the target connector.
            XYZ startCoord = connElem2.Origin;

            using (TransactionGroup trGroup = new TransactionGroup(doc))
            {
                trGroup.Start("Connect txg");

                bool PipeToPipe = (elem1 is Pipe && elem2 is Pipe);

                //Try to connect them together. When this fails asume hte connector are unmovable. 
                using (Transaction trans = new Transaction(doc))
                {
                    trans.Start("connect 1");
                    try
                    {
                        // Phase one requires both connectors. It also requires the target to be a
                        // pipe or to have a free connector. Otherwise success stays false and
                        // every later phase is skipped.
                        if(connElem1 != null && connElem2 != null && (elem2 is Pipe || !connElem2.IsConnected))
                        {
                            // A connector that reports itself as not movable stops the whole
                            // operation here.
                            success = connElem1.IsMovable;
                            
                            #region PipeToPipe
                            if (success && elem1 is Pipe && elem2 is Pipe)
                            {
                                // An already connected target pipe connector cannot take a second
                                // end, so the pipe becomes a host. Otherwise the click position
                                // decides.
                                elem2MakeHost = connElem2.IsConnected;
                                if (!elem2MakeHost)
                                {
                                    LocationCurve loccell2 = ((Pipe)elem2).Location as LocationCurve;
                                    double dn = ((Pipe)elem2).get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble();
                                    // The pipe becomes a host only if the click lies more than two
                                    // outer diameters from both of its ends. Example: with an
                                    // outer diameter of 0.2 ft, a click 1.0 ft from each end (more
                                    // than 0.4) makes a host and a tee, while a click 0.3 ft from
                                    // one end gives an end-to-end join.
                                    if ((userCoordinate - loccell2.Curve.GetEndPoint(0)).GetLength() > 2 * dn
                                    && (userCoordinate - loccell2.Curve.GetEndPoint(1)).GetLength() > 2 * dn)
                                    {
                                        elem2MakeHost = true;
                                    }
                                }
                            }
                            #endregion

                            #region disconnect 1
                            // Disconnecting only happens on a move. A copy gets new connectors, so
                            // the connections of the original set stay as they are.
                            if (success && !copy)
                            {
                                if (connElem1.IsConnected)
                                {
                                    Connector conn3;
                                    Element elem3;
                                    success = GetConnectedConnector(doc, connElem1, out conn3, out elem3);
                                    if (success)
                                    {
                                        // If the element on the other side of connElem1 belongs to
                                        // the set being moved, the operation fails and nothing is
                                        // disconnected.
                                        success = !elem1List.Contains(elem3.Id);
                                        if (success)
                                        {
                                            connElem1.DisconnectFrom(conn3);
                                        }
                                    }
                                }
                            }
                            #endregion

                            if (success)
                            {
                                #region inherit dn
                                // No size is passed on when splitting a host. Between a pipe and a
                                // non-pipe, InheritDNFromConnector gets the pipe side last. When
                                // elem1 is not a pipe, the argument order is reversed. Two pipes
                                // are left unchanged.
                                if (!elem2MakeHost)
                                {
                                    if (elem1 is Pipe)
                                    {
                                        if (!(elem2 is Pipe))
                                            InheritDNFromConnector(elem2, connElem2, elem1, connElem1);
                                    }
                                    else InheritDNFromConnector(elem1, connElem1, elem2, connElem2);
                                }
                                #endregion

                                // Committing here makes the disconnect and size changes visible to
                                // the placement phase. On failure the rollback undoes the
                                // disconnect.
                                trans.Commit();
                            }
                            else trans.RollBack();
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception in phase one counts as failure, so the later phases are
                        // skipped and the group is rolled back at the end.
                        success = false;
                    }
                }

                //Variable success is commited
                if (success)
                {
                    // Phase two places elem1 and makes the connection. It runs only if phase one
                    // committed.
                    using (Transaction trans = new Transaction(doc))
                    {
                        trans.Start("connect 2");

                        try
                        {
                            #region place elem1
                            // Both connectors must yield a horizontal angle, a pitch, a direction
                            // vector and a rotated flag. Otherwise this phase rolls back.
                            if (GetRotationAngle(elem1, connElem1.Origin, out double angleAlpha1xy, out double pitchAngle1yz, out XYZ zDirVector1, out bool IsRotated1)
                            && GetRotationAngle(elem2, connElem2.Origin, out double angleAlpha2xy, out double pitchAngle2yz, out XYZ zDirVector2, out bool IsRotated2))
                            {
                                //when napping on a pipe without knowing the end connectors
                                //take the orientation of both pipe containing the near connectors
                                if (elem2MakeHost)
                                {
                                    // In the host case both elements are treated as pipes. Their
                                    // end points define the two axes that are intersected next.
                                    LocationCurve locPipe1 = ((Pipe)elem1).Location as LocationCurve;
                                    XYZ locPipe1T1 = locPipe1.Curve.GetEndPoint(0);
                                    XYZ locPipe1T2 = locPipe1.Curve.GetEndPoint(1);

                                    LocationCurve locPipe2 = ((Pipe)elem2).Location as LocationCurve;
                                    XYZ locPipe2T1 = locPipe2.Curve.GetEndPoint(0);
                                    XYZ locPipe2T2 = locPipe2.Curve.GetEndPoint(1);

                                    XYZ pX = RevitHelperConnector.IntersectionTwoVectors(locPipe1T1, locPipe1T2, locPipe2T1, locPipe2T2);
                                    double pipeDiameter = ((Pipe)elem2).get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble();

                                    // The axis intersection is used as the meeting point only when
                                    // it lies within two host diameters of the click.
                                    if ((pX - userCoordinate).GetLength() < pipeDiameter * 2)
                                    {
                                        startCoord = pX;
                                    }
                                    else
                                    {
                                        // Otherwise the meeting point is stepped back from the
                                        // target connector, against zDirVector2, by the click
                                        // distance. Example: a click 3 ft from the connector
                                        // origin puts startCoord 3 ft from that origin, opposite
                                        // to zDirVector2.
                                        double userDistance = (userCoordinate - connElem2.Origin).GetLength();
                                        startCoord = connElem2.Origin - (zDirVector2 * userDistance);

                                        // When only the host is rotated and the connector height
                                        // of elem1 lies between the host's end heights, elem1
                                        // keeps its own Z. Example: a host from Z=0 to Z=10 and a
                                        // connector at Z=4 give startCoord a Z of 4.
                                        if (!IsRotated1 && IsRotated2 && ((connElem1.Origin.Z >= locPipe2T1.Z && connElem1.Origin.Z <= locPipe2T2.Z)
                                            || (connElem1.Origin.Z >= locPipe2T2.Z && connElem1.Origin.Z <= locPipe2T1.Z)))
                                        {
                                            startCoord = new XYZ(startCoord.X, startCoord.Y, connElem1.Origin.Z);
                                        }
                                    }

                                }
                                else startCoord = connElem2.Origin;

                                // The translation endCoord minus connElem1.Origin brings connElem1
                                // exactly onto the meeting point. The same vector is used for copy
                                // and move.
                                XYZ endCoord = startCoord;
                                if (!onlyConnect)
                                {
                                    // With an empty set there is nothing to place, so rotation is
                                    // skipped too.
                                    if (eIdList.Count > 0)
                                    {
                                        if (copy)
                                        {
                                            // The copies replace the set in eIdList, so the
                                            // rotations below act on the copies and the originals
                                            // stay put.
                                            eIdList = (List<ElementId>)ElementTransformUtils.CopyElements(doc, elem1List, endCoord - connElem1.Origin);
                                        }
                                        else
                                        {
                                            ElementTransformUtils.MoveElements(doc, elem1List, endCoord - connElem1.Origin);
                                            eIdList = elem1List;
                                        }
                                        double alpha = 0;
                                        double zRotation1 = 0.0;

                                        #region Rotate 
                                        // The pitch correction is the negated sum of both pitches.
                                        // The horizontal turn is the angle difference plus half a
                                        // turn, so the two connectors face each other. Example:
                                        // angles 0 and π/2 give alpha = 3π/2.
                                        zRotation1 = -pitchAngle1yz - pitchAngle2yz;
                                        alpha = (-angleAlpha1xy + angleAlpha2xy) + Math.PI;

                                        // When joining onto a host without any pitch correction, a
                                        // further quarter turn is taken off the horizontal angle.
                                        if (elem2MakeHost && Math.Abs(zRotation1) < 0.00001)
                                        {
                                            alpha -= Math.PI / 2;
                                        }
                                        // The horizontal turn is about the vertical line through
                                        // the meeting point. It is skipped if either element is
                                        // flagged as rotated, or if the angle is within 0.00001
                                        // rad of zero.
                                        if (!(IsRotated1 | IsRotated2) && Math.Abs(alpha) > 0.00001)
                                        {
                                            Line axisZ = Line.CreateUnbound(endCoord, XYZ.BasisZ);
                                            ElementTransformUtils.RotateElements(doc, eIdList, axisZ, alpha);
                                        }
                                        if (Math.Abs(zRotation1) > 0.00001)
                                        {
                                            // The pitch axis is horizontal and perpendicular to
                                            // zDirVector2. When zDirVector2 is vertical, that
                                            // perpendicular has no X or Y part, so the Y axis is
                                            // used instead.
                                            var axis = new XYZ(-zDirVector2.Y, zDirVector2.X, 0);
                                            axis = axis.Normalize();
                                            if (axis.X == 0 && axis.Y == 0)
                                            {
                                                axis = new XYZ(0, 1, 0);
                                            }
                                            Line lineY = Line.CreateUnbound(endCoord, axis);
                                            ElementTransformUtils.RotateElements(doc, eIdList, lineY, zRotation1);
                                        }
                                        #endregion
                                    }

                                    #region Move near to movement of 
                                    // After a copy, connElem1 still belongs to the originals. It
                                    // is replaced by a free connector of the copied set, looked up
                                    // from the meeting point, so that the join uses the copies.
                                    if (copy && GetFreeConnectorOfElementSet(startCoord, eIdList, out Connector cFree))
                                    {
                                        connElem1 = cFree;
                                    }
                                    #endregion
                                }

                                // A direct ConnectTo is only made for end-to-end joins. A host
                                // pipe is joined in phase three through a tee.
                                if (!elem2MakeHost)
                                {
                                    connElem2.ConnectTo(connElem1);
                                }

                                // In connect-only mode no block move was done above. A pipe is
                                // stretched onto the meeting point, and a family instance is moved
                                // there.
                                if (onlyConnect)
                                {
                                    if (elem1 is Pipe)
                                    {
                                        LocationCurve loccell = ((Pipe)elem1).Location as LocationCurve;
                                        XYZ B1 = loccell.Curve.GetEndPoint(0);
                                        XYZ B2 = loccell.Curve.GetEndPoint(1);

                                        double distToOrigin1 = (connElem1.Origin - B1).GetLength();
                                        double distToOrigin2 = (connElem1.Origin - B2).GetLength();

                                        // The ends are ordered so that B1 is the end nearer to
                                        // connElem1 and B2 the farther end.
                                        if (distToOrigin1 > distToOrigin2)
                                        {
                                            B1 = loccell.Curve.GetEndPoint(1);
                                            B2 = loccell.Curve.GetEndPoint(0);
                                        }

                                        Connector connFar = RevitHelperConnector.FarthestConnector(RevitHelperConnector.GetConnectorArray(elem1), connElem1.Origin);

                                        // The auxiliary direction swaps and negates the X and Y of
                                        // zDirVector1 and keeps its Z. Points 1000 ft along each
                                        // direction give IntersectionTwoVectors its two lines.
                                        var axis = new XYZ(-zDirVector1.Y, zDirVector1.X, zDirVector1.Z);
                                        XYZ intersection = RevitHelperConnector.IntersectionTwoVectors(
                                            startCoord, startCoord + zDirVector1 * 1000,
                                            B2, B2 + axis * 1000
                                        );

                                        // The far connector is moved onto that intersection first.
                                        // Setting connElem1.Origin afterwards moves the near end
                                        // to the meeting point, so the pipe changes length rather
                                        // than being shifted as a whole.
                                        ElementTransformUtils.MoveElement(doc, elem1.Id, intersection - connFar.Origin);
                                        connElem1.Origin = startCoord;
                                    }
                                    else if (elem1 is FamilyInstance)
                                    {
                                        ElementTransformUtils.MoveElement(doc, elem1.Id, endCoord - connElem1.Origin);
                                    }
                                }
                                // Once both rotation angles were found, phase two counts as
                                // successful whatever branch was taken.
                                success = true;
                            }
                            else success = false;
                            if (success) trans.Commit();
                            else trans.RollBack();
                            #endregion
                        }
                        catch (Exception e)
                        {
                            // An exception rolls back only this transaction; the group rollback at
                            // the end undoes phase one as well.
                            trans.RollBack();
                            success = false;
                        }
                    }
                }

                // Phase three adds fittings and runs only for two pipes.
                if (success && elem1 is Pipe && elem2 is Pipe)
                {
                    using (Transaction trans = new Transaction(doc))
                    {
                        trans.Start("connect 2");
                        try
                        {
                            success = true;
                            if (elem2MakeHost)
                            {
                                // The host is cut at the joined connector's position. The two
                                // connectors created at the cut, plus one branch connector, go
                                // into the tee.
                                if (SplitPipeAtPoint(
                                    doc, elem2 as Pipe, connElem1.Origin,
                                    out Pipe pipe1, out Pipe pipe2, out Connector cp1T, out Connector cp1)
                                )
                                {
                                    try
                                    {
                                        Connector[] conn = RevitHelperConnector.GetConnectorArray(elem1);
                                        Connector cT;
                                        // For a copy the branch connector comes from the copied
                                        // set. For a move it is the connector of elem1 nearest to
                                        // connElem1.
                                        if (copy)
                                        {
                                            success = GetFreeConnectorOfElementSet(startCoord, eIdList, out Connector cFree);
                                            cT = cFree;
                                        }
                                        else cT = RevitHelperConnector.NearestConnector(conn, connElem1.Origin);

                                        doc.Create.NewTeeFitting(cp1, cp1T, cT);
                                    }
                                    catch (Exception e)
                                    {
                                        success = false;
                                    }
                                }
                            }
                            else 
                            {
                                try
                                {
                                    // Fittings are tried in turn: union, then transition, then
                                    // elbow. Each exception moves on to the next kind, and if all
                                    // three throw, phase three rolls back.
                                    doc.Create.NewUnionFitting(connElem1, connElem2);
                                } 
                                catch 
                                { 
                                    try 
                                    {  
                                        doc.Create.NewTransitionFitting(connElem1, connElem2);
                                    } 
                                    catch 
                                    {
                                        try
                                        {
                                            doc.Create.NewElbowFitting(connElem2, connElem1);
                                        }
                                        catch
                                        {
                                            success = false;
                                        }
                                    }
                                } 
                            }
                            if (success) trans.Commit();
                            else
                            {
                                trans.RollBack();
                                success = false;
                            }
                        }
                        catch (Exception e)
                        {
                            trans.RollBack();
                            success = false;
                        }
                    }
                }

                // Assimilate merges the committed phases into one undo step. Any failure above
                // reaches the group rollback instead.
                if (success)
                {
                    trGroup.Assimilate();
                    return true;
                }
                trGroup.RollBack();
                return false;
            }
        }

        /// <summary>
        /// Reads catalog settings from both connected elements; both must yield a non-empty brand
        /// series key. With equal keys, a standard fitting is tried directly. With different keys,
        /// a transition family is looked up, loaded and inserted between the two connections, and a
        /// grooved coupling may be added next to it. Returns false whenever a lookup, load or
        /// insert step fails.
        /// </summary>
        public bool ConnectPipes(Document doc, SmartConnection connection1, SmartConnection connection2)
        {
            bool success = false;

            CatalogusSettings cat_SmartCon1 = new CatalogusSettings(CatalogusMode.CatalogusSmartCon);
            CatalogusSettings cat_SmartCon2 = new CatalogusSettings(CatalogusMode.CatalogusSmartCon);

            if (GetCatalogusSettingsFromElement(connection1.elem, false, ref cat_SmartCon1))
            {
                string brandserieKey1 = cat_SmartCon1.BrandserieKey;

                if (GetCatalogusSettingsFromElement(connection2.elem, false, ref cat_SmartCon2))
                {
                    string brandserieKey2 = cat_SmartCon2.BrandserieKey;

                    if (!brandserieKey1.Equals("") && !brandserieKey2.Equals(""))
                    {
                        // With equal keys, a union is tried first, then a transition, then an
                        // elbow. Each exception moves to the next kind.
                        if (brandserieKey1.Equals(brandserieKey2))
                        {
                            // same brandserie so same connection can be check with a simple union fitting
                            using Transaction trans = new Transaction(doc);
                            trans.Start("union fitting");
                            try
                            {
                                 success = doc.Create.NewUnionFitting(connection1.connElem, connection2.connElem) != null;
                            }
                            catch
                            {
                                try
                                {
                                    success = doc.Create.NewTransitionFitting(connection1.connElem, connection2.connElem) != null;
                                }
                                catch
                                {
                                    try
                                    {
                                        success = doc.Create.NewElbowFitting(connection1.connElem, connection2.connElem) != null;
                                    }
                                    catch
                                    {
                                        success = false;
                                    }
                                }
                            }
                            // The transaction is committed even when all three kinds failed; in
                            // that case no fitting was created.
                            trans.Commit();
                        }
                        else
                        {
                            // other brandserie

                            bool swapConnections = false; // should be true if brandKey2 in first connection type
                            string itemGroupCodeForFitting = "";
                            string elemToHandle = "";

                            // The lookup returns which brand series key selects the transition
                            // family, the item group code of that family, and whether the two
                            // connections must be swapped on insertion.
                            if (RALRETIAClassTransitionConnection.FindTransitionConnection(brandserieKey1, brandserieKey2, out swapConnections, out elemToHandle, out itemGroupCodeForFitting))
                            {
                                CatalogusSettings cat = null;
                                // Only the side whose brand series key matches elemToHandle
                                // supplies the catalog settings. If neither matches, nothing is
                                // inserted and false is returned.
                                if (cat_SmartCon1.BrandserieKey.Equals(elemToHandle))
                                {
                                    cat = cat_SmartCon1;
                                }
                                else if(cat_SmartCon2.BrandserieKey.Equals(elemToHandle))
                                {
                                    cat = cat_SmartCon2;
                                }
                                if(cat != null)
                                {
                                    // The selected item group id is built from the returned code.
                                    // Example: code X gives "ig:X:main".
                                    cat.selectedItemGroupObjectID = "ig:" + itemGroupCodeForFitting + ":main";
                                    cat.selectedItemGroupItems = null;

                                    List<string> diameters = new List<string>();

                                    if (GetItemGroupDiameters(cat.selectedItemGroupObjectID, out diameters))
                                    {
                                        // Only the first diameter returned for the item group is
                                        // selected, so a single size is loaded.
                                        cat.selectedItemGroupItems = new List<string>() { diameters.First() };
                                        FamilySymbol familySymbol;

                                        
                                        // If option was set, try create new family with symbols for specific sizes
                                        // But if it fails or option is not set, try it from existing family
                                        if (!LoadfamilyFromForm(cat, out familySymbol, false))
                                        {
                                            success = LoadfamilyFromForm(cat, out familySymbol, true);
                                        }
                                        else
                                        {
                                            success = LoadfamilyFromForm(cat, out familySymbol, false);
                                        }

                                        // Insertion also needs the current view to be graphical.
                                        // Otherwise success becomes false even though a family
                                        // type was loaded.
                                        if (success && familySymbol != null && CheckCurrentViewIsGraphical())
                                        {
                                            FamilyInstance familyInstance;
                                            Connector connPipe1;
                                            Connector connPipe2;
                                            success = InsertFamily(GlobalClass.MyGlobals.rvt_Document, familySymbol, connection1, connection2, swapConnections, out familyInstance, out connPipe1, out connPipe2);
                                            // prepare for to insert grooved coupling (koppelmof)
                                            if (success)
                                            {
                                                Pipe pipeToInsertCoupling = null;
                                                // The coupling goes onto the pipe whose brand series
                                                // connection equals the listed code. The first
                                                // connection is checked first, and if neither
                                                // matches, no coupling is added.
                                                if (RALRETIAClassBrandSeries.GetBrandSerieConnection(brandserieKey1) == "EV008045")
                                                {
                                                    pipeToInsertCoupling = connection1.elem as Pipe;
                                                }
                                                else if (RALRETIAClassBrandSeries.GetBrandSerieConnection(brandserieKey2) == "EV008045")
                                                {
                                                    pipeToInsertCoupling = connection2.elem as Pipe;
                                                }

                                                if(pipeToInsertCoupling != null)
                                                {
                                                    LocationCurve locationCurve = pipeToInsertCoupling.Location as LocationCurve;
                                                    bool insertAtStart = false;

                                                    XYZ p1 = locationCurve.Curve.GetEndPoint(0);
                                                    XYZ p2 = locationCurve.Curve.GetEndPoint(1);
                                                    XYZ ptAdd = (familyInstance.Location as LocationPoint).Point;

                                                    // The coupling goes at the pipe end nearer to the
                                                    // inserted family's location point. Example: ends at
                                                    // 0 ft and 10 ft and an instance at 1 ft put it at
                                                    // the start.
                                                    if (p1.DistanceTo(ptAdd) < p2.DistanceTo(ptAdd))
                                                    {
                                                        insertAtStart = true;
                                                    }
                                                    
                                                    RevitHelperFittings.InsertGroovedCouplingAtPipeTrans(GlobalClass.MyGlobals.rvt_Document, pipeToInsertCoupling, insertAtStart);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Finds the two connections near the click and adjusts each through
        /// GetValveFittingConnection. ConnectPipes runs only when both are pipes. If no second
        /// element is found, the result reflects only the first two steps.
        /// </summary>
        public bool TryToConnectPipes(Element elem1, XYZ userCoordinate)
        {
            bool success = false;

            success = GetConnectedElements(GlobalClass.MyGlobals.rvt_Document, elem1, userCoordinate, -1, out SmartConnection sc1UI, out SmartConnection sc2UI);

            success &= GetValveFittingConnection(GlobalClass.MyGlobals.rvt_Document, ref sc1UI);

            if (success && sc2UI.elem != null)
            {
                success = GetValveFittingConnection(GlobalClass.MyGlobals.rvt_Document, ref sc2UI);
                if (success && sc1UI.elem is Pipe && sc2UI.elem is Pipe)
                {
                    success = ConnectPipes(GlobalClass.MyGlobals.rvt_Document, sc1UI, sc2UI);
                }
            }
            
            return success;
        }

        #region CSV Creation
        /// <summary>
        /// Returns an empty string for an unknown template. Callers treat that as an unusable
        /// template.
        /// </summary>
        private String GetCSVHeader(String templateKey)
        {
            string header;
            if (RALRETIAClassTemplate.GetCSVHeader(templateKey, out header))
            {
                return header;
            }
            return "";
        }

        /// <summary>
        /// Returns null when the template has no CSV info.
        /// </summary>
        private List<RALRETIAClassTemplate.CSVInfoStruct> GetCSVInfo(String templateKey)
        {
            List<RALRETIAClassTemplate.CSVInfoStruct> CSVInfo;
            if (RALRETIAClassTemplate.GetCSVInfo(templateKey, out CSVInfo))
            {
                return CSVInfo;
            }
            return null;
        }

        /// <summary>
        /// Swaps the diameter fields of one CSV row so that the row describes the same part in
        /// reverse. A header with no column starting with ND3 counts as having two diameters. Then
        /// any column whose name contains "1" takes the next field, and any containing "2" takes
        /// the previous one. Example: header "Name,ND1,ND2" and row "A,50,40" give "A,40,50". With
        /// ND3 present, "1" columns take the field two to the right and "3" columns the field two
        /// to the left. The test is on any "1", "2" or "3" in the column name.
        /// </summary>
        public String SwapItemString(String itemString, String headerString)
        {
            string _itemSwapString = "";
            String[] items = itemString.Split(',');
            String[] headerItems = headerString.Split(',');

            List<String> headerList = new List<String>();
            foreach (String item in headerItems)
            {
                headerList.Add(item);
            }

            bool twoDiameters = true;
            foreach (String item in headerItems)
            {
                if (item.StartsWith("ND3"))
                {
                    twoDiameters = false;
                    break;
                }
            }

            int index = 0;
            foreach (String item in headerItems)
            {
                if (twoDiameters)
                {
                    if (item.Contains("1"))
                    {
                        _itemSwapString += items[index + 1];
                    }
                    else if (item.Contains("2"))
                    {
                        _itemSwapString += items[index - 1];
                    }
                    else
                    {
                        _itemSwapString += items[index];
                    }
                }
                else if (item.Contains("1"))
                {
                    _itemSwapString += items[index + 2];
                }
                else if (item.Contains("3"))
                {
                    _itemSwapString += items[index - 2];
                }
                else
                {
                    _itemSwapString += items[index];
                }

                if (index != (items.Count() - 1))
                {
                    _itemSwapString += ",";
                }
                index++;
            }
            return _itemSwapString;
        }


        /// <summary>
        /// Turns the items of each item group into CSV rows for a family catalog. For the valve
        /// product group, only the given item is used; otherwise all items of the group are loaded.
        /// Each item needs its A, B and D data, and rows are kept when the item passes the filter.
        /// diamAngleCombinations is shared by reference across calls, so a diameter set already
        /// taken by an earlier item or call is not emitted again. Returns true only if at least one
        /// row was produced.
        /// </summary>
        private bool ItemGroupList2CSVPhase(FamilyCreateMode mode, List<AlgoliaClassItemGroup> itemGroupList, AlgoliaClassItem item, CatalogusSettings settings, RALRETIAClassItemFilter itemFilter,
                                    String templateKey, String templateName, String headerString, bool swapDuplicate, bool nominalUseOuter, bool nominalUseOuterDN,
                                    ref List<String> diamAngleCombinations, out String csvString, out String csvSwapString, out AlgoliaClassItem firstItem, out string defaultDiams)
        {
            firstItem = null;
            csvString = "";
            csvSwapString = "";
            defaultDiams = "";
            bool success = false;
            if (templateKey != "" && headerString != "")
            {
                success = true;
                foreach (AlgoliaClassItemGroup itemGroup in itemGroupList)
                {
                    AlgoliaClassItemGroupMainA itemGroupMainA = AlgoliaDataSource.LoadItemGroupMainA(itemGroup.distinctID);
                    if (itemGroupMainA != null)
                    {
                        List<AlgoliaClassItem> itemList;
                        if (settings.selectedProductGroup.Equals("valve"))
                        {
                            itemList = new List<AlgoliaClassItem>();
                            itemList.Add(item);
                        }
                        else
                        {
                            itemList = AlgoliaDataSource.LoadItemsFromItemGroup(itemGroup, itemGroupMainA);
                        }


                        success = (itemList != null);
                        if (success)
                        {
                            // Lists longer than 12 items are thinned first. The loop walks a copy
                            // because removing from a List inside its own foreach would throw.
                            if (itemList.Count > 12)
                            {
                                List<AlgoliaClassItem> copyItemList = new List<AlgoliaClassItem>();
                                copyItemList.AddRange(itemList);
                                foreach (AlgoliaClassItem copyItem in copyItemList)
                                {
                                    if (itemFilter.TestFilterOnlyItem(copyItem) == false)
                                    {
                                        itemList.Remove(copyItem);
                                    }
                                }
                            }

                            List<AlgoliaClassItemMainA> itemMainAList = AlgoliaDataSource.LoadItemMainAsFromItemList(itemList);

                            success = (itemMainAList != null);
                            if (success)
                            {
                                List<AlgoliaClassItemMainB> itemMainBList = AlgoliaDataSource.LoadItemMainBsFromItemList(itemList);

                                success = (itemMainBList != null);
                                if (success)
                                {
                                    List<AlgoliaClassItemMainD> itemMainDList = AlgoliaDataSource.LoadItemMainDsFromItemList(itemList);

                                    success = (itemMainDList != null);
                                    if (success)
                                    {
                                        // The A, B and D lists are matched to items by position,
                                        // so any count mismatch fails the group.
                                        success = (itemList.Count() == itemMainAList.Count()) && (itemList.Count() == itemMainBList.Count()) && (itemList.Count() == itemMainDList.Count());
                                        if (success)
                                        {
                                            int index = 0;
                                            foreach (AlgoliaClassItem i in itemList)
                                            {
                                                // Items without D data are skipped silently.
                                                if (itemMainDList[index] != null)
                                                {
                                                    if (itemFilter.TestFilter(i, itemMainAList[index], itemMainDList[index]))
                                                    {
                                                        // firstItem is the passed-in item when there is one;
                                                        // otherwise it is the first item that passes the
                                                        // filter.
                                                        if (firstItem == null)
                                                        {
                                                            if (item != null)
                                                            {
                                                                firstItem = item;
                                                            }
                                                            else
                                                            {
                                                                firstItem = i;
                                                            }
                                                        }

                                                        // The swap flag is reset for each item because
                                                        // Item2CSV may change it by reference for that item
                                                        // alone.
                                                        Boolean _swapDuplicate = swapDuplicate;
                                                        string _csvString;
                                                        string diameters;
                                                        _csvString = Item2CSV(mode, settings, itemGroup, itemGroupMainA, i, itemMainAList[index], itemMainBList[index], itemMainDList[index],
                                                                                templateKey, templateName, headerString, nominalUseOuter, nominalUseOuterDN, out diameters, ref _swapDuplicate);
                                                        success = (_csvString != "" && diameters != "");
                                                        if (success)
                                                        {
                                                            Boolean found = false;
                                                            // A row is dropped when an existing entry begins
                                                            // with the same diameters text. Each entry stores
                                                            // the diameters followed by the item code, group
                                                            // code and size data.
                                                            foreach (String diamAngle in diamAngleCombinations) //test case for Brandveilig
                                                            {
                                                                if (diamAngle.StartsWith(diameters))
                                                                {
                                                                    found = true;
                                                                    break;
                                                                }
                                                            }
                                                            if (!found)
                                                            {
                                                                string dataJson;
                                                                itemGroupMainA.FindItemsData("size", i.code, out dataJson);
                                                                diamAngleCombinations.Add(diameters + " ITM_" + i.code + " GRP_" + i.groupCode + " SIZ_" + dataJson);
                                                                // defaultDiams is set only when the passed-in item
                                                                // itself produced a new row.
                                                                if (item != null && item.code.Equals(i.code))
                                                                {
                                                                    defaultDiams = diameters;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A duplicate diameter set drops only this row.
                                                                // success is set back to true below, so the loop
                                                                // goes on with the next item.
                                                                success = false;
                                                            }


                                                            if (success)
                                                            {
                                                                // Rows are separated by CRLF. When the flag is set,
                                                                // the swapped row goes to the separate swap text
                                                                // rather than the main one.
                                                                csvString += _csvString + "\r\n";
                                                                if (_swapDuplicate)
                                                                {
                                                                    string itemSwapString;
                                                                    itemSwapString = SwapItemString(_csvString, headerString);
                                                                    csvSwapString += itemSwapString + "\r\n";
                                                                }
                                                            }
                                                            success = true;
                                                        }
                                                        // Restoring success here also keeps the loop running
                                                        // when Item2CSV returned an empty row or empty
                                                        // diameters.
                                                        success = true;
                                                    }
                                                }
                                                index++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // On failure both texts are cleared. On success the result still requires at least one
            // row.
            if (!success)
            {
                csvString = "";
                csvSwapString = "";
            }
            else
            {
                success = (!csvString.Equals(""));
            }


            return success;
        }

        /// <summary>
        /// Swaps the header codes the same way as a two-diameter row: a code containing "1" takes
        /// the next code, and a code containing "2" takes the previous one. Only headerCodeString
        /// is used to build the result.
        /// </summary>
        public string SwapheaderCodeString(string headerCodeString, string headerString, string headerSwapString)
        {
            string _itemSwapString = "";
            String[] itemCodes = headerCodeString.Split(',');
            String[] items = headerString.Split(',');
            List<String> headerList = new List<String>();
            foreach (String item in items)
            {
                headerList.Add(item);
            }

            int index = 0;
            foreach (String item in itemCodes)
            {
                if (item.Contains("1"))
                {
                    _itemSwapString += itemCodes[index + 1];

                }
                else if (item.Contains("2"))
                {
                    _itemSwapString += itemCodes[index - 1];
                }
                else
                {
                    _itemSwapString += itemCodes[index];
                }

                if (index != (itemCodes.Count() - 1))
                {
                    _itemSwapString += ",";
                }
                index++;
            }
            return _itemSwapString;
        }

        /// <summary>
        /// Builds a catalog for a bendable pipe type from the first item group's code. It writes
        /// the template header and then one line per diameter entry returned by GetPipeDiameters.
        /// For non-metric documents, the millimeter units of ND1 to ND4 in the header are changed
        /// to inches.
        /// </summary>
        private bool PipeType2CSVforBendablePipe(String templateKey, List<AlgoliaClassItemGroup> itemGroupList, out String csvString)
        {
            String pipeTypeCode = itemGroupList.First().code;
            String pipeTypeName = GetPipeTypeBendablePipeTypeName(pipeTypeCode);

            csvString = "";
            String header = GetCSVHeader(templateKey);
            bool success = templateKey != "" && header != "";
            if (success)
            {
                // success is reset so it becomes true only when at least one diameter line is
                // added.
                success = false;
                csvString = header + "\r\n";
                if (!GlobalClass.MyGlobals.rvt_Metric)
                {
                    csvString = csvString.Replace("ND1##length##millimeters", "ND1##length##inches");
                    csvString = csvString.Replace("ND2##length##millimeters", "ND2##length##inches");
                    csvString = csvString.Replace("ND3##length##millimeters", "ND3##length##inches");
                    csvString = csvString.Replace("ND4##length##millimeters", "ND4##length##inches");
                }
            }


            bool bendable;
            Dictionary<string, string> diameters = GetPipeDiameters(pipeTypeCode, "", out bendable);


            List<RALRETIAClassTemplate.CSVInfoStruct> csvInfo = GetCSVInfo(templateKey);
            foreach (KeyValuePair<String, String> entry in diameters)
            {
                String itemString;
                // Each line is built from the template's CSV info, the pipe type name, the entry's
                // key and value, and the bendable flag. Entries that fail to convert are left out.
                if (CreateCSVLineforBendablePipe(csvInfo, pipeTypeName, entry.Key, entry.Value, bendable, out itemString))
                {
                    csvString += itemString;

                    csvString += "\r\n";
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Loads a semicolon-separated CSV resource named after the first item group's code and
        /// returns it comma-separated. The header row decides which size columns to keep, and every
        /// later row drops the same column positions. Afterwards each $key$ token is replaced by
        /// its GUI string.
        /// </summary>
        private bool LoadGenericCSV(List<AlgoliaClassItemGroup> itemGroupList, bool nominalUseOuterDN, out String csvString)
        {
            csvString = "";

            JSonTools jsonTools = new JSonTools();

            String groupCode = itemGroupList.First().code;

            bool loadingSucceed = false;
            String fileString;
            loadingSucceed = jsonTools.LoadCSVFromResource(groupCode, out fileString);

            if (loadingSucceed)
            {
                List<int> skippedColumns = new List<int>();
                bool firstIter = true;
                // Rows are split on the platform newline. Empty entries are removed, so blank
                // lines produce no rows.
                foreach (String row in fileString.Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    String[] items = row.Split(';');
                    List<string> diameterList = new List<string>();
                    String itemString = "";
                    if (firstIter)
                    {
                        firstIter = false;

                        int index = 0;
                        foreach (String i in items)
                        {
                            bool add = true;
                            String tempItemStr = i;

                            // Among ND and NT columns, only one unit variant is kept: _IN for
                            // non-metric documents, _OD for metric with outer nominal DN, and _DN
                            // otherwise. The suffix is removed from kept names. Example: header
                            // "ND1_DN;ND1_OD;Name" in metric without outer DN gives "ND1,Name".
                            if (i.StartsWith("ND") || i.StartsWith("NT"))
                            {
                                String colHeader = "_DN";
                                if (!GlobalClass.MyGlobals.rvt_Metric)
                                {
                                    colHeader = "_IN";
                                }
                                else if (nominalUseOuterDN)
                                {
                                    colHeader = "_OD";
                                }
                                add = i.Contains(colHeader);
                                if (!add)
                                {
                                    // The skipped indexes are recorded from the header row so that
                                    // data rows drop the same fields.
                                    skippedColumns.Add(index);
                                }
                                else
                                {
                                    tempItemStr = tempItemStr.Replace(colHeader, "");
                                }
                            }

                            if (add)
                            {
                                itemString += tempItemStr;
                                if (index != (items.Count() - 1))
                                {
                                    itemString += ",";
                                }
                            }
                            index++;
                        }
                    }
                    else
                    {
                        int index = 0;
                        foreach (String i in items)
                        {
                            // Data rows keep only the columns the header kept. Their fields are
                            // copied unchanged apart from the separator.
                            if (!skippedColumns.Contains(index))
                            {
                                itemString += i;
                                if (index != (items.Count() - 1))
                                {
                                    itemString += ",";
                                }
                            }
                            index++;
                        }
                    }
                    itemString += "\r\n";
                    csvString += itemString;
                }
            }

            if (loadingSucceed)
            {
                bool workDone = false;
                while (!workDone)
                {
                    // Each pass takes the first pair of $ signs. Replace swaps every occurrence of
                    // that token, and the loop ends when no closing $ follows an opening one.
                    int start = csvString.IndexOf("$");
                    int end = csvString.IndexOf("$", start + 1);

                    if (start >= 0 && end > start)
                    {
                        string toBeTranslated = csvString.Substring(start + 1, end - start - 1);
                        string Translated = GUIStrings.GetGUIString(toBeTranslated);
                        csvString = csvString.Replace("$" + toBeTranslated + "$", Translated);
                    }
                    else
                    {
                        workDone = true;
                    }
                }
            }
            else
            {
                // If the resource did not load, the result is an empty text and false is returned.
                csvString = "";
            }


            return loadingSucceed;
        }
        #endregion
    }
}
