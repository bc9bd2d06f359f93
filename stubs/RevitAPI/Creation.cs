// Stand-in for Autodesk Revit's API: element creation (Autodesk.Revit.Creation) — family instances and pipe fittings chosen by routing preferences.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0 }
}

namespace Autodesk.Revit.Creation
{
    public class ItemFactoryBase
    {
        internal ItemFactoryBase(DB.Document document) { Doc = document; }
        internal DB.Document Doc { get; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            NewFamilyInstance(location, symbol, Doc.Elements.OfType<Level>().OrderBy(l => l.Elevation).FirstOrDefault(), structuralType);

        /// <summary>
        /// Revit throws when an element is created while no transaction is open. This stub adds the
        /// instance without checking for a transaction.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (symbol.Document != Doc) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not in this document.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            return Doc.AddElement(new FamilyInstance(Doc, symbol, location, level?.Id));
        }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document) { }

        private static readonly PartType[] TapParts = { PartType.TapPerpendicular, PartType.TapAdjustable, PartType.SpudPerpendicular, PartType.SpudAdjustable };

        /// <summary>The symbol the routing preferences of the pipe type give for this junction and size.</summary>
        private FamilySymbol RoutedSymbol(string what, RoutingPreferenceRuleGroupType group, Func<PartType, bool> accept, params Connector[] connectors)
        {
            if (!Doc.HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert " + what + ": modification outside a transaction.");
            // Revit's NewElbowFitting, NewTeeFitting and the other fitting methods also work on
            // ducts and conduits. Here, every fitting made through RoutedSymbol needs a Pipe among
            // the connectors.
            var owner = connectors.Select(c => c.Owner).OfType<Pipe>().FirstOrDefault()
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert " + what + ": no pipe among the connectors.");
            var type = owner.PipeType ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert " + what + ": the pipe has no type.");
            double size = connectors.First(c => c.Owner == owner).Radius * 2;
            var symbol = type.RoutingPreferenceManager.PartFor(group, size, e => e is FamilySymbol s && accept(s.Family.PartType)) as FamilySymbol
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert " + what + ": the routing preferences of \"" + type.Name + "\" give no " + group + " part for this size.");
            symbol.Activate();
            return symbol;
        }

        private static Line Axis(Connector c) => (Line)((LocationCurve)c.Owner.Location).Curve;

        /// <summary>The end of the connector's pipe that is not at the connector.</summary>
        private static XYZ FarEnd(Connector c)
        {
            if (!(c.Owner is Pipe p)) return c.Origin - c.CoordinateSystem.BasisZ;
            var line = Axis(c);
            var a = line.GetEndPoint(0); var b = line.GetEndPoint(1);
            return a.DistanceTo(c.Origin) > b.DistanceTo(c.Origin) ? a : b;
        }

        /// <summary>The midpoint of the shortest segment between two lines; null when they are parallel.</summary>
        private static XYZ Meet(XYZ p1, XYZ d1, XYZ p2, XYZ d2)
        {
            var n = d1.CrossProduct(d2);
            double nn = n.DotProduct(n);
            if (nn < 1e-12) return null;
            var w = p2 - p1;
            double t1 = w.CrossProduct(d2).DotProduct(n) / nn;
            double t2 = w.CrossProduct(d1).DotProduct(n) / nn;
            return ((p1 + d1 * t1) + (p2 + d2 * t2)) / 2;
        }

