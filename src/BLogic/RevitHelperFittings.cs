/*
 * Places grooved pipe couplings at pipe ends, swaps fittings to types that have a tube-end
 * connection, and classifies fittings by connection codes read from their parameters. The test
 * methods build two throw-away pipes at a fixed spot, try to join them with a union fitting, and
 * read the resulting gap or coupling types before rolling the test geometry back.
 * InsertGroovedCouplingAtPipe relies on those results: it places the coupling with
 * AddMultiPortCoupling, then rewires the pipe end and any neighbour through the coupling.
 * PipeFittingsToTubeEnd inspects the fittings at both ends of a pipe and tells its caller through
 * out flags whether to cut or remove the pipe.
 */
using CalvoMex.Tools;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Linq;

namespace CalvoMex.BLogic
{
    /// <summary>
    /// Stateless helpers. Some methods take a Document argument, while others read
    /// GlobalClass.MyGlobals.rvt_Document, so callers must make sure both refer to the same
    /// document.
    /// </summary>
    public static class RevitHelperFittings
    {
        /// <summary>
        /// Adds a coupling at one end of userPipe and returns false only when a symbol was found
        /// but placing the instance failed. It changes the document without opening a transaction,
        /// so the caller must already hold one; InsertGroovedCouplingAtPipeTrans provides it.
        /// </summary>
        public static bool InsertGroovedCouplingAtPipe(Document doc, Pipe userPipe, bool onEndP, bool asMultiPort)
        {
            bool success = true;
            // test distance
            double refDist;
            bool coupling;
            FamilySymbol CouplingMultiPortSymbol, CouplingSymbol;
            // CutPipeTestDist opens a SubTransaction on the global document. That is only possible
            // inside an already started Transaction, and its probe geometry is rolled back before
            // this method continues.
            CutPipeTestDist(userPipe, out coupling, out CouplingMultiPortSymbol, out CouplingSymbol, out refDist);
            // select coupling type
            FamilySymbol modCouplingSymbol;
            // The two symbols come from a family pair whose names differ only in the
            // multiport/flange tag (see FindMultiPortCoupling); either one may be null.
            if (asMultiPort)
            {
                modCouplingSymbol = CouplingMultiPortSymbol;
            }
            else {
                modCouplingSymbol = CouplingSymbol;
            }
            // When the chosen symbol is null, nothing is placed and success keeps its initial
            // true.
            if (modCouplingSymbol != null)
            {
                XYZ origin = new XYZ(0, 0, userPipe.ReferenceLevel.Elevation);
                LocationCurve lC = userPipe.Location as LocationCurve;
                XYZ c0, c1;
                // onEndP true puts the coupling at curve endpoint 0, otherwise at endpoint 1; c1
                // is always the opposite end.
                if (onEndP == true)
                {
                    c0 = lC.Curve.GetEndPoint(0);
                    c1 = lC.Curve.GetEndPoint(1);
                }
                else
                {
                    c0 = lC.Curve.GetEndPoint(1);
                    c1 = lC.Curve.GetEndPoint(0);
                }
                // line1 runs from the coupling end into the pipe, so its Direction is the axis the
                // coupling is aligned to. For a pipe from (0,0,0) to (10,0,0) with onEndP true,
                // the direction is +X.
                Line line1 = Line.CreateBound(c0, c1);
                Connector[] Cs = RevitHelperConnector.GetConnectorArray(userPipe);
                Connector c0C = RevitHelperConnector.NearestConnector(Cs, c0);
                // Matching connectors by distance from c0 maps the geometric endpoints onto the
                // pipe's own connectors: c0C is the end that gets the coupling and c1C is the far
                // end.
                Connector c1C = RevitHelperConnector.FarthestConnector(Cs, c0);

                // create single coupling
                FamilyInstance CouplingEl = AddMultiPortCoupling(doc, modCouplingSymbol, c0C.Origin, line1.Direction, userPipe.ReferenceLevel, userPipe.Diameter);
                // Regenerate makes the new instance's connector origins reflect the move and
                // rotations done in AddMultiPortCoupling before they are compared by distance.
                if (CouplingEl != null)
                {
                    doc.Regenerate();
                    Connector[] CsC = RevitHelperConnector.GetConnectorArray(CouplingEl);
                    // The coupling connector nearest the pipe's far end faces into the pipe
                    // (c0new); the other one (c1new) faces outward toward whatever the pipe end
                    // was attached to.
                    Connector c0new = RevitHelperConnector.NearestConnector(CsC, c1C.Origin);
                    Connector c1new = RevitHelperConnector.FarthestConnector(CsC, c1C.Origin);
                    // When the pipe end was already attached, the first foreign End/Curve/AnyEnd
                    // connector is moved from the pipe onto the coupling's outer side, so the
                    // neighbour stays connected through the coupling.
                    if (c0C.IsConnected) {
                        var allRefs = c0C.AllRefs;
                        Connector otherRef = null;
                        foreach (Connector connect in allRefs)                        
                        {
                            if (connect.Owner.Id != c0C.Owner.Id && ((connect.ConnectorType == ConnectorType.End) || (connect.ConnectorType == ConnectorType.Curve) || (connect.ConnectorType == ConnectorType.AnyEnd)))
                            {
                                otherRef = connect;
                                break;                            
                            }
                        }
                        if (otherRef!=null)
                        {
                            otherRef.DisconnectFrom(c0C);
                            otherRef.ConnectTo(c1new);
                        }
                        
                    }
                    // The pipe end is attached to the inner coupling connector and its origin is
                    // moved there, which shortens the pipe by the part now occupied by the
                    // coupling.
                    c0C.ConnectTo(c0new);
                    c0C.Origin = c0new.Origin;
                }
                success = (CouplingEl != null);
            }
            return success;
        }
        
