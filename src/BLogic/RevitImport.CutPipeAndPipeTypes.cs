/*
 * Cuts or shortens Revit pipes, and reads pipe sizes and catalog data from pipe types' routing
 * preferences. CutPipe wraps CutPipeLow in a transaction group. CutPipeLow finds the pipe's two
 * ends and their neighbours, splits the pipe or moves its far end, can join the pieces with unions
 * or multi-port couplings, and reconnects the neighbours. Minimum piece lengths come from
 * GetMinimalPipeLength, which reads the "BS:" entry of a fitting's Content_filter and otherwise
 * falls back to three outer diameters. The size methods format nominal diameters as millimetre or
 * inch text, depending on the shared rvt_Metric flag. The catalog methods read Content_filter from
 * union rules to find LANDELIA pipe types.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using CalvoMex.Data;
using CalvoMex.WPF;
using CalvoMex.Tools;
using System.Drawing;
using System.Windows;
using Point = System.Windows.Point;
using System.Windows.Threading;
using System.Globalization;
using System.Collections;
using System.Timers;
using System.Windows.Controls;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;

namespace CalvoMex.BLogic
{
    public partial class RevitImport
    {
        private AlgoliaData AlgoliaDataSource;
        public CSVStringsStruct CSVStrings;
        /// <summary>
        /// Looks up a minimum pipe length for a fitting, using its type's Content_filter text and
        /// the pipe's outer diameter. Returns 0 when there is no such length: a null element, a
        /// non-FamilyInstance, a missing parameter, no usable "BS:" entry, a lookup result of -1.0,
        /// or any exception (the catch swallows it).
        /// </summary>
        public double GetMinimalPipeLengthFromFitting(Element elem, double outerDiameter)
        {
            double result = 0;
            if (elem != null)
            {
                try
                {
                    // Content_filter is read from the type (Symbol), not from the instance, so
                    // every placed instance of one fitting type gives the same answer.
                    FamilyInstance familyInstance = elem as FamilyInstance;
                    if(familyInstance != null && familyInstance.Symbol != null && familyInstance.Category != null)
                    {
                        Parameter param = familyInstance.Symbol.LookupParameter("Content_filter");
                        if (param != null && param.HasValue)
                        {
                            // The filter is a ';'-separated list. For example, "A:1;BS:xyz;C:2"
                            // yields three entries, and only "BS:xyz" is inspected further.
                            string[] contentStringArray = param.AsString().Split(';');
                            foreach (string contentStringElement in contentStringArray)
                            {
                                // Every branch below ends with break, so only the first entry
                                // starting with "BS:" is ever considered, even if it turns out to
                                // be malformed or unknown.
                                if (contentStringElement.StartsWith("BS:"))
                                {
                                    string[] brandserieValues = contentStringElement.Split(':');
                                    // Only the exact form "BS:value" is accepted. "BS:a:b" splits
                                    // into three parts and ends the search with result 0.
                                    if (brandserieValues.Count() != 2)
                                    {
                                        break;
                                    }
                                    double minPipeLength = RALRETIAClassBrandSeries.FindBrandSeriePipesMinLength(brandserieValues[1], outerDiameter);
                                    // -1.0 is the lookup's not-found value, and it is turned into
                                    // the neutral 0 here, so GetMinimalPipeLength can take the
                                    // larger of two results without a negative one getting in the
                                    // way.
                                    if (minPipeLength == -1.0)
                                    {
                                        break;
                                    }
                                    result = minPipeLength;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
            return result;
        }
        /// <summary>
        /// Minimum length for a pipe piece next to the given neighbour connectors: the larger of
        /// the two fittings' brand-series minimums, or 3 × the pipe's outer diameter when neither
        /// fitting supplies one. Example: with an outer diameter of 0.1 ft and no data, the result
        /// is 0.3. With fitting results 0.25 and 0, it is 0.25.
        /// </summary>
        public double GetMinimalPipeLength(Pipe userPipe, Connector attachedConnector1, Connector attachedConnector2)
        {
            double outerPipeDiameter = userPipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble();
            double maxCompareValue = 0;
            double minPipeLength1 = 0;
            double minPipeLength2 = 0;
            if (attachedConnector1 != null || attachedConnector2 != null)
            {
                if (attachedConnector1 != null)
                {
                    minPipeLength1 = GetMinimalPipeLengthFromFitting(attachedConnector1.Owner, outerPipeDiameter);
                }
                if (attachedConnector2 != null)
                {
                    minPipeLength2 = GetMinimalPipeLengthFromFitting(attachedConnector2.Owner, outerPipeDiameter);
                }
                // A connector that is null keeps its minimum at 0, so the other connector alone
                // decides the result.
                maxCompareValue = Math.Max(minPipeLength1, minPipeLength2);
            }
            // A result of 0 covers both the case with no attached connectors and the case where
            // neither fitting gave a length. Both fall back to the diameter rule.
            if (maxCompareValue == 0)
            {
                maxCompareValue = 3 * outerPipeDiameter;
            }
            return maxCompareValue;
        }
        /// <summary>
        /// Does the actual cut inside one transaction on the shared rvt_Document. CutMultiple and
        /// CutAtPoint replace the pipe with a chain of new pipes, and the other modes shorten the
        /// existing pipe instead. Returns false with a GUI error text when the pipe is too short, a
        /// fitting cannot be connected, or anything throws (that last case also rolls the
        /// transaction back).
        /// </summary>
        public bool CutPipeLow(double cutLength, Pipe userPipe, XYZ userCoordinate, CutPipeMode cutMode, out string errorString)
        {
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            // 1. Create a transaction
            using (Transaction t = new Transaction(doc))
            {
                t.Start("cutpipelow");
                try
                {
                    bool includeFittings;
                    bool useMultiPortCoupling = false;
                    FamilySymbol multiPortCouplingSymbol = null;
                    double thickness = 0;
                    // Only the splitting modes ask CutPipeTestDist whether fittings go between
                    // pieces, which fitting kind to use and how much gap (thickness) one takes. In
                    // the other modes thickness stays 0, so actualThickness is 0 there too.
                    if(cutMode == CutPipeMode.CutMultiple || cutMode == CutPipeMode.CutAtPoint)
                    {
                        FamilySymbol couplingSymbol;
                        includeFittings = RevitHelperFittings.CutPipeTestDist(userPipe, out useMultiPortCoupling, out multiPortCouplingSymbol, out couplingSymbol, out thickness);
                    }
                    else
                    {
                        includeFittings = false;
                    }

                    XYZ cutpoint = new XYZ(0, 0, 0);
                    // For CutAtPoint the entered cutLength is replaced by the clicked point's
                    // distance to the nearer pipe end, and cutpoint is the opposite end, where the
                    // last new piece must finish. Example: in a 10 ft pipe with a click 3 ft from
                    // end 0, cutLength becomes 3 and cutpoint is end 1.
                    if (cutMode == CutPipeMode.CutAtPoint)
                    {
                        LocationCurve locationCurve = userPipe.Location as LocationCurve;
                        double distanceX = (userCoordinate - locationCurve.Curve.GetEndPoint(0)).GetLength();
                        double distanceY = (userCoordinate - locationCurve.Curve.GetEndPoint(1)).GetLength();
                        if (distanceX < distanceY)
                        {
                            cutLength = distanceX;
                            cutpoint = locationCurve.Curve.GetEndPoint(1);
                        }
                        else
                        {
                            cutLength = distanceY;
                            cutpoint = locationCurve.Curve.GetEndPoint(0);
                        }
                    }
                    else if (GlobalClass.MyGlobals.rvt_Metric)
                    {
                        // Metric input is scaled by 1000 and divided by FeettoMMFact, the factor
                        // the size methods below multiply by to show millimetres, so the entry
                        // ends up in the model's internal length unit. CutAtPoint skips this
                        // because its length is measured from the model.
                        cutLength = 1000.0 * cutLength / RevitHelperUnits.FeettoMMFact;
                    }
                    PipeType userPipeType = userPipe.PipeType;
                    double actualThickness = thickness;
                    double pipeLength = userPipe.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();
                    double pipeDiameter = userPipe.Diameter;
                    if (cutMode == CutPipeMode.CutMultiple)
                    {
                        // At least one full step (piece plus gap) plus some rest must fit.
                        // Example: with a 6 ft pipe, cutLength 3 and thickness 3, the cut is
                        // refused.
                        if (pipeLength <= cutLength + actualThickness)
                        {
                            errorString = GUIStrings.GetGUIString("error_cut_lenght");
                            return false;
                        }
                    }
                    Connector[] pipeConnectors = RevitHelperConnector.GetConnectorArray(userPipe);
                    // The pipe end nearest the user's point is where cutting starts ("own"), and
                    // the other end is the "cross" end. The new pieces are laid out from own
                    // toward cross.
                    var ownConnector = RevitHelperConnector.NearestConnectorTypeEnd(pipeConnectors, userCoordinate);
                    var crossConnector = RevitHelperConnector.FarthestConnector(pipeConnectors, userCoordinate);
                    //now find the attached pipes
                    ConnectorSet ownconnectorconnected = ownConnector.AllRefs;
                    ConnectorSet crossconnectorconnected = crossConnector.AllRefs;
                    Connector attachedConnector1 = null;
                    Connector attachedConnector2 = null;
                    XYZ coordinate1 = ownConnector.Origin;
                    XYZ coordinate2 = crossConnector.Origin;
                    // Looks for a connector of another element joined to each end. Only Curve, End
                    // or AllModes connectors count, and if several match, the last one found wins.
                    // With no neighbour, coordinate1/2 keep the pipe's own end positions.
                    foreach (Connector pcset in ownconnectorconnected)
                    {
                        if (pcset.Owner.Id != ownConnector.Owner.Id)
                        {
                            if (pcset.ConnectorType == ConnectorType.Curve || pcset.ConnectorType == ConnectorType.End || pcset.ConnectorType == ConnectorType.AllModes)
                            {
                                attachedConnector1 = pcset;
                                coordinate1 = pcset.Origin;
                            }
                        }
                    }
                    foreach (Connector pcset in crossconnectorconnected)
                    {
                        if (pcset.Owner.Id != crossConnector.Owner.Id)
                        {
                            if (pcset.ConnectorType == ConnectorType.Curve || pcset.ConnectorType == ConnectorType.End || pcset.ConnectorType == ConnectorType.AllModes)
                            {
                                attachedConnector2 = pcset;
                                coordinate2 = pcset.Origin;
                            }
                        }
                    }
                    if (cutMode == CutPipeMode.CutMultiple || cutMode == CutPipeMode.CutAtPoint)
                    {
                        // The last piece may not be shorter than the minimum allowed by the
                        // neighbouring fittings, plus half a gap for its joint.
                        double minimalDistance = GetMinimalPipeLength(userPipe, attachedConnector1, attachedConnector2) + 0.5 * actualThickness;
                        int numberofpipes;
                        if (cutMode == CutPipeMode.CutMultiple)
                        {
                            // Number of whole steps that fit. Example: pipe 10, cutLength 3,
                            // thickness 0 gives 3. A count beyond the Int16 range makes
                            // Convert.ToInt16 throw, which ends up in the outer catch.
                            numberofpipes = Convert.ToInt16(Math.Truncate(pipeLength / (cutLength + actualThickness)));
                        }
                        else
                        {
                            numberofpipes = 1;
                        }
                        // The remainder is the length left for the last piece. When it is exactly
                        // 0, one step is dropped so that the final piece is a full step rather
                        // than a zero-length one.
                        double remainder = pipeLength % (cutLength + actualThickness);
                        if (remainder == 0)
                        {
                            numberofpipes -= 1;
                        }
                        // There is one more piece than whole steps. Example: 10 / 3 gives 3 steps
                        // plus remainder 1, so 4 pieces of 3, 3, 3 and 1.
                        int totalpipes = numberofpipes + 1;

                        Autodesk.Revit.DB.Plumbing.Pipe[] newPipes = new Autodesk.Revit.DB.Plumbing.Pipe[totalpipes];
                        double stepLength = cutLength + actualThickness;
                        double firstStepLength = cutLength + 0.5 * actualThickness;
                        // A remainder that is too short is enlarged to minimalDistance by taking
                        // the difference off the step lengths. Example: remainder 1 and
                        // minimalDistance 1.5 give difference 0.5, stepLength 2.5 and remainder
                        // 1.5. Only the second-to-last piece actually uses the shortened length in
                        // the loop below.
                        if (remainder < minimalDistance && remainder != 0)
                        {
                            double difference = minimalDistance - remainder;
                            stepLength = cutLength + actualThickness - difference;
                            firstStepLength = cutLength + 0.5 * actualThickness - difference;
                            remainder = minimalDistance;
                        }
                        XYZ segmentStart = new XYZ(0, 0, 0);
                        segmentStart = ownConnector.Origin;
                        XYZ newendpoint = new XYZ(0, 0, 0);
                        // Each piece starts where the previous one ended, beginning at the own
                        // end. Direction and length are taken from the own connector's reversed Z
                        // axis, so each step goes from the own end into the pipe.
                        for (int i = 0; i < totalpipes; i++)
                        {
                            if (i == totalpipes - 1)
                            {
                                // The last piece always runs to the far end (the cross connector,
                                // or cutpoint for CutAtPoint), so rounding never leaves a gap or
                                // overlap there. Example: pieces 3, 3, 2.5 leave exactly 1.5 for
                                // the last piece of a 10 ft pipe.
                                newendpoint = cutMode == CutPipeMode.CutAtPoint ? cutpoint : crossConnector.Origin;
                            }
                            else
                            {
                                newendpoint = ownConnector.CoordinateSystem.BasisZ;
                                newendpoint *= -1;
                                if (i == totalpipes - 1 && remainder != 0)
                                {
                                    newendpoint *= remainder;
                                }
                                else if (i == totalpipes - 2 && remainder != 0)
                                {
                                    // When there are only two pieces, the second-to-last piece is
                                    // also the first one, so the shortened first-step length
                                    // applies to it.
                                    if (i == 0)
                                    {
                                        newendpoint *= firstStepLength;
                                    }
                                    else
                                    {
                                        newendpoint *= stepLength;
                                    }
                                }
                                else if (i == 0)
                                {
                                    // The first piece carries only half a gap because it has a
                                    // joint on one side only. Pieces between two joints carry a
                                    // full thickness.
                                    newendpoint *= cutLength + 0.5 * actualThickness;
                                }
                                else
                                {
                                    newendpoint *= (cutLength + actualThickness);
                                }
                                newendpoint += segmentStart;
                            }
                            // Each new piece reuses the original pipe's system type, pipe type and
                            // reference level, and is then set to the same diameter.
                            newPipes[i] = Autodesk.Revit.DB.Plumbing.Pipe.Create(doc, userPipe.MEPSystem.GetTypeId(), userPipeType.Id, userPipe.ReferenceLevel.Id, segmentStart, newendpoint);
                            newPipes[i].get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(userPipe.Diameter);
                            segmentStart = newendpoint;
                        }

                        if (includeFittings)
                        {
                            // One fitting goes at each of the totalpipes − 1 joints, between piece
                            // i and piece i + 1.
                            for (int i = 0; i < totalpipes - 1; i++)
                            {
                                Connector[] newendpointConnectors = RevitHelperConnector.GetConnectorArray(newPipes[i]);
                                Connector[] endpointConnectors = RevitHelperConnector.GetConnectorArray(newPipes[i + 1]);
                                // The ends of each joint are chosen by distance: piece i's end
                                // nearest the far coordinate, and piece i+1's start nearest the
                                // own-side coordinate. The opposite ends are kept for choosing
                                // coupling ports.
                                Connector endConnector = RevitHelperConnector.NearestConnector(newendpointConnectors, coordinate2);
                                Connector nextStartConnector = RevitHelperConnector.NearestConnector(endpointConnectors, coordinate1);
                                Connector startConnector = RevitHelperConnector.FarthestConnector(newendpointConnectors, coordinate2);
                                Connector nextEndConnector = RevitHelperConnector.FarthestConnector(endpointConnectors, coordinate1);
                                try
                                {
                                    // Without multi-port couplings a union is placed between the
                                    // two facing ends. With multi-port couplings but a null
                                    // symbol, the joint is left unconnected.
                                    if (!useMultiPortCoupling)
                                    {
                                        doc.Create.NewUnionFitting(endConnector, nextStartConnector);
                                    }
                                    else if (multiPortCouplingSymbol != null)
                                    {
                                        XYZ couplingOffset = new XYZ(0, 0, 0);
                                        LocationCurve pipeLocation = newPipes[i].Location as LocationCurve;
                                        Line pipeLine = Line.CreateBound(pipeLocation.Curve.GetEndPoint(0), pipeLocation.Curve.GetEndPoint(1));
                                        // The coupling is placed at the end of piece i, along that
                                        // piece's direction, with the original pipe's level and
                                        // diameter.
                                        FamilyInstance coupling = RevitHelperFittings.AddMultiPortCoupling(doc, multiPortCouplingSymbol, endConnector.Origin - couplingOffset, pipeLine.Direction, userPipe.ReferenceLevel, userPipe.Diameter);
                                        if (coupling != null)
                                        {
                                            // Regenerates the document so the new coupling's
                                            // connectors exist at their final positions before
                                            // they are searched.
                                            doc.Regenerate();
                                            Connector[] couplingConnectors = RevitHelperConnector.GetConnectorArray(coupling);
                                            Connector sizeParameterConnector;

                                            // With thickness zero, a different connector lookup is
                                            // used, given the fixed value 2 instead of a plain
                                            // nearest search.
                                            if (thickness == 0)
                                            {
                                                sizeParameterConnector = RevitHelperConnector.NearestConnectorAndNotAlreadyFoundId(couplingConnectors, startConnector.Origin, 2);
                                            }
                                            else
                                            {
                                                sizeParameterConnector = RevitHelperConnector.NearestConnector(couplingConnectors, startConnector.Origin);
                                            }
                                            // The second port is the one nearest the next piece's
                                            // far end, excluding the port already taken, so the
                                            // two pieces never end up on the same port.
                                            Connector nextCouplingConnector = RevitHelperConnector.NearestConnectorAndNotAlreadyFoundId(couplingConnectors, nextEndConnector.Origin, sizeParameterConnector.Id);
                                            endConnector.ConnectTo(sizeParameterConnector);
                                            // After connecting, each pipe end is moved onto its
                                            // port's origin, so the pipes end at the coupling
                                            // ports.
                                            endConnector.Origin = sizeParameterConnector.Origin;
                                            nextStartConnector.ConnectTo(nextCouplingConnector);
                                            nextStartConnector.Origin = nextCouplingConnector.Origin;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    errorString = GUIStrings.GetGUIString("error_cut_connect");
                                    return false;
                                }
                            }
                        }
                        // The original neighbours are reattached to the new chain: the first piece
                        // at the own side and the last piece at the cross side.
                        if (attachedConnector1 != null)
                        {
                            Connector[] startpointConnectors = RevitHelperConnector.GetConnectorArray(newPipes[0]);
                            RevitHelperConnector.NearestConnector(startpointConnectors, attachedConnector1.Origin).ConnectTo(attachedConnector1);
                        }
                        if (attachedConnector2 != null)
                        {
                            Connector[] endpointConnectors = RevitHelperConnector.GetConnectorArray(newPipes[totalpipes - 1]);
                            RevitHelperConnector.NearestConnector(endpointConnectors, attachedConnector2.Origin).ConnectTo(attachedConnector2);
                        }
                        // The original pipe is deleted only after everything is rebuilt, because
                        // its geometry and types are read until this point.
                        doc.Delete(userPipe.Id);
                    }
                    else
                    {
                        if (cutMode == CutPipeMode.ForceMinLength)
                        {
                            // Here actualThickness is always 0 (CutPipeTestDist is not called in
                            // these modes), so the length is just the fittings' minimum or 3 outer
                            // diameters.
                            cutLength = GetMinimalPipeLength(userPipe, attachedConnector1, attachedConnector2) + 0.5 * actualThickness;
                        }

                        // newEndpoint lies cutLength from the own end, moving into the pipe along
                        // the reversed Z axis, the same direction the splitting loop uses.
                        XYZ cutDirectionVector = ownConnector.CoordinateSystem.BasisZ;
                        cutDirectionVector *= -cutLength;
                        XYZ newPoint = ownConnector.Origin;
                        XYZ newEndpoint = ownConnector.Origin + cutDirectionVector;
                        LocationCurve pipeLocationCurve = userPipe.Location as LocationCurve;
                        XYZ startPoint = pipeLocationCurve.Curve.GetEndPoint(0);
                        XYZ endPoint = pipeLocationCurve.Curve.GetEndPoint(1);
                        // Checks whether the own end is the curve's start (end point 0) or its end
                        // (end point 1). This keeps the redrawn line in the same orientation as
                        // before.
                        if (newPoint.DistanceTo(startPoint) < newPoint.DistanceTo(endPoint))
                        {
                            // When a neighbour sits at the far end, the pipe curve is not redrawn.
                            // Instead the neighbour's element is moved pipeLength − cutLength
                            // along the own connector's Z axis, toward the own end. Example: pipe
                            // 10 and cutLength 2 move it by 8.
                            if (attachedConnector2 != null && attachedConnector2.Origin.DistanceTo(endPoint) < attachedConnector2.Origin.DistanceTo(startPoint))
                            {
                                cutDirectionVector = ownConnector.CoordinateSystem.BasisZ;
                                cutDirectionVector *= pipeLength - cutLength;
                                ElementTransformUtils.MoveElement(doc, attachedConnector2.Owner.Id, cutDirectionVector);
                            }
                            else
                            {
                                (userPipe.Location as LocationCurve).Curve = Line.CreateBound(newPoint, newEndpoint);
                            }
                        }
                        else
                        {
                            // This is the mirror case with the own end at end point 1, so the far
                            // neighbour is tested against end point 0. If there is none, the line
                            // is redrawn from newEndpoint to newPoint.
                            if (attachedConnector2 != null && attachedConnector2.Origin.DistanceTo(startPoint) < attachedConnector2.Origin.DistanceTo(endPoint))
                            {
                                cutDirectionVector = ownConnector.CoordinateSystem.BasisZ;
                                cutDirectionVector *= pipeLength - cutLength;
                                ElementTransformUtils.MoveElement(doc, attachedConnector2.Owner.Id, cutDirectionVector);
                            }
                            else
                            {
                                (userPipe.Location as LocationCurve).Curve = Line.CreateBound(newEndpoint, newPoint);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception undoes all changes of this transaction and reports the generic
                    // cut error.
                    t.RollBack();
                    errorString = GUIStrings.GetGUIString("error_cut_general");
                    return false;
                }
                // Commits only after the whole cut succeeded, so a successful call leaves exactly
                // one committed transaction.
                t.Commit();
                errorString = "";
                return true;
            }
        }
        /// <summary>
        /// Public entry for cutting. It runs CutPipeLow inside a transaction group, which is
        /// assimilated on success so the cut is one undo step, and rolled back on failure so
        /// nothing partial stays in the document.
        /// </summary>
        public bool CutPipe(double cutLength, Pipe userPipe, XYZ userCoordinate, CutPipeMode cutMode, out string errorString)
        {
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            using (TransactionGroup t = new TransactionGroup(doc))
            {
                t.Start("cut pipe low");
                try
                {
                    if (CutPipeLow(cutLength, userPipe, userCoordinate, cutMode, out errorString))
                    {
                        t.Assimilate();
                        errorString = "";
                        return true;
                    }
                    t.RollBack();
                    // Keeps the specific error from CutPipeLow (too short, cannot connect) and
                    // uses the generic text only when none was given.
                    if (string.IsNullOrEmpty(errorString)) errorString = GUIStrings.GetGUIString("error_cut_general");
                    return false;
                }
                catch (Exception)
                {
                    t.RollBack();
                    errorString = GUIStrings.GetGUIString("error_cut_general");
                    return false;
                }
            }
        }
        /// <summary>
        /// Loads the LANDELIA color template family from the Templates folder under the assembly
        /// resources path into famDoc. After a successful load it refreshes the material data and
        /// returns the named material, or null. The family is passed out so UnloadColorFamily can
        /// remove it again.
        /// </summary>
        public Material LoadColorFamily(Document famDoc, string materialname, out Family colorfamily)
        {
            Material result = null;
            string familyName = "LANDELIA_Color-template";
            string newPath = Path.Combine(GlobalClass.MyGlobals.MyAssemblyResourcesPath, "Templates", familyName + ".rfa");
            if (LoadRevitFamilyFile(famDoc, newPath, out colorfamily) && colorfamily != null)
            {
                InitMaterialData(famDoc);
                result = GetMaterialByName(materialname);
            }
            return result;
        }
        /// <summary>
        /// Counterpart of LoadColorFamily: deletes the family it loaded from the same document. A
        /// null family is ignored.
        /// </summary>
        public void UnloadColorFamily(Document famDoc, Family colorfamily)
        {
            if (colorfamily != null)
            {
                famDoc.Delete(colorfamily.Id);
            }
        }
        /// <summary>
        /// Maps each nominal diameter offered by the type's segment rules to display text. Metric
        /// shows millimetres with at most one decimal, for example 15.75 gives "15.8" and 20.0
        /// gives "20". Otherwise it shows inches, replaced by fraction text when the inch value is
        /// an exact key of Doub2InchFractionString.
        /// </summary>
        public Dictionary<double, string> GetAvailableSegmentNominalSizes(RoutingPreferenceManager routingPreferenceManager, Document document)
        {
            var sizes = new Dictionary<double, string>();

            int numberOfRules = routingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);

            for (int i = 0; i != numberOfRules; i++)
            {
                RoutingPreferenceRule rule = routingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Segments, i);
                Segment segment = document.GetElement(rule.MEPPartId) as Segment;
                foreach (MEPSize mepSize in segment.GetSizes())
                {
                    // The same nominal size can appear in several segments, and the first rule
                    // listing it decides its entry.
                    if (sizes.ContainsKey(mepSize.NominalDiameter))
                    {
                        continue; // an earlier segment rule gives this size
                    }
                    string nominalDiameterText;
                    if (GlobalClass.MyGlobals.rvt_Metric)
                    {
                        nominalDiameterText = (mepSize.NominalDiameter * RevitHelperUnits.FeettoMMFact).ToString("0.#", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        double inchSize = mepSize.NominalDiameter * RevitHelperUnits.FeettoInchFact;
                        nominalDiameterText = inchSize.ToString(CultureInfo.InvariantCulture);
                        if (RevitHelperUnits.Doub2InchFractionString.TryGetValue(inchSize, out string inchvalue))
                        {
                            nominalDiameterText = inchvalue;
                        }
                    }
                    sizes.Add(mepSize.NominalDiameter, nominalDiameterText);
                }
            }

            return sizes;
        }
        /// <summary>
        /// Like GetAvailableSegmentNominalSizes, but it maps each nominal diameter to its inner or
        /// outer diameter. The result is rebuilt by inserting entries in ascending order of that
        /// diameter, and PipeTypeIsOD relies on this by reading First().
        /// </summary>
        public static Dictionary<double, double> GetAvailableSegmentSizes(RoutingPreferenceManager routingPreferenceManager, Document document, bool inner)
        {
            var sizes = new Dictionary<double, double>();

            int numberOfRules = routingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);

            for (int i = 0; i != numberOfRules; i++)
            {
                RoutingPreferenceRule rule = routingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Segments, i);
                Segment segment = document.GetElement(rule.MEPPartId) as Segment;
                foreach (MEPSize mepSize in segment.GetSizes())
                {
                    if (sizes.ContainsKey(mepSize.NominalDiameter))
                    {
                        continue; // an earlier segment rule gives this size
                    }
                    if (inner)
                    {
                        sizes.Add(mepSize.NominalDiameter, mepSize.InnerDiameter);
                    }
                    else
                    {
                        sizes.Add(mepSize.NominalDiameter, mepSize.OuterDiameter);
                    }
                }
            }

            // Building a second dictionary fixes the insertion order by value, smallest diameter
            // first.
            var sortedSizesByValueAscending = new Dictionary<double, double>();
            foreach (var size in sizes.OrderBy(key => key.Value))
            {
                sortedSizesByValueAscending.Add(size.Key, size.Value);
            }
            return sortedSizesByValueAscending;
        }
        /// <summary>
        /// Treats a pipe type as sized by outer diameter when, for its smallest outer diameter, the
        /// nominal value equals the outer value. A type with no segment sizes makes First() throw
        /// InvalidOperationException.
        /// </summary>
        public bool PipeTypeIsOD(Document doc, PipeType pipeType)
        {
            var routingPreferenceManager = pipeType.RoutingPreferenceManager;
            Dictionary<double, double> sizes = GetAvailableSegmentSizes(routingPreferenceManager, doc, false);
            var firstSize = sizes.First();
            return firstSize.Key == firstSize.Value;
        }
        /// <summary>
        /// Collects every PipeType element of the document through a class filter. The collection
        /// is lazy, so callers that loop and query take a ToList copy first.
        /// </summary>
        public IEnumerable<PipeType> GetAllPipeTypes(Document document)
        {
            var collector = new FilteredElementCollector(document);

            var filter = new ElementClassFilter(typeof(PipeType));

            collector.WherePasses(filter);

            return collector.ToElements().Cast<PipeType>();
        }

        /// <summary>
        /// A pipe type counts as LANDELIA only when its union rules yield catalog settings with a
        /// non-empty selectedItemGroupObjectID. The settings are always created fresh, so they are
        /// valid output even when the result is false.
        /// </summary>
        public bool PipeTypeIsLANDELIA(Document doc, PipeType pipeType, out CatalogusSettings setting)
        {
            setting = new CatalogusSettings(CatalogusMode.CatalogusPlace);
            return PipeTypeRoutingCatalogusSettings(doc, pipeType, ref setting) && !setting.selectedItemGroupObjectID.Equals("");
        }

        /// <summary>
        /// Returns the first pipe type whose name matches exactly (ordinal, case-sensitive), or
        /// null when none matches.
        /// </summary>
        public PipeType GetPipeTypeByName(Document doc, string name)
        {
            foreach(PipeType pipeType in GetAllPipeTypes(doc).ToList())
            {
                if (pipeType.Name.Equals(name))
                {
                    return pipeType;
                }
            }
            return null;
        }
        /// <summary>
        /// Builds filter settings keyed by pipe type name for every LANDELIA pipe type, copying the
        /// catalog selections. The brand-series list holds the primary key and, when present, the
        /// secondary key found among the union rules.
        /// </summary>
        public Dictionary<string, CatalogusFilterSettings> GetLANDELIAPipeTypes(Document doc)
        {
            Dictionary<string, CatalogusFilterSettings> returnValue = new Dictionary<string, CatalogusFilterSettings>();
            foreach (Autodesk.Revit.DB.Plumbing.PipeType pipeType in this.GetAllPipeTypes(doc).ToList())
            {
                if (PipeTypeIsLANDELIA(doc, pipeType, out CatalogusSettings setting))
                {
                    CalvoMex.Data.CatalogusFilterSettings newitem = new CatalogusFilterSettings();
                    newitem.application = setting.selectedApplication;
                    newitem.approval = setting.selectedApproval;
                    newitem.brandserieKey = new List<string>();
                    newitem.color = setting.selectedColor;
                    newitem.materialQuality = setting.selectedMaterialQuality;
                    newitem.finishing = setting.selectedFinishing;
                    newitem.threading = setting.selectedThreading;
                    newitem.brandserieKey.Add(setting.BrandserieKey);
                    if (setting.secundaryBrandserieKey != "")
                    {
                        newitem.brandserieKey.Add(setting.secundaryBrandserieKey);
                    }
                    returnValue.Add(pipeType.Name, newitem);
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Fills settings from the Content_filter of the pipe type's union fittings. Rules are read
        /// from the last to the first. The first one with a filter longer than 20 characters
        /// initializes settings and names the pipe type. After that, the first rule whose brand
        /// series differs becomes the secondary key, and the scan stops. Returns false, leaving
        /// settings untouched, when no rule qualifies.
        /// </summary>
        public bool PipeTypeRoutingCatalogusSettings(Document doc, PipeType pipeType, ref CatalogusSettings settings)
        {
            RoutingPreferenceRuleGroupType groupType = RoutingPreferenceRuleGroupType.Unions;
            RoutingPreferenceManager rpm = pipeType.RoutingPreferenceManager;
            int numberOfRules = rpm.GetNumberOfRules(groupType);
            bool returnvalue = false;
            if (numberOfRules > 0)
            {
                bool first = true;
                // Walks the rule indices downward, from numberOfRules − 1 to 0. For example, with
                // 3 rules the indices are 2, 1, 0.
                for (int i = (numberOfRules - 1); i != -1; i--)
                {
                    RoutingPreferenceRule rule = rpm.GetRule(groupType, i);
                    ElementId elementid = rule.MEPPartId;
                    Element memp = doc.GetElement(elementid);
                    if (memp != null)
                    {
                        FamilySymbol sectionFamilySymbol = memp as FamilySymbol;
                        if (sectionFamilySymbol != null)
                        {
                            Parameter parameter = sectionFamilySymbol.LookupParameter("Content_filter");
                            if (parameter != null)
                            {
                                string contentfilter = parameter.AsString();
                                // Null or short filter texts (20 characters or fewer) are skipped,
                                // whichever rule they belong to.
                                if (contentfilter != null && contentfilter.Length > 20)
                                {
                                    if (first)
                                    {
                                        settings.InitByContent_filter(contentfilter);
                                        settings.selectedPipeType = pipeType.Name;
                                        returnvalue = true;
                                        first = false;
                                    }
                                    else if (returnvalue)
                                    {
                                        // A temporary settings object is parsed just to compare
                                        // brand series, so the primary settings are not
                                        // overwritten.
                                        CatalogusSettings tempsetting = new CatalogusSettings(CatalogusMode.CatalogusPlace);
                                        tempsetting.InitByContent_filter(contentfilter);
                                        if (tempsetting.BrandserieKey != settings.BrandserieKey)
                                        {
                                            settings.secundaryBrandserieKey = tempsetting.BrandserieKey;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return returnvalue;
        }
        /// <summary>
        /// Returns the pipe's current diameter as text in the same format as the size lists:
        /// millimetres with at most one decimal, or inches or inch fractions. A null pipe gives "".
        /// </summary>
        public string PipeGetNominalDiameter(Document doc, Pipe pipe)
        {
            string returnValue = "";
            if(pipe != null)
            {
                double size = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
                returnValue = size.ToString();
                if (GlobalClass.MyGlobals.rvt_Metric)
                {
                    returnValue = (size * RevitHelperUnits.FeettoMMFact).ToString("0.#", CultureInfo.InvariantCulture);
                }
                else
                {
                    double inchSize = size * RevitHelperUnits.FeettoInchFact;
                    returnValue = inchSize.ToString(CultureInfo.InvariantCulture);
                    if (RevitHelperUnits.Doub2InchFractionString.TryGetValue(inchSize, out string inchvalue))
                    {
                        returnValue = inchvalue;
                    }
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Lists the sizes of the pipe's segment as text mapped to the nominal diameter, in segment
        /// order. It also formats the pipe's current diameter and gets a display name. With
        /// maximized set, the list stops right after the current size, so it holds only sizes up to
        /// and including it. It returns true even for a null pipe, in which case all outputs are
        /// empty.
        /// </summary>
        public bool PipeTypeGetNominalDiameters(Document doc, Pipe pipe, bool maximized, out Dictionary<string, double> diameterList, out string pipediamstring, out string pipename)
        {
            diameterList = new Dictionary<string, double>();
            pipediamstring = "";
            pipename = "";
            if(pipe != null)
            {
                var segments = pipe.PipeSegment.GetSizes();
                double size = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
                pipediamstring = size.ToString();
                if (GlobalClass.MyGlobals.rvt_Metric)
                {
                    double metricsize = size * RevitHelperUnits.FeettoMMFact;
                    pipediamstring = metricsize.ToString("0.#", CultureInfo.InvariantCulture);
                }
                else
                {
                    double inchSize = size * RevitHelperUnits.FeettoInchFact;
                    pipediamstring = inchSize.ToString(CultureInfo.InvariantCulture);
                    if (RevitHelperUnits.Doub2InchFractionString.TryGetValue(inchSize, out string inchvalue))
                    {
                        pipediamstring = inchvalue;
                    }
                }
                foreach (MEPSize mepsize in segments)
                {
                    string stringvalue;
                    if (GlobalClass.MyGlobals.rvt_Metric)
                    {
                        stringvalue = (mepsize.NominalDiameter * RevitHelperUnits.FeettoMMFact).ToString("0.#", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        double inchSize = mepsize.NominalDiameter * RevitHelperUnits.FeettoInchFact;
                        stringvalue = inchSize.ToString(CultureInfo.InvariantCulture);
                        if (RevitHelperUnits.Doub2InchFractionString.TryGetValue(inchSize, out string inchvalue))
                        {
                            stringvalue = inchvalue;
                        }
                    }
                    diameterList.Add(stringvalue, mepsize.NominalDiameter);
                    // The match is exact between doubles. If the current diameter equals no
                    // segment size, maximized has no effect and the full list is returned.
                    if (maximized && mepsize.NominalDiameter == size)
                    {
                        break;
                    }
                }
                // The name prefers the pipe type's Description parameter and falls back to the
                // pipe's own Name when that parameter is missing or empty.
                Parameter pipetypeParameter = pipe.PipeType.LookupParameter("Description");
                if (pipetypeParameter != null && pipetypeParameter.HasValue)
                {
                    pipename = pipetypeParameter.AsString();
                }
                else
                {
                    pipename = pipe.Name;
                }
            }
            return true;
        }
        private MyProgressBar myProgressBar;
        #region materialhandling
        IEnumerable<Material> m_materials;
        #endregion
    }
}
