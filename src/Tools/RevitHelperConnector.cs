/*
 * Gathers the connectors of Revit MEP elements into plain arrays, picks one of them by
 * straight-line distance to a point, and supplies the vector geometry used around those
 * connectors. GetConnectorArray turns an element into the Connector[] that the selection methods
 * then scan. Each scan compares Euclidean distances from every connector's Origin and returns null
 * when nothing qualifies or an exception occurs. The geometry helpers are independent pure
 * functions over XYZ values: projections onto lines and planes, closest points between two lines,
 * and a line crossing a vertical plane. No state is shared between calls.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System;

namespace CalvoMex.Tools
{
    public static class RevitHelperConnector
    {
        /// <summary>
        /// Creates Connector[] Array based upon the connector information from the supplied element
        /// </summary>
        /// <param name="e">Revit element to extract the connector information from</param>
        /// <returns>A connector array holding all the connectors of the Revit element</returns>
        public static Connector[] GetConnectorArray(this Element e)
        {
            // A null element yields null rather than an empty array; the selection methods below
            // swallow the exception that null causes and also return null.
            if (e == null)
            {
                return null;
            }

            ConnectorSet connectorSet = null;

            List<Connector> connectorList = new List<Connector>();

            // pipefittings, duct fittings,...  
            if ((e as FamilyInstance) is FamilyInstance fi && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
            {
                connectorSet = fi.MEPModel.ConnectorManager.Connectors;
            }

            // pipe system
            if (e is MEPSystem mepSystem && mepSystem.ConnectorManager != null)
            {
                connectorSet = mepSystem.ConnectorManager.Connectors;
            }
            // The checks run in order and each match overwrites connectorSet, so if an element
            // passed more than one test the last one would decide.
            if (e is MEPCurve mepCurve && mepCurve.ConnectorManager != null)
            {
                connectorSet = mepCurve.ConnectorManager.Connectors;
            }
            // Reached with null when the element is none of the three kinds or its
            // ConnectorManager is missing; an element whose set is empty returns an empty array
            // instead.
            if (connectorSet == null) { return null; }
            foreach (Connector setItem in connectorSet)
            {
                connectorList.Add(setItem);
            }

            return connectorList.ToArray();
        }


        /// <summary>
        /// Determines which Connector of the Connector array is nearest from the given point (the startpoint)
        /// </summary>
        /// <param name="cA">Provided Connector Array</param>
        /// <param name="startPoint">Point from which we start</param>
        /// <returns>Nearest Connector</returns>
        public static Connector NearestConnectorAndNotAlreadyFoundId(Connector[] cA, XYZ startPoint, int connectorId)
        {
            Connector returnValue = null;
            try
            {
                // Only leastDistance matters for the choice; starting it at double.MaxValue lets
                // the first eligible connector's finite distance win.
                double distanceTravelled = double.MaxValue;
                double leastDistance = double.MaxValue;
                int j = 0;
                // j advances once per iteration in step with the foreach, so cA[j] and c are the
                // same connector and the loop reads them interchangeably.
                foreach (Connector c in cA)
                {
                    distanceTravelled = Math.Sqrt(Math.Pow(cA[j].Origin.X - startPoint.X, 2) +
                        Math.Pow(cA[j].Origin.Y - startPoint.Y, 2) + Math.Pow(cA[j].Origin.Z - startPoint.Z, 2));
                    // Strict less-than keeps the earlier connector on ties, and a connector whose
                    // Id equals connectorId is skipped even if it is closest. Example: Id 1 at
                    // (0,0,0) and Id 2 at (3,4,0), startPoint at the origin, connectorId 1:
                    // distance 0 is skipped, distance 5 wins, so Id 2 is returned.
                    if (distanceTravelled < leastDistance && c.Id != connectorId)
                    {
                        leastDistance = distanceTravelled;
                        returnValue = cA[j];
                    }
                    j++;
                }
            }
            catch { }
            // Null when cA is empty, every connector was excluded, or cA or startPoint was null;
            // an exception mid-loop returns whichever connector led so far.
            return returnValue;
        }

        /// <summary>
        /// Same scan as NearestConnectorAndNotAlreadyFoundId without the Id filter, written as an
        /// extension on the array so it chains after GetConnectorArray.
        /// </summary>
        public static Connector NearestConnector(this Connector[] cA, XYZ startPoint)
        {
            Connector returnValue = null;
            try
            {
                double distanceTravelled = double.MaxValue;
                double leastDistance = double.MaxValue;
                int j = 0;
                foreach (Connector c in cA)
                {
                    distanceTravelled = Math.Sqrt(Math.Pow(cA[j].Origin.X - startPoint.X, 2) +
                        Math.Pow(cA[j].Origin.Y - startPoint.Y, 2) + Math.Pow(cA[j].Origin.Z - startPoint.Z, 2));
                    if (distanceTravelled < leastDistance)
                    {
                        leastDistance = distanceTravelled;
                        returnValue = cA[j];
                    }
                    j++;
                }
            }
            catch { }
            return returnValue;
        }


        public static Connector NearestConnectorTypeEnd(this Connector[] cA, XYZ startPoint)
        {
            Connector returnValue = null;
            try
            {
                double distanceTravelled = double.MaxValue;
                double leastDistance = double.MaxValue;
                int j = 0;
                foreach (Connector c in cA)
                {
                    // Connectors of other types are skipped, but j still advances below so cA[j]
                    // stays aligned with c; with no End connector the result is null.
                    if (c.ConnectorType == Autodesk.Revit.DB.ConnectorType.End)
                    {
                        distanceTravelled = Math.Sqrt(Math.Pow(cA[j].Origin.X - startPoint.X, 2) +
                                Math.Pow(cA[j].Origin.Y - startPoint.Y, 2) + Math.Pow(cA[j].Origin.Z - startPoint.Z, 2));
                        if (distanceTravelled < leastDistance)
                        {
                            leastDistance = distanceTravelled;
                            returnValue = cA[j];
                        }
                    }
                    j++;
                }
            }
            catch { }
            return returnValue;
        }


        /// <summary>
        /// Determines which Connector of the Connector array is the farthest away from the point (the startpoint)
        /// </summary>
        /// <param name="cA">Provided Connector Array</param>
        /// <param name="startPoint">Point from which we start</param>
        /// <returns> Farthest Connector</returns>
        public static Connector FarthestConnector(this Connector[] cA, XYZ startPoint)
        {
            Connector returnValue = null;
            try
            {
                // Starting at double.MinValue lets the first connector win even at distance zero;
                // later ties keep the earlier connector.
                double distanceTravelled = double.MinValue;
                double greatestDistance = double.MinValue;
                int j = 0;
                foreach (Connector c in cA)
                {
                    distanceTravelled = Math.Sqrt(Math.Pow(cA[j].Origin.X - startPoint.X, 2) + Math.Pow(cA[j].Origin.Y - startPoint.Y, 2) + Math.Pow(cA[j].Origin.Z - startPoint.Z, 2));
                    if (distanceTravelled > greatestDistance)
                    {
                        greatestDistance = distanceTravelled;
                        returnValue = cA[j];
                    }
                    j++;
                }
            }
            catch { }

            return returnValue;
        }
        /// <summary>
        /// Projects pX onto the infinite line through p0 and p1 and returns the foot of the
        /// perpendicular; the result is not clamped to the segment.
        /// </summary>
        public static XYZ PerpIntersection(XYZ p0, XYZ p1, XYZ pX)
        {
            double dot1 = (((pX.X - p0.X) * (p1.X - p0.X)) + ((pX.Y - p0.Y) * (p1.Y - p0.Y)) + ((pX.Z - p0.Z) * (p1.Z - p0.Z)));
            double length = p0.DistanceTo(p1);
            // dot1 becomes the line parameter (pX−p0)·(p1−p0)/|p1−p0|². Example: p0 (0,0,0), p1
            // (2,0,0), pX (1,5,0) give dot 2, length² 4, parameter 0.5, result (1,0,0). Coincident
            // p0 and p1 give zero length and non-finite coordinates.
            dot1 /= (length * length);
            return new XYZ(p0.X + (dot1 * (p1.X - p0.X)), p0.Y + (dot1 * (p1.Y - p0.Y)), p0.Z + (dot1 * (p1.Z - p0.Z)));
        }
        /// <summary>
        /// Finds the closest points between the main line through downstreamMain and upstreamMain
        /// and the branch line through downstreamBranch and upstreamBranch, solving for parameters
        /// ua and ub along each direction vector.
        /// </summary>
        public static XYZ IntersectionTwoVectors(XYZ upstreamBranch, XYZ downstreamBranch, XYZ downstreamMain, XYZ upstreamMain)
        {
            XYZ p1 = downstreamMain;
            XYZ p2 = downstreamBranch;
            // p3 and p4 are the main and branch direction vectors, pointing from the downstream
            // point toward the upstream point; p13 is the offset from the branch start to the main
            // start.
            XYZ p3 = new XYZ(upstreamMain.X - downstreamMain.X, upstreamMain.Y - downstreamMain.Y, upstreamMain.Z - downstreamMain.Z);
            XYZ p4 = new XYZ(upstreamBranch.X - downstreamBranch.X, upstreamBranch.Y - downstreamBranch.Y, upstreamBranch.Z - downstreamBranch.Z);
            XYZ p13 = new XYZ(downstreamMain.X - downstreamBranch.X, downstreamMain.Y - downstreamBranch.Y, downstreamMain.Z - downstreamBranch.Z);
            double mainDotMain = p3.DotProduct(p3);
            double mainDotBranch = p3.DotProduct(p4);
            double branchDotBranch = p4.DotProduct(p4);
            double mainDotOffset = p3.DotProduct(p13);
            double branchDotOffset = p4.DotProduct(p13);
            // v is |p3|²|p4|² minus (p3·p4)², which nears zero as the lines become parallel; the
            // 1e-8 threshold is compared against this unnormalized value, so its effect depends on
            // the vectors' lengths.
            double v = (mainDotMain * branchDotBranch) - (mainDotBranch * mainDotBranch);
            double ua;
            double ub;
            if (v < 0.00000001)
            {
                ua = 0;
                // For parallel lines ua is 0, pinning s to downstreamMain, and ub projects
                // downstreamMain onto the branch line; both quotients give that projection when p3
                // is a multiple of p4, and the test picks the larger denominator.
                if (mainDotBranch > branchDotBranch)
                {
                    ub = mainDotOffset / mainDotBranch;
                }
                else
                {
                    ub = branchDotOffset / branchDotBranch;
                }
            }
            else
            {
                ua = (mainDotBranch * branchDotOffset - branchDotBranch * mainDotOffset) / v;
                ub = (mainDotMain * branchDotOffset - mainDotBranch * mainDotOffset) / v;
            }

            // Example: main (0,0,0)→(1,0,0) and branch (2,1,0)→(2,2,0) give v 1, ua 2, ub −1, so s
            // and t are both (2,0,0), the crossing point.
            XYZ s = new XYZ(p1.X + ua * p3.X, p1.Y + ua * p3.Y, p1.Z + ua * p3.Z);
            XYZ t = new XYZ(p2.X + ub * p4.X, p2.Y + ub * p4.Y, p2.Z + ub * p4.Z);
            // (t−s)+s reduces to t, so the returned point is the closest point on the branch line.
            return new XYZ((t.X - s.X) + s.X, (t.Y - s.Y) + s.Y, (t.Z - s.Z) + s.Z);
        }

        /// <summary>
        /// Moves point along the normal by minus its signed distance. Example: normal (0,0,1),
        /// planePoint (0,0,5), point (1,2,8): distance 3, translation (0,0,−3), result (1,2,5).
        /// </summary>
        public static XYZ ProjectPointOnPlane(XYZ planeNormal, XYZ planePoint, XYZ point)
        {
            double distance = SignedDistancePlanePoint(planeNormal, planePoint, point);
            distance *= -1;

            XYZ translationVector = SetVectorLength(planeNormal, distance);

            return point + translationVector;
        }
        /// <summary>
        /// Dot product of planeNormal with point−planePoint; it equals the true distance only for a
        /// unit-length normal, which ProjectPointOnPlane relies on because SetVectorLength
        /// normalizes before scaling.
        /// </summary>
        public static double SignedDistancePlanePoint(XYZ planeNormal, XYZ planePoint, XYZ point)
        {
            return planeNormal.X * (point.X - planePoint.X) + planeNormal.Y * (point.Y - planePoint.Y) + planeNormal.Z * (point.Z - planePoint.Z);
        }
        /// <summary>
        /// A negative size yields a vector pointing opposite to the input.
        /// </summary>
        public static XYZ SetVectorLength(XYZ vector, double size)
        {
            return vector.Normalize() * size;
        }


        /// <summary>
        /// Unnormalized normal whose length is twice the triangle's area; its direction follows the
        /// right-hand rule for p, q, r, and collinear points give the zero vector.
        /// </summary>
        public static XYZ NormalThreePoints(XYZ p, XYZ q, XYZ r)
        {
            XYZ pq = q - p;
            XYZ pr = r - p;
            return pq.CrossProduct(pr);
        }
        /// <summary>
        /// Same closest-point solution as IntersectionTwoVectors, but returns the midpoint between
        /// the two closest points.
        /// </summary>
        public static XYZ HalfIntersectionTwoVectors(XYZ upstreamBranch, XYZ downstreamBranch, XYZ downstreamMain, XYZ upstreamMain)
        {
            XYZ p1 = downstreamMain;
            XYZ p2 = downstreamBranch;
            XYZ p3 = new XYZ(upstreamMain.X - downstreamMain.X, upstreamMain.Y - downstreamMain.Y, upstreamMain.Z - downstreamMain.Z);
            XYZ p4 = new XYZ(upstreamBranch.X - downstreamBranch.X, upstreamBranch.Y - downstreamBranch.Y, upstreamBranch.Z - downstreamBranch.Z);
            XYZ p13 = new XYZ(downstreamMain.X - downstreamBranch.X, downstreamMain.Y - downstreamBranch.Y, downstreamMain.Z - downstreamBranch.Z);
            double mainDotMain = p3.DotProduct(p3);
            double mainDotBranch = p3.DotProduct(p4);
            double branchDotBranch = p4.DotProduct(p4);
            double mainDotOffset = p3.DotProduct(p13);
            double branchDotOffset = p4.DotProduct(p13);
            double v = (mainDotMain * branchDotBranch) - (mainDotBranch * mainDotBranch);
            double ua;
            double ub;
            if (v < 0.00000001)
            {
                ua = 0;
                if (mainDotBranch > branchDotBranch)
                {
                    ub = mainDotOffset / mainDotBranch;
                }
                else
                {
                    ub = branchDotOffset / branchDotBranch;
                }
            }
            else
            {
                ua = (mainDotBranch * branchDotOffset - branchDotBranch * mainDotOffset) / v;
                ub = (mainDotMain * branchDotOffset - mainDotBranch * mainDotOffset) / v;
            }

            XYZ s = new XYZ(p1.X + ua * p3.X, p1.Y + ua * p3.Y, p1.Z + ua * p3.Z);
            XYZ t = new XYZ(p2.X + ub * p4.X, p2.Y + ub * p4.Y, p2.Z + ub * p4.Z);
            // Example: main (0,0,0)→(1,0,0) and branch (2,1,2)→(2,2,2) are skew; s is (2,0,0), t
            // is (2,0,2), and the midpoint (2,0,1) is returned. For intersecting lines s and t
            // coincide, so the midpoint is the crossing.
            return new XYZ(((t.X - s.X) / 2) + s.X, ((t.Y - s.Y) / 2) + s.Y, ((t.Z - s.Z) / 2) + s.Z);
        }

        /// <summary>
        /// Intersects a line with a plane, using only the horizontal components of the plane normal.
        /// </summary>
        /// <param name="planePoint">
        /// A point on the plane (XYZ).
        ///</param>
        /// <param name="planeNormal">
        /// The normal vector of the plane (UVW).
        ///</param>
        /// <param name="linePoint">
        /// A arbitrary point on the line (XYZ).
        ///</param>
        /// <param name="lineDirection">
        /// The direction vector of the line (UVW).
        /// </param>
        /// <returns>
        /// The intersection point (xyz)
        /// </returns>
        public static XYZ lineIntersection(XYZ planePoint, XYZ planeNormal, XYZ linePoint, XYZ lineDirection)
        {
            // Only the X and Y parts enter the test, so the plane is treated as vertical; a line
            // whose horizontal direction is nearly perpendicular to the normal, including a purely
            // vertical line, gets null.
            if (Math.Abs((planeNormal.X) * (lineDirection.X) + (planeNormal.Y) * (lineDirection.Y)) < 0.0001)
            {
                //The Line is parralel to the plane.
                //'No intersection
                return null;
            }
            else
            {
                double D = (planeNormal.X) * (planePoint.X) + (planeNormal.Y) * (planePoint.Y);
                double D_ = (planeNormal.X) * (linePoint.X) + (planeNormal.Y) * (linePoint.Y);
                double E = (planeNormal.X) * (lineDirection.X) + (planeNormal.Y) * (lineDirection.Y);

                // t solves n·(linePoint + t·dir) = n·planePoint using the horizontal components
                // only.
                double t = (D - D_) / E;
                double u = lineDirection.X * t;
                double v = lineDirection.Y * t;
                // The full direction, Z included, is scaled by t, so the height follows the line.
                // Example: planePoint (5,0,0), normal (1,0,0), linePoint at the origin, direction
                // (1,0,2): D 5, D_ 0, E 1, t 5, result (5,0,10).
                double w = lineDirection.Z * t;
                var offset = new XYZ(u, v, w);
                double ix = linePoint.X + offset.X;
                double iy = linePoint.Y + offset.Y;
                double iz = linePoint.Z + offset.Z;

                return new XYZ(ix, iy, iz);
            }
        }
    }
}
