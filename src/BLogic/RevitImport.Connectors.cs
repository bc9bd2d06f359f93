/*
 * Handles connector-level work on pipe networks in the active Revit document: picking a point on a
 * pipe seen from above, finding which elements meet at each connector, and reading connection
 * types and nominal diameters from family parameters and the item catalogue. Connectors are always
 * fetched through RevitHelperConnector.GetConnectorArray, and each side of a joint is carried in a
 * SmartConnection whose conIdElem number, set by GetIdOfConnector, chooses the EV_Connector
 * parameter or the Content_etim_connection entry that describes that port.
 * CheckPipeSystemofSelection drives the pair lookup for fittings, pipes and accessories inside one
 * transaction group and hands pipe-to-pipe pairs to ConnectPipes. The document, UI document and
 * user settings are read from MyGlobals, so those must be set before these methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using CalvoMex.Data;
using CalvoMex.Tools;
using CalvoMex.GlobalClass;

namespace CalvoMex.BLogic
{
    public partial class RevitImport
    {
        /// <summary>
        /// Lets the user pick a snapped point near a pipe, first turning a 3D view so it looks
        /// straight down on the pipe and turning it back afterwards. Returns the picked point, or
        /// null when the user cancels the pick.
        /// </summary>
        public XYZ PickPointonPipeFromTop(Pipe pipe, string guistring)
        {
            Document doc = MyGlobals.rvt_Document;
            Autodesk.Revit.UI.UIDocument uidoc = MyGlobals.rvt_UIDocument;
            bool orientationChanged = false;
            // Placeholder only; it is written back to the view only when orientationChanged is
            // true, and that happens only after it has been replaced by the real orientation of a
            // 3D view.
            ViewOrientation3D orientation3D = new ViewOrientation3D(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

            if (doc.ActiveView is View3D view3D)
            {
                orientation3D = view3D.GetOrientation();
                // An exact comparison, so a view that looks almost, but not exactly, straight down
                // (Z of -0.9999) is still reoriented.
                if (!orientation3D.ForwardDirection.Z.Equals(-1))
                {
                    LocationCurve pipeCurve = pipe.Location as LocationCurve;
                    // Midpoint of the pipe's location curve; endpoints (0,0,3) and (10,4,3) give
                    // (5,2,3).
                    XYZ middleofpipe = 0.5 * (pipeCurve.Curve.GetEndPoint(0) + pipeCurve.Curve.GetEndPoint(1));

                    // Averaging each coordinate with itself returns it unchanged, so the eye sits
                    // over the pipe midpoint, one internal unit (one foot) above it; the example
                    // midpoint gives an eye at (5,2,4).
                    XYZ view3Dtop = new XYZ((middleofpipe.X + middleofpipe.X) / 2.0, (middleofpipe.Y + middleofpipe.Y) / 2.0, middleofpipe.Z + 1.0);
                    XYZ view3Dnewdir = XYZ.BasisY;
                    // ViewOrientation3D takes eye, up and forward in that order, so view3Dnewdir
                    // becomes the up direction (+Y at the top of the screen) and this vector is
                    // the forward direction, looking straight down.
                    XYZ view3Dnewup = new XYZ(0, 0, -1);
                    // Set before the view is changed, so the restore step below knows it must undo
                    // the change.
                    orientationChanged = true;
                    view3D.SetOrientation(new ViewOrientation3D(view3Dtop, view3Dnewdir, view3Dnewup));
                }
            }

            XYZ pointOnPipe = null;
            try
            {
                // Zooms to the pipe so it is on screen before the pick starts.
                uidoc.ShowElements(pipe);
                // ObjectSnapTypes.Points limits snapping to point snaps; the prompt text is looked
                // up in GUIStrings by the key passed in guistring.
                pointOnPipe = (GlobalClass.MyGlobals.rvt_UIDocument.Selection.PickPoint(ObjectSnapTypes.Points, GUIStrings.GetGUIString(guistring)));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // user cancels, so continue and complete
            }

            // Runs after a cancel as well, so the user's view is restored whether or not a point
            // was picked; any exception other than OperationCanceledException leaves this method
            // before the restore.
            if (orientationChanged)
            {
                (doc.ActiveView as View3D).SetOrientation(orientation3D);
                uidoc.ShowElements(pipe);
            }
            // Null when the pick was cancelled, so callers must test for it.
            return pointOnPipe;
        }

        /// <summary>
        /// EV connection codes matched by exact, case-sensitive string comparison; EV000106 and
        /// EV000209 also appear in CVFlanged, and EV020238 to EV020241 also appear in CVThreaded.
        /// </summary>
        public List<string> CVWithoutZ = new List<string>()
        {
            "EV000106", // flenskoppeling
            "EV000209", // flenskoppeling (alternatief) -  Z parameters haven't been found.
            "EV004441", // stortkoppeling
            "EV005758", // slang- en slangpilaarkoppeling (alternatief)
            "EV008045", // slang- en slangpilaarkoppeling
            "EV020374", // gasslangkoppeling
            "EV013175", // sprinklerkoppeling 
            "EV013242", // verzinkte buisnippel 
            "EV020020", // geperste buisverbinding
            "EV020238", // lasmof
            "EV020239", // lasmof (alternatief)
            "EV020240", // helder gelaste krimpfitting 
            "EV020241", // krimpfitting
            "EV020287", // geperste buisverbinding (wartel + conus x1 => 40; x2 => 100)
            "EV020338", // compressiekoppeling
            "EV020777"  // drukbox (alternative for geperste buisverbinding)
        };
        /// <summary>
        /// Membership here makes ConnTypetoSmartConn and GetValveFittingConnectionDetails keep the
        /// code as main type and look up the feature EF020149 on the element for the sub type.
        /// </summary>
        public List<string> CVFlanged = new List<string>()
        {
            "EV000106", // flenskoppeling
            "EV000209", // flenskoppeling (alternatief)
            "EV022710", // flensstuk
            "EV020254"  // vlamplaatflens
        };

        /// <summary>
        /// ConnTypetoSmartConn collapses every code in this list to the main type EV020325 and
        /// keeps the original code as sub type.
        /// </summary>
        public List<string> CVThreaded = new List<string>()
        {
          "EV020235", // schroefkoppeling
          "EV020236", // draadkoppeling
          "EV020237", // mof met draadsluiting
          "EV020238", // lasmof
          "EV020239", // lasmof (alternatief)
          "EV020240", // helder gelaste krimpfitting 
          "EV020241", // krimpfitting
          "EV016143", // knelkoppeling
          "EV020027", // knelfitting
          "EV020452", // koppeling met 2 knelconnecties
          "EV020473", // sanitairbuisverbinding
          "EV020311"  // wartel
        };

        /// <summary>
        /// ReplaceNominalOuter is static, so building any RevitImport replaces the catalogue for
        /// all instances with the one for the current assortment; MyGlobals.MyUserSettings must
        /// already be loaded.
        /// </summary>
        public RevitImport(AlgoliaData algoliaDataSource)
        {
            AlgoliaDataSource = algoliaDataSource;

            RALRETIAClassNominalDiameters.ReplaceNominalOuter = RALRETIAClassNominalDiameters.GetReplaceNominalOuterCatalogus(MyGlobals.MyUserSettings.Assortment);
        }

        /// <summary>
        /// Walks three element lists in turn, resolving each connected pair; only the pipe list
        /// changes the model, through ConnectPipes. The transaction group is opened on
        /// MyGlobals.rvt_Document while the lookups use doc, so callers pass the same document for
        /// both.
        /// </summary>
        public void CheckPipeSystemofSelection(Document doc, List<Element> PipeElements, List<Element> FittingsElements, List<Element> AccessoriesElements)
        {
            // The group gathers the transactions opened inside ConnectPipes; if an exception
            // escapes before Commit, disposing the started group rolls them back.
            using (TransactionGroup t = new TransactionGroup(MyGlobals.rvt_Document))
            {
                List<ElementId> ids = new List<ElementId>();

                t.Start("Check Pipe System");

                // Fittings pass: each pair's connection types are resolved and the main types are
                // tested against the allowed combinations; nothing in the model is changed here.
                foreach (Element elem in FittingsElements)
                {
                    // Any exception for one element is swallowed so the remaining elements are
                    // still processed.
                    try
                    {
                        Dictionary<SmartConnection, SmartConnection> conns = null;
                        // Returns false when the element has no connected connector with a partner
                        // on another element, so the element is skipped.
                        if (GetSmartConnectedElements(doc, elem, out conns))
                        {
                            foreach (KeyValuePair<SmartConnection, SmartConnection> kvp in conns)
                            {
                                SmartConnection con1 = kvp.Key;
                                SmartConnection con2 = kvp.Value;

                                // Both sides are filled in by reference; a pair is skipped when
                                // either side cannot be resolved.
                                if (!GetValveFittingConnection(MyGlobals.rvt_Document, ref con1) || !GetValveFittingConnection(MyGlobals.rvt_Document, ref con2))
                                    continue;

                                bool combiCorrect = false;
                                // InverseConnectionCombinations maps a main connection type to the
                                // main types it may meet; a type with no entry leaves combiCorrect
                                // false.
                                if (RALRETIAClassConnectionType.InverseConnectionCombinations.TryGetValue(con1.ConnectionMainType, out var value))
                                {
                                    if (value.Contains(con2.ConnectionMainType))
                                        combiCorrect = true;
                                }
                            }
                        }
                    }
                    // obejcts do not contain SmartConnect properties.
                    catch (Exception ex) { }
                }

                // start the main part
                foreach (Element elem in PipeElements)
                {
                    try
                    {
                        Dictionary<SmartConnection, SmartConnection> conns = null;
                        // Same pair lookup as the fittings pass, here for the selected pipes.
                        if (GetSmartConnectedElements(doc, elem, out conns))
                        {
                            foreach (KeyValuePair<SmartConnection, SmartConnection> kvp in conns)
                            {
                                SmartConnection con1 = kvp.Key;
                                SmartConnection con2 = kvp.Value;

                                if (!GetValveFittingConnection(MyGlobals.rvt_Document, ref con1) || !GetValveFittingConnection(MyGlobals.rvt_Document, ref con2))
                                    continue;

                                // only pipes
                                if (!con2.ConnectionProductGroup.Equals("pipe"))
                                    continue;

                                // Reached only when both sides resolved and the partner's product
                                // group is exactly "pipe" (case-sensitive), so pipe-to-fitting
                                // pairs are left alone.
                                ConnectPipes(doc, con1, con2);
                            }
                        }
                    }
                    // obejcts do not contain SmartConnect properties.
                    catch (Exception ex) { }
                }

                // start the main part
                foreach (Element elem in AccessoriesElements)
                {
                    try
                    {
                        Dictionary<SmartConnection, SmartConnection> conns = null;
                        // Accessories get the same combination test as fittings and are not
                        // changed.
                        if (GetSmartConnectedElements(doc, elem, out conns))
                        {
                            foreach (KeyValuePair<SmartConnection, SmartConnection> kvp in conns)
                            {
                                SmartConnection con1 = kvp.Key;
                                SmartConnection con2 = kvp.Value;

                                if (!GetValveFittingConnection(MyGlobals.rvt_Document, ref con1) || !GetValveFittingConnection(MyGlobals.rvt_Document, ref con2))
                                    continue;

                                bool combiCorrect = false;
                                if (RALRETIAClassConnectionType.InverseConnectionCombinations.TryGetValue(con1.ConnectionMainType, out var value))
                                {
                                    if (value.Contains(con2.ConnectionMainType))
                                        combiCorrect = true;
                                }
                            }
                        }
                    }
                    // obejcts do not contain SmartConnect properties.
                    catch (Exception ex) { }
                }

                // Commit merges the inner transactions into one undoable step.
                t.Commit();
            }
        }

        #region SmartConnect

        /// <summary>
        /// True when every connector reports IsConnected; an element with no connector array, or an
        /// empty one, also counts as fully connected.
        /// </summary>
        public bool ElementIsFullyConnected(Element elem)
        {
            bool fullyConnected = true;

            Autodesk.Revit.DB.Connector[] connectors = RevitHelperConnector.GetConnectorArray(elem);
            if (connectors != null)
            {
                foreach (Autodesk.Revit.DB.Connector conn in connectors)
                {
                    if (!conn.IsConnected)
                    {
                        fullyConnected = false;
                        break;
                    }
                }
            }

            return fullyConnected;
        }

        /// <summary>
        /// Fetches the element's current Connector whose Id equals connId, scanning the array in
        /// order; returns false with a null connector when the element has no connectors or none
        /// matches.
        /// </summary>
        public bool GetUpdatedConnectorOfElement(Element elem, int connId, out Autodesk.Revit.DB.Connector connElem)
        {
            bool success = false;
            connElem = null;

            Autodesk.Revit.DB.Connector[] connectors = RevitHelperConnector.GetConnectorArray(elem);
            if (connectors != null)
            {
                foreach (Autodesk.Revit.DB.Connector conn in connectors)
                {
                    if (conn.Id == connId)
                    {
                        connElem = conn;
                        success = true;
                        break;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Picks the connector nearest to userCoordinate; with free set, success also requires that
        /// connector to be unconnected.
        /// </summary>
        public bool GetNearestConnectorOfElement(Element elem1, bool free, XYZ userCoordinate, out Autodesk.Revit.DB.Connector connElem1)
        {
            bool success = false;
            connElem1 = null;

            Autodesk.Revit.DB.Connector[] connectors = RevitHelperConnector.GetConnectorArray(elem1);
            if (connectors != null)
            {
                Autodesk.Revit.DB.Connector conn = null;

                conn = RevitHelperConnector.NearestConnector(connectors, userCoordinate);
                if (conn != null)
                {
                    // Set even when success ends up false, so a caller can still inspect a nearest
                    // connector that is already taken.
                    connElem1 = conn;

                    Autodesk.Revit.DB.MEPConnectorInfo connInfo = conn.GetMEPConnectorInfo();

                    if (free)
                        success = (conn.IsConnected == false);
                    else
                        success = true;
                }

            }
            return success;
        }

        /// <summary>
        /// Numbers a connector for lookup of its EV_Connector parameter: pipe curves always give 0;
        /// otherwise a secondary connector gives 2 and a primary gives 1, tested in that order. A
        /// connector with neither flag gives 2 when the count is 2 or 3 and 0 otherwise, so a
        /// flagless port on a four-port element gets 0.
        /// </summary>
        public static int GetIdOfConnector(Element elem, Autodesk.Revit.DB.Connector connector, int numberOfConnections)
        {
            int id;
            Autodesk.Revit.DB.MEPConnectorInfo connectorInfo = connector.GetMEPConnectorInfo();
            // Category can be null for some elements, hence the guard before comparing with the
            // pipe category.
            if (elem.Category != null && elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeCurves))
            {
                id = 0;
            }
            else if (connectorInfo.IsSecondary)
            {
                id = 2;
            }
            else if (connectorInfo.IsPrimary)
            {
                id = 1;
            }
            else if (numberOfConnections == 3) // Double Wall to Wall Compressiefitting
            {
                id = 2;
            }
            else if (numberOfConnections == 2) // T-stuk
            {
                id = 2;
            }
            else
            {
                id = 0;
            }
            return id;
        }

        /// <summary>
        /// Finds the element joined to one chosen connector of elem1. With oppositeId -1 the
        /// connector nearest userCoordinate is used; with 1 or 2 the other port is taken by array
        /// position. Returns true only when a partner on a different element was found.
        /// </summary>
        public bool GetConnectedElements(Document doc, Element elem1, XYZ userCoordinate, int oppositeId, out SmartConnection connection1, out SmartConnection connection2)
        {
            connection1 = new SmartConnection();
            connection2 = new SmartConnection();

            // element 1
            connection1.elem = elem1;

            // get correct connector
            Autodesk.Revit.DB.Connector[] connectors = RevitHelperConnector.GetConnectorArray(connection1.elem);
            // This count of elem1's connectors is also passed when numbering the partner's
            // connector below.
            int numberOfConnections = connectors == null ? 0 : connectors.Count();
            if (connectors != null)
            {
                Autodesk.Revit.DB.Connector conn = null;

                // -1 means no port is given yet, so the user's coordinate decides the connector.
                if (oppositeId == -1)
                {
                    conn = RevitHelperConnector.NearestConnector(connectors, userCoordinate);
                    connection1.conIdElem = GetIdOfConnector(connection1.elem, conn, numberOfConnections);
                }
                else
                {
                    /* Niet 100% gedebugged */
                    if (oppositeId == 1 && numberOfConnections > 1)
                    {
                        // Relies on array order: the second connector is treated as port 2 and the
                        // first as port 1. Any other oppositeId, or an element with one connector,
                        // leaves conn null and the method returns false.
                        conn = connectors[1];
                        connection1.conIdElem = 2;
                    }
                    else if (oppositeId == 2 && numberOfConnections > 1)
                    {
                        conn = connectors[0];
                        connection1.conIdElem = 1;
                    }
                }

                if (conn != null)
                {
                    connection1.connElem = conn;

                    // check if connected to another pipe with opposite id of the selected connector.
                    if (!conn.IsConnected)
                        return false;

                    // AllRefs lists the connectors joined to this one; only End, Curve and
                    // Physical connectors are considered.
                    foreach (Autodesk.Revit.DB.Connector other in conn.AllRefs)
                    {
                        // skip all other connectors except MEPs.
                        if (other.ConnectorType != ConnectorType.End && other.ConnectorType != ConnectorType.Curve && other.ConnectorType != ConnectorType.Physical)
                            continue;

                        // element 2
                        ElementId otherid = other.Owner.Id;

                        Element e = doc.GetElement(other.Owner.Id);
                        // Skips refs owned by elem1 itself; when several refs qualify, the last
                        // one overwrites connection2.
                        if (e != null && other.IsConnected && otherid != conn.Owner.Id)
                        {
                            // add variables and a get catalog information
                            connection2.elem = e;
                            connection2.connElem = other;
                            connection2.conIdElem = GetIdOfConnector(connection2.elem, connection2.connElem, numberOfConnections);
                        }
                    }
                }
            }
            // The result rests only on whether a partner element was stored.
            return connection2.elem != null;
        }

        /// <summary>
        /// Builds a map from each connected port of elem to the port it meets on another element,
        /// using the same ref filter as GetConnectedElements. Returns true when at least one pair
        /// was added; unconnected ports are skipped.
        /// </summary>
        public bool GetSmartConnectedElements(Document doc, Element elem, out Dictionary<SmartConnection, SmartConnection> smartConnectionList)
        {
            smartConnectionList = new Dictionary<SmartConnection, SmartConnection>();
            // get correct connector
            Autodesk.Revit.DB.Connector[] connectors = RevitHelperConnector.GetConnectorArray(elem);
            int numberOfConnections = connectors == null ? 0 : connectors.Count();
            if (connectors != null)
            {
                foreach (Autodesk.Revit.DB.Connector conn in connectors)
                {
                    if (!conn.IsConnected)
                        continue;

                    // A new key object for each connector, so pairs from different ports are
                    // separate keys.
                    SmartConnection connection1 = new SmartConnection();
                    // element 1
                    connection1.elem = elem;
                    connection1.connElem = conn;
                    connection1.conIdElem = GetIdOfConnector(connection1.elem, conn, numberOfConnections);

                    // add all other connected connectors to the relevant pipe.
                    SmartConnection connection2 = new SmartConnection();
                    // Only End, Curve and Physical refs owned by another, existing element produce
                    // an entry.
                    foreach (Autodesk.Revit.DB.Connector other in conn.AllRefs)
                    {
                        // skip all other connectors except MEPs.
                        if (other.ConnectorType != ConnectorType.End && other.ConnectorType != ConnectorType.Curve && other.ConnectorType != ConnectorType.Physical)
                            continue;

                        // element 2
                        ElementId otherid = other.Owner.Id;

                        Element e = doc.GetElement(other.Owner.Id);
                        if (e != null && other.IsConnected && otherid != conn.Owner.Id)
                        {
                            // add variables and a get catalog information
                            connection2.elem = e;
                            connection2.connElem = other;
                            connection2.conIdElem = GetIdOfConnector(connection2.elem, connection2.connElem, numberOfConnections);

                            // The partner object is created once per port and filled in here, and
                            // the pair is added for each qualifying ref.
                            smartConnectionList.Add(connection1, connection2);
                        }
                    }
                }
            }
            return (smartConnectionList.Count > 0);
        }

        #endregion

        /// <summary>
        /// Copies the nominal size from a source connector onto a destination element as diameter =
        /// 2 × radius in internal units (feet); a source radius of 0.082 gives 0.164. Pipes take it
        /// directly; other elements take it through the family parameter linked to the destination
        /// connector. Any failure is swallowed, including a Set made outside an open transaction,
        /// which Revit rejects with an exception.
        /// </summary>
        public void InheritDNFromConnector(Element elementDest, Autodesk.Revit.DB.Connector connectorDest, Element elementSource, Autodesk.Revit.DB.Connector connectorSource)
        {

            try
            {
                double connSourceNominalRadius = 0.0;

                connSourceNominalRadius = connectorSource.Radius;

                if (elementDest != null && elementDest is Pipe)
                {
                    (elementDest as Pipe).get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(connSourceNominalRadius * 2);
                    return;
                }
                else
                {
                    // The family parameter that drives this connector's diameter, or null when the
                    // connector has none.
                    Parameter paramDest = GetAssociatedParameter(elementDest, connectorDest, BuiltInParameter.RBS_CONNECTOR_DIAMETER_PARAM);
                    if (paramDest != null)
                    {
                        if (!paramDest.IsReadOnly)
                        {
                            paramDest.Set(connSourceNominalRadius * 2);
                            return;
                        }
                        else if (paramDest.Definition.Name.Equals("DN2") || paramDest.Definition.Name.Equals("DN3"))
                        {
                            paramDest = elementDest.LookupParameter("DN1");
                            if (paramDest != null)
                            {
                                if (!paramDest.IsReadOnly)
                                {
                                    paramDest.Set(connSourceNominalRadius * 2);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            // some connectors do not have this value, such as the tap water side of a heating convector.
            catch { }
        }

        /// <summary>
        ///     Search for the ETIM code in an element. 
        /// </summary>
        /// <param name="e"></param> 
        /// <param name="ETIMCode"></param>     
        /// <param name="value"></param>
        /// <returns></returns>
        public bool GetEtimCodeFromElement(Element e, string ETIMCode, out string value)
        {
            value = "";

            // e is treated as a FamilyInstance and its family is read before any category check.
            FamilyInstance inst = e as FamilyInstance;
            Autodesk.Revit.DB.Family fam = inst.Symbol.Family;

            if (fam != null)
            {
                // Only pipe fittings and pipe accessories are searched; any other category returns
                // false with value "".
                if (fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeFitting) ||
                    fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeAccessory)
                )
                {
                    AlgoliaClassItem item = null;

                    // First source is the instance's item_code, looked up under the key "i:" plus
                    // the code.
                    Parameter par = inst.LookupParameter("item_code");
                    if (par != null && par.HasValue)
                    {
                        string item_code = par.AsString();
                        if (item_code != null)
                        {
                            // For this assortment only the first space-separated token is kept, so
                            // "12345 XL" becomes "12345".
                            if (MyGlobals.MyUserSettings.AssortmentIsEU_SE())
                            {
                                string[] strings = item_code.Split(' ');
                                if (strings.Count() > 1)
                                    item_code = strings[0];
                            }

                            item = AlgoliaDataSource.LoadItem("i:" + item_code);
                        }
                    }

                    // if cannot find the item_code, search for product_type instead.
                    if (item == null)
                    {
                        par = inst.LookupParameter("product_type");
                        {
                            if (par != null && par.HasValue)
                            {
                                string product_type = par.AsString();
                                if (product_type != null)
                                {
                                    // Fallback key is "ig:" + product_type + ":main"; the first
                                    // item of that group's main data supplies the item code,
                                    // trimmed the same way.
                                    AlgoliaClassItemGroup igroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + product_type + ":main");
                                    if (igroup != null)
                                    {
                                        AlgoliaClassItemGroupMainA igroupmaina = AlgoliaDataSource.LoadItemGroupMainA(igroup.distinctID);
                                        if (igroupmaina != null)
                                        {
                                            if (igroupmaina.items != null && igroupmaina.items.Count > 0)
                                            {
                                                ItemGroupMainA_Item igroupmaina_item = igroupmaina.items.First();

                                                if (igroupmaina_item != null)
                                                {
                                                    string item_code = igroupmaina_item.code;

                                                    if (item_code != null)
                                                    {
                                                        if (MyGlobals.MyUserSettings.AssortmentIsEU_SE())
                                                        {
                                                            string[] strings = item_code.Split(' ');
                                                            if (strings.Count() > 1)
                                                                item_code = strings[0];
                                                        }

                                                        item = AlgoliaDataSource.LoadItem("i:" + item_code);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (item != null)
                    {
                        // The item's detail record holds the ETIM data searched for the requested
                        // code.
                        AlgoliaClassItemMainD maind = AlgoliaDataSource.LoadItemMainD(item.distinctID);
                        if (maind.etim != null)
                        {
                            if (maind.FindEtimByCode(ETIMCode, true, false, out value))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // The result rests on value, so a non-empty value written by FindEtimByCode counts
            // even when that call returned false.
            return (value != null && value != "");
        }

        /// <summary>
        /// Sets main and sub connection type on con from an EV connection code. Lists are tested in
        /// order, flanged before threaded, so a code is classed by the first list that holds it.
        /// Flanged keeps the code and takes EF020149 as sub type (left unchanged if not found);
        /// threaded becomes EV020325 with the code as sub type; EV020067 takes contourEV as sub
        /// type; any other code gets an empty sub type.
        /// </summary>
        public void ConnTypetoSmartConn(Element e, string conTypeEV, string contourEV, ref SmartConnection con)
        {
            if (CVFlanged.Contains(conTypeEV))
            {
                // flanged connections
                // GET EV OF FLANGE
                con.ConnectionMainType = conTypeEV;
                string etim;
                if (GetEtimCodeFromElement(e, "EF020149", out etim))
                {
                    con.ConnectionSubType = etim;
                    return;
                }
            }
            else if (CVThreaded.Contains(conTypeEV))
            {
                // thread connections
                con.ConnectionMainType = "EV020325"; // threaded
                con.ConnectionSubType = conTypeEV;
                return;
            }
            else if (conTypeEV.Equals("EV020067"))
            {
                con.ConnectionMainType = conTypeEV;
                con.ConnectionSubType = contourEV;
                return;
            }
            else
            {
                //other connections like spigot, weld, unknown
                con.ConnectionMainType = conTypeEV;
                con.ConnectionSubType = "";
            }
        }

        /// <summary>
        /// Tries each name in order, on the instance first and then on its type, and stops at the
        /// first non-empty text. String parameters are read with AsString; others fall back to
        /// AsValueString, the formatted display text. Returns "" when no name gives a value.
        /// </summary>
        public string SearchForParm(FamilyInstance fi, List<string> parms)
        {
            string conType = "";

            foreach (string par in parms)
            {
                Parameter p = fi.LookupParameter(par);
                if (p == null)
                    p = fi.Symbol.LookupParameter(par);

                if (p != null && p.HasValue)
                {
                    conType = p.AsString();
                    if (conType == null)
                        conType = p.AsValueString();

                    if (conType != "")
                        break;
                }
            }

            return conType;
        }

        /// <summary>
        /// Follows a connector's built-in parameter to the family parameter associated with it and
        /// returns that parameter as seen on element. Returns null when the connector has no family
        /// connector info, no association exists or the id is not a ParameterElement. element may
        /// be an instance, its type or its family, which GetParameterDiameterValue relies on.
        /// </summary>
        public Parameter GetAssociatedParameter(Element element, Autodesk.Revit.DB.Connector connector, BuiltInParameter connectorParameter)
        {
            MEPFamilyConnectorInfo connInfo = connector.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;

            if (connInfo == null)
            {
                return null;
            }

            ElementId paramElemId = connInfo.GetAssociateFamilyParameterId(new ElementId(connectorParameter));
            if (paramElemId == ElementId.InvalidElementId)
            {
                return null;
            }

            ParameterElement paramElem = element.Document.GetElement(paramElemId) as ParameterElement;
            if (paramElem == null)
            {
                return null;
            }

            InternalDefinition definition = paramElem.GetDefinition() as InternalDefinition;
            return element.get_Parameter(definition);
        }

        /// <summary>
        /// Reads up to three port sizes, numbered 1 to 3 in connector array order, from each
        /// connector's associated diameter parameter doubled. The counter advances even when a port
        /// has no associated parameter, so that slot stays 0.0; a fourth port and later ones are
        /// ignored. Returns true only when DN1 is non-zero.
        /// </summary>
        public bool GetValveFittingDiameters(Element e, out double DN1, out double DN2, out double DN3)
        {
            FamilyInstance inst = e as FamilyInstance;
            Autodesk.Revit.DB.Family fam = inst.Symbol.Family;
            DN1 = 0.0;
            DN2 = 0.0;
            DN3 = 0.0;

            if (fam != null)
            {
                if (fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeFitting) ||
                    fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeAccessory)
                )
                {
                    Autodesk.Revit.DB.Connector[] connectors = RevitHelperConnector.GetConnectorArray(e);
                    if (connectors != null)
                    {
                        int conId = 1;
                        foreach (Autodesk.Revit.DB.Connector conn in connectors)
                        {
                            Parameter par = GetAssociatedParameter(e, conn, BuiltInParameter.RBS_CONNECTOR_DIAMETER_PARAM);
                            if (par != null)
                            {
                                if (conId == 1)
                                    DN1 = (par.AsDouble() * 2);
                                else if (conId == 2)
                                    DN2 = (par.AsDouble() * 2);
                                else if (conId == 3)
                                    DN3 = (par.AsDouble() * 2);
                            }
                            conId++;
                        }
                    }
                }
            }

            return (DN1 != 0.0);
        }

        /// <summary>
        /// Fills the main and, for flanges, the sub connection type of one port of a fitting or
        /// accessory. The port is chosen by conIdElem: EV_Connector1 to EV_Connector4 on the
        /// instance are read first. Always returns true, including for other categories, whose
        /// types are left as they were.
        /// </summary>
        public bool GetValveFittingConnectionDetails(ref SmartConnection smartCon)
        {
            FamilyInstance inst = smartCon.elem as FamilyInstance;
            Autodesk.Revit.DB.Family fam = inst.Symbol.Family;

            if (fam != null)
            {
                if (fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeFitting) ||
                    fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeAccessory)
                )
                {
                    // Reset first, so a value from an earlier call cannot survive when no
                    // parameter is found.
                    smartCon.ConnectionMainType = "";
                    smartCon.ConnectionSubType = "";

                    // obtain EV value from connection
                    Parameter connParam = null;
                    if (smartCon.conIdElem == 1)
                    {
                        connParam = inst.LookupParameter("EV_Connector1");

                        if (connParam != null && connParam.HasValue)
                        {
                            smartCon.ConnectionMainType = connParam.AsString();
                        }
                    }
                    else if (smartCon.conIdElem == 2)
                    {
                        connParam = inst.LookupParameter("EV_Connector2");

                        if (connParam != null && connParam.HasValue)
                        {
                            smartCon.ConnectionMainType = connParam.AsString();
                        }
                    }
                    else if (smartCon.conIdElem == 3)
                    {
                        connParam = inst.LookupParameter("EV_Connector3");

                        if (connParam != null && connParam.HasValue)
                        {
                            smartCon.ConnectionMainType = connParam.AsString();
                        }
                    }
                    else if (smartCon.conIdElem == 4)
                    {
                        connParam = inst.LookupParameter("EV_Connector4");

                        if (connParam != null && connParam.HasValue)
                        {
                            smartCon.ConnectionMainType = connParam.AsString();
                        }
                    }

                    // couldn't find value from connection so use the assortment
                    if (smartCon.ConnectionMainType.Equals(""))
                    {
                        // Fallback list on the type, one entry per port separated by ';' and
                        // counted from 1; "A;B;C" with conIdElem 2 gives "B". conIdElem 0 matches
                        // no entry and the type stays "".
                        connParam = inst.Symbol.LookupParameter("Content_etim_connection");

                        if (connParam != null && connParam.HasValue)
                        {
                            string[] connections = connParam.AsString().Split(';');
                            // Split always returns at least one element, so this test only skips
                            // when the parameter has no value.
                            if (connections.Length > 0)
                            {
                                int conId = 1;
                                foreach (string con in connections)
                                {
                                    if (conId == smartCon.conIdElem)
                                    {
                                        smartCon.ConnectionMainType = con;
                                        break;
                                    }
                                    conId++;
                                }
                            }
                        }
                    }

                    // get etim code for flange
                    string etim;
                    // Flange ports also get the EF020149 value of the element as sub type when one
                    // is found.
                    if (CVFlanged.Contains(smartCon.ConnectionMainType))
                    {
                        if (GetEtimCodeFromElement(smartCon.elem, "EF020149", out etim))
                        {
                            smartCon.ConnectionSubType = etim;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first non-empty, non-"0" display text of a diameter parameter, searching in
        /// this order: the parameter associated with the connector on the instance, its type and
        /// its family, then the built-in parameter on the instance, type and family. AsValueString
        /// gives formatted text in project units, for example "50 mm".
        /// </summary>
        public bool GetParameterDiameterValue(FamilyInstance fi, Autodesk.Revit.DB.Connector connector, out string valuestring, BuiltInParameter ptyp)
        {
            valuestring = "";

            Parameter par = null;
            par = GetAssociatedParameter(fi, connector, ptyp);
            if (par != null && par.HasValue)
            {
                if (par.AsValueString() != "" && par.AsValueString() != "0")
                {
                    valuestring = par.AsValueString();
                    return true;
                }
            }

            if (fi.Symbol != null)
            {
                par = GetAssociatedParameter(fi.Symbol, connector, ptyp);
                if (par != null && par.HasValue)
                {
                    if (par.AsValueString() != "" && par.AsValueString() != "0")
                    {
                        valuestring = par.AsValueString();
                        return true;
                    }
                }

                // The built-in lookups below run only when the type has a family; a missing type
                // skips every later step.
                if (fi.Symbol.Family != null)
                {
                    par = GetAssociatedParameter(fi.Symbol.Family, connector, ptyp);

                    if (par != null)
                        if (par.HasValue && par.AsValueString() != "" && par.AsValueString() != "0")
                        {
                            valuestring = par.AsValueString();
                            return true;
                        }

                    par = fi.get_Parameter(ptyp);
                    if (par != null)
                        if (par.HasValue && par.AsValueString() != "" && par.AsValueString() != "0")
                        {
                            valuestring = par.AsValueString();
                            return true;
                        }


                    par = fi.Symbol.get_Parameter(ptyp);
                    if (par != null)
                        if (par.HasValue && par.AsValueString() != "" && par.AsValueString() != "0")
                        {
                            valuestring = par.AsValueString();
                            return true;
                        }

                    par = fi.Symbol.Family.get_Parameter(ptyp);
                    if (par != null)
                        if (par.HasValue && par.AsValueString() != "" && par.AsValueString() != "0")
                        {
                            valuestring = par.AsValueString();
                            return true;
                        }
                }
            }

            return false;
        }

        /// <summary>
        /// Stores the nominal diameter of the port in smartCon.connElem, trying connector diameter,
        /// then pipe diameter, then inner diameter. Only pipe fittings and accessories are read;
        /// other elements return false and leave NominalDiameter unchanged.
        /// </summary>
        public bool GetValveFittingDiameter(ref SmartConnection smartCon)
        {
            bool success = false;

            FamilyInstance inst = smartCon.elem as FamilyInstance;
            if (inst != null)
            {
                Autodesk.Revit.DB.Family fam = inst.Symbol.Family;
                if (fam != null)
                {
                    if (fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeFitting) ||
                        fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeAccessory)
                    )
                    {
                        string valuestring = "";
                        success = GetParameterDiameterValue(inst, smartCon.connElem, out valuestring, BuiltInParameter.RBS_CONNECTOR_DIAMETER_PARAM);
                        if (!success)
                        {
                            success = GetParameterDiameterValue(inst, smartCon.connElem, out valuestring, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                            if (!success)
                            {
                                success = GetParameterDiameterValue(inst, smartCon.connElem, out valuestring, BuiltInParameter.RBS_FAMILY_PARAM_INNER_DIAMETER);
                            }
                        }

                        if (success)
                        {
                            // Keeps the number before the first space of the display text, so "50
                            // mm" becomes "50".
                            string[] spl = valuestring.Split(' ');
                            smartCon.NominalDiameter = spl.First();
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Reads catalogue settings stored on a family instance, first with the flag true and then
        /// false, and on success gives both sides of the joint the same brand series key.
        /// Non-instances and elements without settings return false and leave both connections
        /// unchanged.
        /// </summary>
        public bool GetConnectionsDetails(Element e, ref SmartConnection con1, ref SmartConnection con2)
        {
            bool success = false;

            if (e != null && e is FamilyInstance)
            {
                CatalogusSettings catInModel = new CatalogusSettings(CatalogusMode.CatalogusSmartCon);

                success = GetCatalogusSettingsFromElement(e, true, ref catInModel);
                if (!success)
                {
                    success = GetCatalogusSettingsFromElement(e, false, ref catInModel);
                }

                if (success)
                {
                    string ObjectIDOfSelectedItemGroup = catInModel.selectedItemGroupObjectID;

                    con1.Brandserie = catInModel.BrandserieKey;
                    con2.Brandserie = catInModel.BrandserieKey;
                }
            }

            return success;
        }
    }
}