        /// <summary>
        /// Places a fitting at <paramref name="center"/>: each arm i puts the fitting's i-th connector (by id) on the direction towards
        /// the arm's pipe, at the distance the family gives that connector from its origin; the pipe end is moved there and connected.
        /// The fitting takes the place of any direct connection between the ends.
        /// </summary>
        private FamilyInstance Place(FamilySymbol symbol, XYZ center, IList<(Connector pipeEnd, XYZ dir)> arms, Level level)
        {
            var defs = symbol.Family.Connectors.OrderBy(c => c.Id).ToList();
            if (defs.Count < arms.Count) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family \"" + symbol.Family.Name + "\" has " + defs.Count + " connectors; " + arms.Count + " are needed.");
            foreach (var a in arms) foreach (var b in arms) if (a.pipeEnd != b.pipeEnd && a.pipeEnd.IsConnectedTo(b.pipeEnd)) a.pipeEnd.DisconnectFrom(b.pipeEnd);
            var fi = Doc.AddElement(new FamilyInstance(Doc, symbol, center, level?.Id));
            XYZ x = arms[0].dir.Normalize();
            XYZ z = arms.Skip(1).Select(a => x.CrossProduct(a.dir)).FirstOrDefault(v => !v.IsZeroLength())?.Normalize()
                ?? (Math.Abs(x.Z) < 0.9 ? x.CrossProduct(XYZ.BasisZ).CrossProduct(x).Normalize() : XYZ.BasisY.CrossProduct(x).Normalize());
            fi.SetTransform(new Transform(center, x, z.CrossProduct(x), z));
            for (int i = 0; i < arms.Count; i++)
            {
                var (end, dir) = arms[i];
                var d = dir.Normalize();
                var origin = center + d * defs[i].Origin.GetLength();
                fi.PlaceConnector(defs[i].Id, origin, d, end.Radius);
                if (end.IsMovable && !end.Origin.IsAlmostEqualTo(origin)) end.Origin = origin;
                fi.ConnectorById(defs[i].Id).ConnectTo(end);
            }
            var angle = defs.Take(arms.Count).Select(c => c.AngleParameter).FirstOrDefault(a => a != "");
            if (angle != null && arms.Count == 2)
                fi.LookupParameter(angle)?.Let(p => { if (!p.IsReadOnly) p.SetRaw(Math.PI - arms[0].dir.AngleTo(arms[1].dir)); });
            return fi;
        }

        private static Level LevelOf(Connector c) => (c.Owner as MEPCurve)?.ReferenceLevel;

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            var symbol = RoutedSymbol("elbow", RoutingPreferenceRuleGroupType.Elbows, p => p == PartType.Elbow || p == PartType.Undefined, connector1, connector2);
            var d1 = connector1.CoordinateSystem.BasisZ; var d2 = connector2.CoordinateSystem.BasisZ;
            var center = Meet(connector1.Origin, d1, connector2.Origin, d2)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert elbow: the pipes are parallel.");
            return Place(symbol, center, new[] { (connector1, FarEnd(connector1) - center), (connector2, FarEnd(connector2) - center) }, LevelOf(connector1));
        }

        /// <summary>A tee: connector1 and connector2 are the ends of the run, connector3 the branch.</summary>
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3)
        {
            var symbol = RoutedSymbol("tee", RoutingPreferenceRuleGroupType.Junctions, p => !TapParts.Contains(p), connector1, connector2, connector3);
            var run = (connector2.Origin - connector1.Origin);
            if (run.IsZeroLength()) run = connector1.CoordinateSystem.BasisZ;
            var center = Meet(connector1.Origin, run.Normalize(), connector3.Origin, connector3.CoordinateSystem.BasisZ)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert tee: the branch is parallel to the run.");
            return Place(symbol, center, new[] { (connector1, FarEnd(connector1) - center), (connector2, FarEnd(connector2) - center), (connector3, FarEnd(connector3) - center) }, LevelOf(connector1));
        }

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) =>
            Inline("union", RoutingPreferenceRuleGroupType.Unions, p => p == PartType.Union || p == PartType.PipeFlange || p == PartType.Undefined, connector1, connector2);

        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) =>
            Inline("transition", RoutingPreferenceRuleGroupType.Transitions, p => p == PartType.Transition || p == PartType.Undefined, connector1, connector2);

        /// <summary>A fitting between two ends on one line (union, transition), centred between them.</summary>
        private FamilyInstance Inline(string what, RoutingPreferenceRuleGroupType group, Func<PartType, bool> accept, Connector c1, Connector c2)
        {
            var symbol = RoutedSymbol(what, group, accept, c1, c2);
            var center = (c1.Origin + c2.Origin) / 2;
            var d1 = FarEnd(c1) - center; var d2 = FarEnd(c2) - center;
            if (d1.Normalize().DotProduct(d2.Normalize()) > -0.999) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert " + what + ": the pipes are not in line.");
            return Place(symbol, center, new[] { (c1, d1), (c2, d2) }, LevelOf(c1));
        }

        /// <summary>A tap on <paramref name="curve"/> for the branch ending at <paramref name="connector"/>; the main pipe gets a curve connector there.</summary>
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            // Revit's NewTakeoffFitting also accepts a duct as the main curve. This stub accepts
            // only pipes.
            if (!(curve is Pipe main)) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not a pipe.");
            var symbol = RoutedSymbol("takeoff", RoutingPreferenceRuleGroupType.Junctions, p => TapParts.Contains(p), main.ConnectorManager.Lookup(0), connector);
            var axis = (Line)((LocationCurve)main.Location).Curve;
            var onAxis = Meet(axis.Origin, axis.Direction, connector.Origin, connector.CoordinateSystem.BasisZ) ?? axis.Project(connector.Origin).XYZPoint;
            var hit = axis.Project(onAxis);
            var branch = (FarEnd(connector) - hit.XYZPoint).Normalize();
            var tap = main.AddCurveConnector(hit.Parameter, branch);
            var defs = symbol.Family.Connectors.OrderBy(c => c.Id).ToList();
            if (defs.Count < 2) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The takeoff family needs two connectors.");
            var fi = Doc.AddElement(new FamilyInstance(Doc, symbol, tap.Origin, main.LevelId));
            var x = branch; var z = axis.Direction.CrossProduct(x).Normalize();
            fi.SetTransform(new Transform(tap.Origin, x, z.CrossProduct(x), z));
            fi.PlaceConnector(defs[0].Id, tap.Origin, branch.Negate(), main.Diameter / 2);
            var outer = tap.Origin + branch * defs[1].Origin.DistanceTo(defs[0].Origin);
            fi.PlaceConnector(defs[1].Id, outer, branch, connector.Radius);
            fi.ConnectorById(defs[0].Id).ConnectTo(tap);
            if (connector.IsMovable && !connector.Origin.IsAlmostEqualTo(outer)) connector.Origin = outer;
            fi.ConnectorById(defs[1].Id).ConnectTo(connector);
            return fi;
        }
    }

    internal static class Extensions
    {
        public static void Let<T>(this T value, Action<T> action) => action(value);
    }
}
