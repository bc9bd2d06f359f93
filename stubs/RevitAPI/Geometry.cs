// Stand-in for Autodesk Revit's API: geometry (XYZ, curves, transforms, planes and geometry objects), computed for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public XYZ Add(XYZ p) => new XYZ(X + p.X, Y + p.Y, Z + p.Z);
        public XYZ Subtract(XYZ p) => new XYZ(X - p.X, Y - p.Y, Z - p.Z);
        public XYZ Multiply(double v) => new XYZ(X * v, Y * v, Z * v);
        public XYZ Divide(double v) => new XYZ(X / v, Y / v, Z / v);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(XYZ p) => X * p.X + Y * p.Y + Z * p.Z;
        public XYZ CrossProduct(XYZ p) => new XYZ(Y * p.Z - Z * p.Y, Z * p.X - X * p.Z, X * p.Y - Y * p.X);
        public double DistanceTo(XYZ p) => Subtract(p).GetLength();
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsAlmostEqualTo(XYZ p) => IsAlmostEqualTo(p, 1e-9);
        public bool IsAlmostEqualTo(XYZ p, double tolerance) => DistanceTo(p) <= tolerance;

        /// <summary>Angle in [0, PI] between this vector and the given one.</summary>
        public double AngleTo(XYZ p)
        {
            double c = Normalize().DotProduct(p.Normalize());
            return Math.Acos(Math.Max(-1, Math.Min(1, c)));
        }

        /// <summary>Angle in [0, 2PI) from this vector to the given one, both projected on the plane with the given normal, counter-clockwise about the normal.</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = Subtract(n.Multiply(DotProduct(n))).Normalize();
            XYZ b = right.Subtract(n.Multiply(right.DotProduct(n))).Normalize();
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double v) => a.Multiply(v);
        public static XYZ operator *(double v, XYZ a) => a.Multiply(v);
        public static XYZ operator /(XYZ a, double v) => a.Divide(v);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public class Transform
    {
        public Transform(Transform source)
        { Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ; }
        internal Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            Func<XYZ, XYZ> rot = v => v.Multiply(Math.Cos(angle)) + k.CrossProduct(v).Multiply(Math.Sin(angle)) + k.Multiply(k.DotProduct(v) * (1 - Math.Cos(angle)));
            XYZ x = rot(XYZ.BasisX), y = rot(XYZ.BasisY), z = rot(XYZ.BasisZ);
            return new Transform(origin - rot(origin), x, y, z);
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>this * right: applies right first, then this.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                // general 3x3 inverse (columns are the bases)
                double a = BasisX.X, b = BasisY.X, c = BasisZ.X, d = BasisX.Y, e = BasisY.Y, f = BasisZ.Y, g = BasisX.Z, h = BasisY.Z, i = BasisZ.Z;
                double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                XYZ c0 = new XYZ(e * i - f * h, -(d * i - f * g), d * h - e * g) / det;
                XYZ c1 = new XYZ(-(b * i - c * h), a * i - c * g, -(a * h - b * g)) / det;
                XYZ c2 = new XYZ(b * f - c * e, -(a * f - c * d), a * e - b * d) / det;
                var inv = new Transform(XYZ.Zero, c0, c1, c2);
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }
    }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double parameter, double distance) { XYZPoint = point; Parameter = parameter; Distance = distance; }
        public XYZ XYZPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
    }

    public abstract class GeometryObject : APIObject
    {
    }

    public abstract class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract IntersectionResult Project(XYZ point);
        public double Distance(XYZ point) => Project(point).Distance;
        public abstract Curve CreateTransformed(Transform transform);
    }

    public class Line : Curve
    {
        private readonly bool bound;
        private Line(XYZ origin, XYZ direction, double length, bool bound)
        { Origin = origin; Direction = direction.Normalize(); this.length = length; this.bound = bound; }
        private readonly double length;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double len = endpoint1.DistanceTo(endpoint2);
            // Only lengths below 1e-9 are rejected in this stub, while Revit rejects any line
            // shorter than its short-curve tolerance (Application.ShortCurveTolerance), which is
            // far larger, so very short lines that pass here throw in Revit.
            if (len < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2 - endpoint1, len, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The direction is zero length.");
            return new Line(origin, direction, double.PositiveInfinity, false);
        }

        public XYZ Origin { get; }
        public XYZ Direction { get; }
        public override bool IsBound => bound;
        public override double Length => length;

        public override XYZ GetEndPoint(int index)
        {
            if (!bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            if (index == 0) return Origin;
            if (index == 1) return Origin + Direction * length;
            throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        }

        public override XYZ Evaluate(double parameter, bool normalized) =>
            Origin + Direction * (normalized && bound ? parameter * length : parameter);

        public override IntersectionResult Project(XYZ point)
        {
            double t = (point - Origin).DotProduct(Direction);
            if (bound) t = Math.Max(0, Math.Min(length, t));
            XYZ p = Origin + Direction * t;
            return new IntersectionResult(p, t, p.DistanceTo(point));
        }

        public override Curve CreateTransformed(Transform transform) => bound
            ? CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)))
            : CreateUnbound(transform.OfPoint(Origin), transform.OfVector(Direction));
    }

    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        { Center = center; Radius = radius; startAngle = start; endAngle = end; XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize(); }
        private readonly double startAngle, endAngle;

        /// <summary>
        /// No argument is checked in this stub: Revit's Arc.Create throws for a radius that is not
        /// positive, an end angle not greater than the start angle, or axes that are not orthogonal
        /// unit vectors, while this stub builds any such arc and only normalizes the axes.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public override bool IsBound => true;
        public override double Length => Radius * (endAngle - startAngle);
        private XYZ At(double angle) => Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));
        public override XYZ GetEndPoint(int index) => index == 0 ? At(startAngle) : index == 1 ? At(endAngle) : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public override XYZ Evaluate(double parameter, bool normalized) => At(normalized ? startAngle + parameter * (endAngle - startAngle) : parameter);

        public override IntersectionResult Project(XYZ point)
        {
            XYZ v = point - Center;
            double a = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            while (a < startAngle) a += 2 * Math.PI;
            if (a > endAngle) a = (a - endAngle < startAngle + 2 * Math.PI - a) ? endAngle : startAngle;
            XYZ p = At(a);
            return new IntersectionResult(p, a, p.DistanceTo(point));
        }

        /// <summary>
        /// The radius is carried over unchanged, so a scaling transform moves and turns the arc
        /// without resizing it, unlike Revit, where the transformed arc is scaled with the
        /// transform.
        /// </summary>
        public override Curve CreateTransformed(Transform t) =>
            new Arc(t.OfPoint(Center), Radius, startAngle, endAngle, t.OfVector(XDirection), t.OfVector(YDirection));
    }

    public class Plane : APIObject
    {
        private Plane() { }
        /// <summary>
        /// Both arguments are ignored in this stub and the plane keeps no origin or normal, unlike
        /// Revit, whose Plane exposes the given Origin and Normal.
        /// </summary>
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane();
    }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        public Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() => curve;
    }

    /// <summary>
    /// Only enumeration is offered in this stub, while Revit's EdgeArray also has Size, IsEmpty and
    /// an indexer.
    /// </summary>
    public class EdgeArray : APIObject, IEnumerable
    {
        private readonly List<Edge> edges;
        internal EdgeArray(IEnumerable<Edge> edges) { this.edges = edges.ToList(); }
        public IEnumerator GetEnumerator() => edges.GetEnumerator();
    }

    /// <summary>
    /// This stub's solid carries only edges, while Revit's Solid also has faces, volume and surface
    /// area.
    /// </summary>
    public class Solid : GeometryObject
    {
        public Solid(IEnumerable<Edge> edges) { Edges = new EdgeArray(edges); }
        public EdgeArray Edges { get; }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbolGeometry;
        internal GeometryInstance(Transform transform, GeometryElement symbolGeometry) { Transform = transform; this.symbolGeometry = symbolGeometry; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => symbolGeometry;
    }

    /// <summary>
    /// The class is empty in this stub, unlike Revit's Options, which sets the detail level, view
    /// and reference computation for extracted geometry.
    /// </summary>
    public class Options : APIObject
    {
    }
}