        /// <summary>
        /// Runs the multi-port variant in its own transaction. It commits only when the insert
        /// reports success and rolls back on a false result or any exception, so a failed attempt
        /// leaves the model unchanged.
        /// </summary>
        public static bool InsertGroovedCouplingAtPipeTrans(Document doc, Pipe userPipe, bool onEndP)
        {
            bool success = false;
            using (Transaction t = new Transaction(doc))
            {
                t.Start("add coupling");
                try
                {
                    success = InsertGroovedCouplingAtPipe(doc, userPipe, onEndP, true);
                    if (success)
                    {
                        t.Commit();
                        
                    }
                    else {
                        t.RollBack();
                        
                    }
                }
                catch (Exception ee)
                {
                    t.RollBack();
                }
               
            }
            return success;
        }


        /// <summary>
        /// Returns the other types of the fitting's family whose "Content_etim_connection" value
        /// contains a tube-end code. The list is empty when the fitting or its symbol is null, when
        /// the current type is already a tube end, when "ETIM" is missing, or when it does not
        /// match the code below. Because the current type is rejected when it is a tube end, it can
        /// never appear in the result.
        /// </summary>
        public static List<FamilySymbol> FindSymbolWithTubeEnd(FamilyInstance fitting)
        {
            List<FamilySymbol> ret = new List<FamilySymbol>(); 
           
            Document doc = GlobalClass.MyGlobals.rvt_Document;

            if (fitting != null && fitting.Symbol!=null && !SymbolHasAlreadyTubeEnd(fitting))
            {
                Parameter Elab = fitting.Symbol.LookupParameter("ETIM");
                if (Elab != null) {
                    
                    bool tF = false;
                    // The comparison ignores case, so the parameter matches regardless of letter
                    // case; a null AsString never matches.
                    if (string.Equals(Elab.AsString(), "EC003024", StringComparison.InvariantCultureIgnoreCase))
                    {
                        tF = true;
                    }
                    if (tF)
                    {
                        // then check for same connection possibilities
                        Family fl = fitting.Symbol.Family;
                        if (fl != null) { 
                            // Every type of the family is checked, including the current one. A
                            // type without the connection parameter is skipped, and a null value
                            // is treated as empty, which matches no code.
                            foreach (ElementId elid in fl.GetFamilySymbolIds())
                            {

                                if ((doc.GetElement(elid) is FamilySymbol fs))
                                {
                                    Parameter Eva = fs.LookupParameter("Content_etim_connection");
                                    if (Eva != null)
                                    {
                                        if (ConIsTubeEnd(Eva.AsString() ?? ""))
                                        {
                                            ret.Add(fs);
                                        }
                                    }
                                }
                            }
                        }                        
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same tube-end test as in FindSymbolWithTubeEnd, applied to the fitting's current type. A
        /// null fitting, symbol or parameter yields false.
        /// </summary>
        public static bool SymbolHasAlreadyTubeEnd(FamilyInstance fitting)
        {
            if (fitting != null && fitting.Symbol != null) {
                Parameter Eva = fitting.Symbol.LookupParameter("Content_etim_connection");
                if (Eva != null)
                {
                    if (ConIsTubeEnd(Eva.AsString() ?? ""))
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Returns the connection code string for the fitting connector nearest to (near true) or
        /// farthest from userCoordinate. The result is "" when the fitting or symbol is null or the
        /// chosen EV parameter is missing.
        /// </summary>
        public static string SymbolConnectorEV(FamilyInstance fitting, XYZ userCoordinate, bool near)
        {
            if (fitting != null && fitting.Symbol != null)
            {

                Connector[] Cs = RevitHelperConnector.GetConnectorArray(fitting);
                Connector SymbolConnector;
                if (near)
                {
                    SymbolConnector = RevitHelperConnector.NearestConnector(Cs, userCoordinate);
                }
                else
                {
                    SymbolConnector = RevitHelperConnector.FarthestConnector(Cs, userCoordinate);
                }
                // The connector list must not be empty here, since
                // NearestConnector/FarthestConnector pick one of its entries.
                MEPConnectorInfo MEPSymbolInfo = SymbolConnector.GetMEPConnectorInfo();
                bool flip = false;
                Parameter FlipPar = fitting.LookupParameter("Flip_Connection");
                if (FlipPar != null)
                {
                    flip = (FlipPar.AsInteger() == 1);
                }
                Parameter SymEV = null;
                // The secondary flag and Flip_Connection act as an exclusive or. Secondary with no
                // flip reads EV_Connector2, primary with flip reads EV_Connector2, and the other
                // two combinations read EV_Connector1.
                if ((MEPSymbolInfo.IsSecondary && !flip) || (!MEPSymbolInfo.IsSecondary && flip))
                {
                    SymEV = fitting.LookupParameter("EV_Connector2");
                }
                else
                {
                    SymEV = fitting.LookupParameter("EV_Connector1");
                }
                if (SymEV != null) {
                    return SymEV.AsString() ?? "";
                }
            }
            return "";
        }


        /// <summary>
        /// Substring tests, so a value listing several codes matches when any one listed code is
        /// present. The match is case-sensitive, and callers pass "" in place of null.
        /// </summary>
        public static bool ConIsTubeEnd(string connectionstr)
        {
            return (connectionstr.Contains("EV013175") || connectionstr.Contains("EV020374") || connectionstr.Contains("EV020287"));
        }
        /// <summary>
        /// Same substring rule as ConIsTubeEnd, with the female-end code set. A string can satisfy
        /// both tests if it contains codes from both sets.
        /// </summary>
        public static bool ConIsFemaleEnd(string connectionstr)
        {
            return (connectionstr.Contains("EV020067") || connectionstr.Contains("EV020325") || connectionstr.Contains("EV020288") || connectionstr.Contains("EV020242") || connectionstr.Contains("EV003747"));
        }

        /// <summary>
        /// Checks the fittings attached at both ends of the pipe and, where possible, switches one
        /// of them to a type with a tube end. The out flags tell the caller whether to cut the
        /// pipe, remove it, or neither. It returns false only on an exception, with both flags
        /// false. cutUserCoordinate becomes the pipe connector farthest from userCoordinate.
        /// </summary>
        public static bool PipeFittingsToTubeEnd(Pipe pipe, XYZ userCoordinate, bool askConfirm, out bool remove, out bool cut, out XYZ cutUserCoordinate)
        {
            cut = false;
            remove = true;
            cutUserCoordinate = userCoordinate;
            // Opens its own Transaction on the global document, so it cannot be called while
            // another transaction on that document is active. Every path except the accepted type
            // swap disposes it uncommitted, which discards any symbol changes made while trying
            // candidates.
            using (Transaction t = new Transaction(GlobalClass.MyGlobals.rvt_Document))
            {
                
                t.Start("check and replace fittings");
                try {
                    // check and modifies couplings
                    Connector[] Cs = RevitHelperConnector.GetConnectorArray(pipe);
                    Connector userCoordinateConnector = RevitHelperConnector.NearestConnector(Cs, userCoordinate);
                    Connector oppositeConnector = RevitHelperConnector.FarthestConnector(Cs, userCoordinate);
                    cutUserCoordinate = oppositeConnector.Origin;
                    ConnectorSet allRefs = userCoordinateConnector.AllRefs;
                    ConnectorSet allRefs2 = oppositeConnector.AllRefs;
                    Connector userCoordinateConnected = null;
                    Connector oppositeConnectorConnected = null;
                    // Unlike HasMechTeeConnected, these loops do not break, so when several
                    // foreign end connectors are attached, the last one enumerated is used.
                    foreach (Connector connect in allRefs)
                    {
                        if (connect.Owner.Id != userCoordinateConnector.Owner.Id)
                        {
                            if ((connect.ConnectorType == ConnectorType.End) || (connect.ConnectorType == ConnectorType.Curve) || (connect.ConnectorType == ConnectorType.AnyEnd))
                            {
                                userCoordinateConnected = connect;
                            }
                        }
                    }
                    foreach (Connector connect in allRefs2)
                    {
                        if (connect.Owner.Id != oppositeConnector.Owner.Id)
                        {
                            if ((connect.ConnectorType == ConnectorType.End) || (connect.ConnectorType == ConnectorType.Curve) || (connect.ConnectorType == ConnectorType.AnyEnd))
                            {
                                oppositeConnectorConnected = connect;
                            }
                        }
                    }

                    // Unless both ends are attached to family instances, the method falls through
                    // to the default result: remove true, cut false.
                    if (userCoordinateConnected != null && userCoordinateConnected.Owner != null && oppositeConnectorConnected != null && oppositeConnectorConnected.Owner != null)
                    {
                        // make list of all potential fitting candidates
                        List<FamilySymbol> PIssi = null;
                        List<FamilySymbol> OIssi = null;
                        FamilyInstance fitUserC = userCoordinateConnected.Owner as FamilyInstance;
                        FamilyInstance fitOpposC = oppositeConnectorConnected.Owner as FamilyInstance;

                        if (fitOpposC != null && fitUserC != null)
                        {
                            bool doC = true;
                            // All four codes are measured from userCoordinate. For each fitting,
                            // the "near" string describes its connector closer to the user point
                            // and the "far" string its other connector.
                            string userCSTR = SymbolConnectorEV(fitUserC, userCoordinate, true);
                            string userCoSTR = SymbolConnectorEV(fitUserC, userCoordinate, false);
                            string opSTR = SymbolConnectorEV(fitOpposC, userCoordinate, true);
                            string opcSTR = SymbolConnectorEV(fitOpposC, userCoordinate, false);
                            // get both in only female ends and neither in tubeends
                            doC = (ConIsFemaleEnd(userCSTR) && ConIsFemaleEnd(opSTR) && (!ConIsTubeEnd(userCoSTR)) && (!ConIsTubeEnd(opcSTR)));
                            // Swapping is tried only when both near connectors are female ends and
                            // neither far connector is already a tube end. Otherwise doC is false
                            // and control skips to the cut/remove decision below.
                            if (doC)
                            {
                                PIssi = FindSymbolWithTubeEnd(fitUserC);
                                OIssi = FindSymbolWithTubeEnd(fitOpposC);
                                FamilyInstance FamI = null;
                                Connector FamIConCom = null;
                                int pindex = 0;
                                int oindex = 0;
                                bool usePI = false;
                                bool weGo = true;
                                doC = false;
                                // Tries candidate types one at a time until one has an obtainable
                                // item_code. Opposite-end candidates are taken first while both
                                // lists still have entries. For example, with user candidates
                                // [A,B] and opposite candidates [C], C is tried on the opposite
                                // fitting first; if rejected, oindex becomes 1 and A is tried next
                                // on the user fitting.
                                while (weGo)
                                {
                                    
                                    FamI = null;
                                    FamilySymbol FSI = null;
                                    FamIConCom = null;
                                    // Branch choice: both lists have entries → opposite list; only
                                    // the user list remains → user list; only the opposite list
                                    // remains → opposite list; none → loop ends with doC false.
                                    if (PIssi.Count > pindex && OIssi.Count > oindex)
                                    {
                                        FSI = OIssi[oindex];
                                        FamI = fitOpposC;
                                        FamIConCom = oppositeConnectorConnected;
                                        usePI = false;
                                    }
                                    else if (PIssi != null && PIssi.Count > pindex)
                                    {
                                        FSI = PIssi[pindex];
                                        FamI = fitUserC;
                                        FamIConCom = userCoordinateConnected;
                                        usePI = true;
                                    }
                                    else if (OIssi != null && OIssi.Count > oindex)
                                    {
                                        FSI = OIssi[oindex];
                                        FamI = fitOpposC;
                                        FamIConCom = oppositeConnectorConnected;
                                        usePI = false;
                                    }

                                    if (FSI != null)
                                    {


                                        // Changing the symbol happens inside the open transaction,
                                        // so the new type's parameters can be read, and the change
                                        // is undone if the transaction is not committed.
                                        FamI.Symbol = FSI;
                                        // check if item is obtainable!
                                        Parameter itemCodeParam = FamI.LookupParameter("item_code");
                                        {
                                            // A candidate is accepted only when item_code exists,
                                            // has a value and is not the literal "NA".
                                            if (itemCodeParam != null && itemCodeParam.HasValue && !itemCodeParam.AsString().Equals("NA"))
                                            {
                                                weGo = false;
                                                doC = true;
                                            }
                                            else
                                            {
                                                if (usePI)
                                                {
                                                    pindex++;
                                                    weGo = (PIssi.Count > pindex);
                                                }
                                                else
                                                {
                                                    oindex++;
                                                    // After an opposite candidate is rejected, the loop
                                                    // continues while either list still has entries,
                                                    // which lets it fall back to user-end candidates.
                                                    weGo = (OIssi.Count > oindex || PIssi.Count > pindex);
                                                }
                                            }
                                        }
                                        
                                    }
                                    else
                                    {
                                        weGo = false;
                                        doC = false;
                                    }
                                }
                                if (doC)
                                {
                                    // FamIConCom is the fitting connector attached to the pipe.
                                    // When it is the primary connector, Flip_Connection is set to
                                    // 1, which in SymbolConnectorEV's rule swaps which EV
                                    // parameter is read for each connector.
                                    if (!FamIConCom.GetMEPConnectorInfo().IsSecondary)
                                    {                                        
                                        Parameter flipPar = FamI.LookupParameter("Flip_Connection");
                                        if (flipPar != null)
                                        {
                                            flipPar.Set(1);
                                        }
                                    }
                                    // With askConfirm, a No answer turns doC false, and the whole
                                    // swap is discarded by the uncommitted transaction below.
                                    if (askConfirm)
                                    {
                                        doC = (MessageBox.Show(GUIStrings.GetGUIString("cut_pipe_tubeend"), "Lorbevia IPS Design Services", MessageBoxButton.YesNo) == MessageBoxResult.Yes);
                                    }
                                    // This is the only path that commits: the type swap is kept,
                                    // and the caller is told to remove the pipe rather than cut
                                    // it.
                                    if (doC)
                                    {
                                        cut = false;
                                        remove = true;
                                        t.Commit();
                                        return true;
                                    }
                                }
                                

                            }
                            if (!doC)
                            {
                                // The decision uses the codes read before any symbol change. A
                                // tube end facing a female end on the other side means remove; any
                                // other combination means cut.
                                if (ConIsTubeEnd(userCSTR) && ConIsFemaleEnd(opSTR) || ConIsTubeEnd(opSTR) && ConIsFemaleEnd(userCSTR))
                                {
                                    cut = false;
                                    remove = true;
                                }
                                else
                                {
                                    cut = true;
                                    remove = false;
                                }
                                // Disposing the started, uncommitted transaction rolls back any
                                // candidate symbols that were set in the loop.
                                t.Dispose();
                                return true;
                            }
                        }
                    }
                    // Default when either end lacks an attached fitting instance: no cut, remove
                    // true.
                    cut = false;
                    remove = true;
                    t.Dispose();
                    return true;
                }
                catch (Exception ex) {
                    // On an exception, the transaction is dropped and both flags are false, so the
                    // caller neither cuts nor removes.
                    t.Dispose();
                    cut = false;
                    remove = false;
                    return false;
                }
            }

        }


        /// <summary>
        /// Probes whether two pipes of the same type, system, level and diameter as userPipe can be
        /// joined with a union fitting. Coupling becomes true when NewUnionFitting returns null.
        /// The return value is false only when an exception occurs, in which case Coupling stays
        /// false.
        /// </summary>
        public static bool RemovePipeTestDist(Pipe userPipe, out bool Coupling) {
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            Coupling = false;
            using (Transaction t = new Transaction(doc))
            {
                t.Start("test remove");
                
                try
                {


                    // The test pipes run along X from the origin, 5 internal units each (feet in
                    // Revit's internal units), meeting at Division. Their real position does not
                    // matter because they are rolled back.
                    PipeType pT = userPipe.PipeType;
                    XYZ StartP = new XYZ(0, 0, 0);
                    XYZ Division = new XYZ(5, 0, 0);
                    XYZ EndP = new XYZ(10, 0, 0);
                    Pipe pipe0 = Pipe.Create(doc, userPipe.MEPSystem.GetTypeId(), pT.Id, userPipe.ReferenceLevel.Id, StartP, Division);
                    Pipe pipe1 = Pipe.Create(doc, userPipe.MEPSystem.GetTypeId(), pT.Id, userPipe.ReferenceLevel.Id, Division, EndP);

                    pipe0.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(userPipe.Diameter);
                    pipe1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(userPipe.Diameter);

                    Connector[] Cs = RevitHelperConnector.GetConnectorArray(pipe0);
                    Connector[] Cs2 = RevitHelperConnector.GetConnectorArray(pipe1);
                    Connector connector = RevitHelperConnector.NearestConnector(Cs, Division);
                    Connector connector2 = RevitHelperConnector.NearestConnector(Cs2, Division);
                    // The two connectors meeting at Division are the ones joined. For pipe0 that
                    // is its end point and for pipe1 its start point.
                    Element el = doc.Create.NewUnionFitting(connector, connector2);
                    if (el == null)
                    {
                        Coupling = true;
                    }

                }
                catch (Exception e) {
                    t.Dispose();
                    return false;
                }
                // The transaction is never committed, so the test pipes and any fitting are always
                // discarded.
                t.Dispose();
                return true;
            }

            
        }

        /// <summary>
        /// True only for a pipe-fitting family instance whose family part type is SpudPerpendicular
        /// or SpudAdjustable. Every other element, a null symbol or a null family gives false.
        /// </summary>
        public static bool ElemisMechTee(Element elem)
        {
            if (elem is FamilyInstance && elem.Category != null && elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting))
            {
                FamilySymbol FSI =  (elem as FamilyInstance).Symbol;                
                if (FSI != null) {
                    Family family = FSI.Family;
                    if (family != null) { 
                        // FAMILY_CONTENT_PART_TYPE stores the PartType enum as an integer, hence
                        // the cast in the comparison.
                        int intType = family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE).AsInteger();
                        if (intType == (int)PartType.SpudPerpendicular || intType == (int)PartType.SpudAdjustable)
                        {
                            return true;
                        }
                    }
                    
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true as soon as any pipe connector is attached to an element that ElemisMechTee
        /// accepts; a pipe with nothing attached returns false.
        /// </summary>
        public static bool HasMechTeeConnected(Pipe pipe)
        {
            Connector[] Cs = RevitHelperConnector.GetConnectorArray(pipe);            
            foreach (Connector userCoordinateConnector in Cs)
            {
                if (userCoordinateConnector != null && userCoordinateConnector.AllRefs != null) {
                    ConnectorSet allRefs = userCoordinateConnector.AllRefs;
                    Connector userCoordinateConnected = null;
                    // Only the first foreign End/Curve/AnyEnd connector per pipe connector is
                    // examined, because of the break.
                    foreach (Connector connect in allRefs)
                    {
                        if (connect.Owner.Id != userCoordinateConnector.Owner.Id)
                        {
                            if ((connect.ConnectorType == ConnectorType.End) || (connect.ConnectorType == ConnectorType.Curve) || (connect.ConnectorType == ConnectorType.AnyEnd))
                            {
                                userCoordinateConnected = connect;
                                break;
                            }
                        }
                    }
                    if (userCoordinateConnected != null && userCoordinateConnected.Owner != null)
                    {
                        FamilyInstance fitUserC = userCoordinateConnected.Owner as FamilyInstance;
                        if (fitUserC != null && ElemisMechTee(fitUserC)) {
                            return true;
                        }

                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Scans the owners of the given connectors for a pipe-fitting instance and derives the
        /// paired multiport and flange types. The two families differ only in a bracketed tag in
        /// the family name and share the type name. All outputs stay null when no pipe fitting is
        /// found, and an exception on one connector only skips that connector.
        /// </summary>
        public static void FindMultiPortCoupling(Document doc, ConnectorSet cS, out FamilySymbol CouplingMultiPortSymbol, out FamilySymbol CouplingSymbol, out FamilyInstance CouplingEl)
        {


            CouplingEl = null;
            CouplingSymbol = null;
            CouplingMultiPortSymbol = null;
            // The loop stops at the first flange-family fitting. A multiport-family fitting does
            // not stop it, so a later fitting can overwrite the outputs.
            foreach (Connector COo in cS) {
                Element el = COo.Owner;
                if (el != null) { 
                    try
                    {
                        FamilyInstance fi = el as FamilyInstance;
                        if (fi != null && fi.Symbol != null && fi.Category != null)
                        {
                            Family fam = fi.Symbol.Family;
                            // Any pipe fitting first sets CouplingSymbol to its own type, even
                            // when its family carries neither tag.
                            if (fi.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting))
                            {
                                CouplingSymbol = fi.Symbol;
                                string multiPortTag = "(" + GUIStrings.GetGUIString("revit_category_multiport") + ")";
                                string flangeTag = "(" + GUIStrings.GetGUIString("revit_category_flange") + ")";
                                // For example, if the multiport tag text is M and the flange tag
                                // text is F, a fitting of family "Coupling (M)", type "DN50",
                                // leads to a lookup of family "Coupling (F)", type "DN50". A
                                // failed lookup leaves the paired output null.
                                if (fam.Name.Contains(multiPortTag))
                                {                                    
                                    CouplingMultiPortSymbol = fi.Symbol;   
                                    // replace multiPortTag with flangeTag
                                    string N1 = fam.Name.Replace(multiPortTag, flangeTag);
                                    string N2 = fi.Name;
                                    CouplingSymbol = RevitHelperBuildingCoder.FindFamilySymbol(doc, N1, N2);
                                    CouplingEl = fi;
                                }
                                else if (fam.Name.Contains(flangeTag))
                                {                                    
                                    CouplingSymbol = fi.Symbol;
                                    // replace flangeTag with multiPortTag
                                    string N1 = fam.Name.Replace(flangeTag, multiPortTag);
                                    string N2 = fi.Name;
                                    CouplingMultiPortSymbol = RevitHelperBuildingCoder.FindFamilySymbol(doc, N1, N2);
                                    CouplingEl = fi;
                                    // A flange fitting ends the search with both symbols set, or
                                    // with the multiport one null when no matching family exists.
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// this function changes a flange coupling into a multi port coupling type.
        /// This is preferable since there is no chance that a Mechanical Tee is put onto the flange coupling.
        /// </summary>
        public static bool ChangeFlangeIntoMultiPort(Document doc, FamilyInstance couplingEl) {
            // Modifies the document without opening a transaction, so it must be called inside
            // one. Exceptions are swallowed and the current success value is returned.
            bool success = false;
            try
            {
                FamilySymbol CouplingSymbol = couplingEl.Symbol;
                if (CouplingSymbol != null)
                {                                        
                    Family fam = CouplingSymbol.Family;
                    if (couplingEl.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting))
                    {                        
                        string multiPortTag = "(" + GUIStrings.GetGUIString("revit_category_multiport") + ")";
                        string flangeTag = "(" + GUIStrings.GetGUIString("revit_category_flange") + ")";
                        // Only flange-tagged families that are not also multiport-tagged are
                        // converted; other fittings return false without changes.
                        if (!fam.Name.Contains(multiPortTag) && fam.Name.Contains(flangeTag))
                        {
                            
                            // replace flangeTag with multiPortTag
                            string N1 = fam.Name.Replace(flangeTag, multiPortTag);
                            string N2 = couplingEl.Name;
                            FamilySymbol CouplingMultiPortSymbol = RevitHelperBuildingCoder.FindFamilySymbol(doc, N1, N2);
                            if (CouplingMultiPortSymbol != null && couplingEl != null)
                            {
                                if (!CouplingMultiPortSymbol.IsActive)
                                {
                                    CouplingMultiPortSymbol.Activate();
                                }
                                                                                               
                                // add new only replace connections
                                LocationPoint lp = couplingEl.Location as LocationPoint;                                
                                ElementId levId = couplingEl.LevelId;
                                Level lev = doc.GetElement(levId) as Level;
                                Parameter dn1 = couplingEl.LookupParameter("DN1");
                                if (dn1 != null)
                                {
                                    double diameter = dn1.AsDouble();
                                    // The replacement is placed at the old instance's point,
                                    // aligned with its HandOrientation, on its level, with the
                                    // diameter taken from DN1. Without a DN1 parameter, nothing is
                                    // placed.
                                    FamilyInstance CouplingEl2 = AddMultiPortCoupling(doc, CouplingMultiPortSymbol, lp.Point, couplingEl.HandOrientation, lev, diameter);

                                    if (CouplingEl2 != null)
                                    {
                                        success = true;
                                        Connector[] Cs1 = RevitHelperConnector.GetConnectorArray(couplingEl);
                                        Connector[] Cs2 = RevitHelperConnector.GetConnectorArray(CouplingEl2);
                                        // Every connection of each old connector is moved to the
                                        // nearest connector of the new instance, so that
                                        // neighbours stay attached once the old fitting is
                                        // deleted.
                                        foreach (Connector c1 in Cs1)
                                        {
                                            Connector c2 = RevitHelperConnector.NearestConnector(Cs2, c1.Origin);
                                            foreach (Connector def in c1.AllRefs)
                                            {
                                                c1.DisconnectFrom(def);
                                                c2.ConnectTo(def);
                                            }
                                        }
                                        // The old fitting is deleted only after its connections
                                        // have been moved.
                                        doc.Delete(couplingEl.Id);
                                    }
                                                                        
                                }
                            }                            
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return success;
        }


        
        /// <summary>
        /// Places an instance of CouplingSymbol at origin with its axis along direction. It returns
        /// null only when the symbol is null. The symbol is activated first, since an inactive type
        /// cannot be placed. A DN1 parameter is set only when it exists, is writable and diameter
        /// is nonzero, so a zero diameter keeps the type's default.
        /// </summary>
        public static FamilyInstance AddMultiPortCoupling(Document doc, FamilySymbol CouplingSymbol, XYZ origin, XYZ direction, Level refLevel, double diameter) {
            if (CouplingSymbol != null) {
                if (!CouplingSymbol.IsActive)
                {
                    CouplingSymbol.Activate();
                }

                
                // add new 
                XYZ origin0 = new XYZ(0, 0, 0);
                // The instance is created at the model origin on refLevel and then moved, so the
                // rotations below turn it about axes through its final location.
                FamilyInstance CouplingEl = doc.Create.NewFamilyInstance(origin0, CouplingSymbol, refLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                Parameter dnP = CouplingEl.LookupParameter("DN1");
                if (dnP != null && !dnP.IsReadOnly && diameter != 0.0) {
                        dnP.Set(diameter);
                }
                // The move vector subtracts the level elevation from Z. For an origin (10,4,13) on
                // a level at elevation 3, the vector is (10,4,10).
                XYZ originElem = new XYZ(origin.X, origin.Y, origin.Z - refLevel.Elevation);
                ElementTransformUtils.MoveElement(doc, CouplingEl.Id, originElem);

                // Exactly vertical directions are detected before the sign change. For them the
                // horizontal projection used below is zero, so the tilt angle cannot come from
                // AngleTo and is set to π/2 instead.
                bool tryalternative = (Math.Abs(direction.Z) == 1);
                
                XYZ refvec0 = XYZ.BasisZ;
                XYZ refvec1 = XYZ.BasisX;
                XYZ movloc = (CouplingEl.Location as LocationPoint).Point;
                // Pointing the direction downward keeps the tilt rotation below on one side. For
                // example, (0.6,0,0.8) becomes (-0.6,0,-0.8).
                if (direction.Z > 0)
                {
                    direction = direction.Negate();
                }
                // The angle about Z from the X axis to the direction's horizontal part lies in [0,
                // 2π). For (-0.6,0,-0.8) it is π; for (0,1,0) it is π/2.
                double angc0 = refvec1.AngleOnPlaneTo(direction, refvec0);
                Autodesk.Revit.DB.Line line1 = Autodesk.Revit.DB.Line.CreateUnbound(movloc, CouplingEl.GetTransform().BasisZ);
                ElementTransformUtils.RotateElement(doc, CouplingEl.Id, line1, angc0);
                // The second axis is read from the transform after the first rotation, so the tilt
                // is applied about the already-turned Y axis; swapping the two rotations would
                // give a different pose.
                Autodesk.Revit.DB.Line line2 = Autodesk.Revit.DB.Line.CreateUnbound(movloc, CouplingEl.GetTransform().BasisY);
                XYZ dircom = new XYZ(100 * direction.X, 100 * direction.Y, 0);
                XYZ dircom2 = new XYZ(100 * direction.X, 100 * direction.Y, 100 * direction.Z);
                // The tilt is the angle between the direction and its horizontal projection,
                // scaled by 100. For (-0.6,0,-0.8) that is acos(0.6), about 0.927 rad; a
                // horizontal direction gives 0.
                double angc1 = dircom2.AngleTo(dircom);
                if (tryalternative)
                {
                    angc1 = Math.PI / 2;
                }
                ElementTransformUtils.RotateElement(doc, CouplingEl.Id, line2, angc1);
                return CouplingEl;
            }
            return null;

        }


        /// <summary>
        /// Same union probe as RemovePipeTestDist, but run in a SubTransaction, so an outer
        /// Transaction must be open. On success, rDist is the distance between the union's first
        /// two connectors. When no union is created, it is half the distance between the test
        /// pipes' meeting connectors, and FindMultiPortCoupling fills the symbols from whatever is
        /// attached to connector2.
        /// </summary>
        public static bool CutPipeTestDist(Pipe userPipe, out bool Coupling, out FamilySymbol CouplingMultiPortSymbol, out FamilySymbol CouplingSymbol, out double rDist)
        {
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            Coupling = false;
            rDist = 0.0;
            CouplingSymbol = null;
            CouplingMultiPortSymbol = null;
            // Disposing the uncommitted SubTransaction rolls back the test pipes and fittings;
            // only the type references and the measured distance are kept.
            using (SubTransaction t = new SubTransaction(doc))
            {
                t.Start();

                try
                {


                    PipeType pT = userPipe.PipeType;
                    XYZ StartP = new XYZ(0, 0, 0);
                    XYZ Division = new XYZ(5, 0, 0);
                    XYZ EndP = new XYZ(10, 0, 0);
                    Pipe pipe0 = Pipe.Create(doc, userPipe.MEPSystem.GetTypeId(), pT.Id, userPipe.ReferenceLevel.Id, StartP, Division);
                    Pipe pipe1 = Pipe.Create(doc, userPipe.MEPSystem.GetTypeId(), pT.Id, userPipe.ReferenceLevel.Id, Division, EndP);

                    pipe0.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(userPipe.Diameter);
                    pipe1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(userPipe.Diameter);

                    Connector[] Cs = RevitHelperConnector.GetConnectorArray(pipe0);
                    Connector[] Cs2 = RevitHelperConnector.GetConnectorArray(pipe1);
                    Connector connector = RevitHelperConnector.NearestConnector(Cs, Division);
                    Connector connector2 = RevitHelperConnector.NearestConnector(Cs2, Division);
                    // The union's first two connectors are assumed to exist, since Cons[0] and
                    // Cons[1] are read without a length check.
                    Element el = doc.Create.NewUnionFitting(connector, connector2);
                    if (el == null)
                    {
                        Coupling = true;
                        ConnectorSet allRefs = connector2.AllRefs;
                        FamilyInstance CouplingEl;
                        FindMultiPortCoupling(doc, allRefs, out CouplingMultiPortSymbol, out CouplingSymbol, out CouplingEl);
                        // When both test connectors sit at Division, this distance is 0, so rDist
                        // is 0.
                        rDist = 0.5 * connector.Origin.DistanceTo(connector2.Origin);

                    }
                    else {
                        Connector[] Cons = RevitHelperConnector.GetConnectorArray(el);
                        Connector con1 = Cons[0];
                        Connector con2 = Cons[1];
                        rDist = con1.Origin.DistanceTo(con2.Origin);
                    }

                }
                catch (Exception e)
                {
                    t.Dispose();
                    return false;
                }
                // Returns true whenever no exception occurred, whether or not a union was created;
                // Coupling tells the two cases apart.
                t.Dispose();
                return true;              
            }                         
        }
    }
}
