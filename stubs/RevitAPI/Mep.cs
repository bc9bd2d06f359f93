// Stand-in for Autodesk Revit's API: MEP model (connectors, pipes, pipe types, systems, segments, sizes, materials, levels, routing preferences).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { End = 1, Curve = 2, Physical = 19, PhysicalSurface = 1024, AnyEnd = 129, AllModes = 16777215 }

    public class Connector : APIObject
    {
        private readonly Func<XYZ> origin;
        private readonly Func<XYZ> direction;
        private readonly Func<double> radius;
        private readonly Action<XYZ> moveTo;
        private readonly Func<double> angle;
        private readonly HashSet<Connector> refs = new HashSet<Connector>();

        internal Connector(Element owner, int id, ConnectorType type, Func<XYZ> origin, Func<XYZ> direction, Func<double> radius, Action<XYZ> moveTo = null, Func<double> angle = null, MEPConnectorInfo info = null)
        {
            Owner = owner; Id = id; ConnectorType = type; this.origin = origin; this.direction = direction; this.radius = radius; this.moveTo = moveTo; this.angle = angle; info?.Attach(this); Info = info;
        }

        internal MEPConnectorInfo Info { get; }
        public Element Owner { get; }
        public int Id { get; }
        public ConnectorType ConnectorType { get; }
        public bool IsValidObject => Owner.IsValidObject;
        public double Radius => radius();
        public double Angle => angle?.Invoke() ?? 0.0;
        /// <summary>Only the end connectors of pipes can be moved (moving one moves that end of the pipe).</summary>
        public bool IsMovable => moveTo != null;
        public MEPConnectorInfo GetMEPConnectorInfo() => Info;

        public XYZ Origin
        {
            get => origin();
            set
            {
                if (moveTo == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is not movable.");
                moveTo(value);
            }
        }

        /// <summary>Origin at the connector, BasisZ pointing out of the element along the flow axis.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = direction().Normalize();
                XYZ x = Math.Abs(z.Z) > 0.9 ? XYZ.BasisX.CrossProduct(z).CrossProduct(z).Negate().Normalize() : XYZ.BasisZ.CrossProduct(z).Normalize();
                if (x.IsZeroLength()) x = XYZ.BasisX;
                return new Transform(Origin, x, z.CrossProduct(x), z);
            }
        }

        public ConnectorSet AllRefs => new ConnectorSet(refs.Where(r => r.IsValidObject));
        public bool IsConnected => refs.Any(r => r.IsValidObject);
        public bool IsConnectedTo(Connector other) => refs.Contains(other) && other.IsValidObject;

        public void ConnectTo(Connector other)
        {
            if (other == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (other == this || other.Owner == Owner) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A connector cannot connect to its own element.");
            if (refs.Contains(other)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are already connected.");
            Link(this, other);
            Owner.Document.Record(() => Unlink(this, other));
        }

        public void DisconnectFrom(Connector other)
        {
            if (other == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (!refs.Contains(other)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
            Unlink(this, other);
            Owner.Document.Record(() => Link(this, other));
        }

        internal void DisconnectAll() { foreach (var r in refs.ToList()) DisconnectFrom(r); }

        /// <summary>Hands the connections of one connector to another (connector rebuilt after a type change), without logging.</summary>
        internal static void MoveLinks(Connector from, Connector to)
        {
            foreach (var r in from.refs.ToList()) { Unlink(from, r); if (to != null) Link(to, r); }
        }

        private static void Link(Connector a, Connector b) { a.refs.Add(b); b.refs.Add(a); }
        private static void Unlink(Connector a, Connector b) { a.refs.Remove(b); b.refs.Remove(a); }
        public override string ToString() => "Connector " + Id + " of " + Owner + " at " + Origin;
    }

    /// <summary>
    /// Only enumeration is offered in this stub, while Revit's ConnectorSet also has Size, IsEmpty,
    /// Contains, Insert and Erase.
    /// </summary>
    public class ConnectorSet : APIObject, IEnumerable
    {
        private readonly List<Connector> items;
        public ConnectorSet() { items = new List<Connector>(); }
        internal ConnectorSet(IEnumerable<Connector> items) { this.items = items.ToList(); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>
    /// Only Connectors and Lookup are offered in this stub, while Revit's ConnectorManager also
    /// lists its UnusedConnectors.
    /// </summary>
    public class ConnectorManager : APIObject
    {
        private readonly List<Connector> connectors;
        internal ConnectorManager(Element owner, List<Connector> connectors) { Owner = owner; this.connectors = connectors; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(connectors);
        public Connector Lookup(int index) => connectors.FirstOrDefault(c => c.Id == index);
    }

    public class MEPConnectorInfo : APIObject
    {
        internal MEPConnectorInfo(bool primary, bool secondary) { IsPrimary = primary; IsSecondary = secondary; }
        internal Connector Connector { get; private set; }
        internal void Attach(Connector c) => Connector = c;
        public bool IsPrimary { get; }
        public bool IsSecondary { get; }
    }

    public class MEPFamilyConnectorInfo : MEPConnectorInfo
    {
        private readonly string diameterParameter;
        internal MEPFamilyConnectorInfo(bool primary, bool secondary, string diameterParameter) : base(primary, secondary) { this.diameterParameter = diameterParameter; }

        /// <summary>The ParameterElement of the family parameter the connector's diameter is tied to (only RBS_CONNECTOR_DIAMETER_PARAM is tied).</summary>
        public ElementId GetAssociateFamilyParameterId(ElementId connectorParameterId)
        {
            if (connectorParameterId != new ElementId(BuiltInParameter.RBS_CONNECTOR_DIAMETER_PARAM) || string.IsNullOrEmpty(diameterParameter)) return ElementId.InvalidElementId;
            return Connector.Owner.Document.ParameterElementFor(diameterParameter).Id;
        }
    }

    public class ParameterElement : Element
    {
        private readonly InternalDefinition definition;
        internal ParameterElement(Document doc, string name) : base(doc) { definition = new InternalDefinition(name, BuiltInParameter.INVALID); SetNameQuiet(name); }
        public Definition GetDefinition() => definition;
    }

    public class MEPSize : APIObject
    {
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter; InnerDiameter = innerDiameter; OuterDiameter = outerDiameter; UsedInSizeLists = usedInSizeLists; UsedInSizing = usedInSizing;
        }
        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
        public bool UsedInSizeLists { get; }
        public bool UsedInSizing { get; }
    }

    public class Segment : Element
    {
        private readonly List<MEPSize> sizes = new List<MEPSize>();
        private double roughness;
        private string description = "";
        internal Segment(Document doc) : base(doc) { }
        public ElementId MaterialId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId ScheduleTypeId { get; internal set; } = ElementId.InvalidElementId;
        public double Roughness { get => roughness; set { double o = roughness; roughness = value; Document.Record(() => roughness = o); } }
        public string Description { get => description; set { string o = description; description = value ?? ""; Document.Record(() => description = o); } }
        public ICollection<MEPSize> GetSizes() => sizes.OrderBy(s => s.NominalDiameter).ToList();
        internal void SetSizes(IEnumerable<MEPSize> s) { sizes.Clear(); sizes.AddRange(s); }

        internal MEPSize SizeFor(double nominal) => sizes.FirstOrDefault(s => Math.Abs(s.NominalDiameter - nominal) < 1e-6);
    }

    public class Material : Element
    {
        internal Material(Document doc, string name) : base(doc) { SetNameQuiet(name); }
        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The material name \"" + name + "\" is already in use.");
            return document.AddElement(new Material(document, name)).Id;
        }
        /// <summary>
        /// The copy takes over only MaterialClass and Color in this stub, while Revit's
        /// Material.Duplicate copies all the material's properties, its appearance assets included.
        /// </summary>
        public Material Duplicate(string name) => Document.Elements.OfType<Material>().Any(m => m.Name == name)
            ? throw new Autodesk.Revit.Exceptions.ArgumentException("The material name \"" + name + "\" is already in use.")
            : Document.AddElement(new Material(Document, name) { MaterialClass = MaterialClass, Color = Color });
        public string MaterialClass { get; set; } = "";
        public Color Color { get; set; }
    }

    public class Level : Element
    {
        private double elevation;
        internal Level(Document doc, double elevation) : base(doc) { this.elevation = elevation; }
        public double Elevation { get => elevation; set { double o = elevation; elevation = value; Document.Record(() => elevation = o); } }
    }

    public abstract class MEPSystem : Element
    {
        internal MEPSystem(Document doc) : base(doc) { }
        /// <summary>The connectors of the system's base equipment; the stand-in's systems have none, so null.</summary>
        public ConnectorManager ConnectorManager => null;
    }

    public abstract class MEPCurveType : ElementType
    {
        internal MEPCurveType(Document doc) : base(doc) { RoutingPreferenceManager = new RoutingPreferenceManager(this); }
        public RoutingPreferenceManager RoutingPreferenceManager { get; private set; }
        internal void CopyRoutingFrom(MEPCurveType source) => RoutingPreferenceManager = source.RoutingPreferenceManager.CopyFor(this);
    }

    public abstract class MEPCurve : Element
    {
        internal MEPCurve(Document doc) : base(doc) { }
        public abstract ConnectorManager ConnectorManager { get; }
        public abstract double Diameter { get; set; }
        public Level ReferenceLevel
        {
            get => Document.GetElement(LevelId) as Level;
            set { ElementId old = LevelId; LevelId = value.Id; Document.Record(() => LevelId = old); }
        }
        public abstract MEPSystem MEPSystem { get; }
    }

    /// <summary>Part types, numbered as the add-in reads them from FAMILY_CONTENT_PART_TYPE (Elbow 5, Tee 6, Union 13, spuds 21/22).</summary>
    public enum PartType
    {
        Undefined = -1, Elbow = 5, Tee = 6, Transition = 7, Cross = 8, Cap = 9,
        TapPerpendicular = 10, TapAdjustable = 11, Union = 13, SpudPerpendicular = 21, SpudAdjustable = 22, PipeFlange = 33,
    }

    public class MEPModel : APIObject
    {
        internal MEPModel(ConnectorManager manager) { ConnectorManager = manager; }
        public ConnectorManager ConnectorManager { get; }
    }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(ConnectorManager manager, PartType partType) : base(manager) { PartType = partType; }
        public PartType PartType { get; }
    }

    // ---- routing preferences ----
    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crosses = 3, Transitions = 4, Unions = 5, MechanicalJoints = 6, Caps = 10 }
    public enum PreferredJunctionType { Tee = 0, Tap = 1 }

    public abstract class RoutingCriterionBase : APIObject
    {
        internal abstract RoutingCriterionBase Copy();
        internal abstract bool Accepts(double size);
    }

    public class PrimarySizeCriterion : RoutingCriterionBase
    {
        public PrimarySizeCriterion(double minimumSize, double maximumSize)
        {
            if (minimumSize > maximumSize) throw new Autodesk.Revit.Exceptions.ArgumentException("minimumSize is greater than maximumSize.");
            MinimumSize = minimumSize; MaximumSize = maximumSize;
        }
        public double MinimumSize { get; set; }
        public double MaximumSize { get; set; }
        public static PrimarySizeCriterion All() => new PrimarySizeCriterion(0, double.MaxValue);
        public static PrimarySizeCriterion None() => new PrimarySizeCriterion(0, 0);
        public bool IsEqual(PrimarySizeCriterion other) => other != null && other.MinimumSize == MinimumSize && other.MaximumSize == MaximumSize;
        internal override RoutingCriterionBase Copy() => new PrimarySizeCriterion(MinimumSize, MaximumSize);
        internal override bool Accepts(double size) => size >= MinimumSize - 1e-9 && size <= MaximumSize + 1e-9 && MaximumSize > 0;
    }

    public class RoutingPreferenceRule : APIObject
    {
        private readonly List<RoutingCriterionBase> criteria = new List<RoutingCriterionBase>();
        public RoutingPreferenceRule(ElementId MEPPartId, string description)
        {
            this.MEPPartId = MEPPartId ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("MEPPartId");
            Description = description ?? "";
        }
        public ElementId MEPPartId { get; set; }
        public string Description { get; set; }
        public bool IsValidObject => true;
        public int NumberOfCriteria => criteria.Count;
        public void AddCriterion(RoutingCriterionBase criterion) => criteria.Add(criterion ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("criterion"));
        public RoutingCriterionBase GetCriterion(int index) => index >= 0 && index < criteria.Count ? criteria[index] : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        /// <summary>A rule without criteria applies to every size.</summary>
        internal bool Accepts(double size) => criteria.Count == 0 || criteria.All(c => c.Accepts(size));
        internal RoutingPreferenceRule Copy()
        {
            var r = new RoutingPreferenceRule(MEPPartId, Description);
            foreach (var c in criteria) r.criteria.Add(c.Copy());
            return r;
        }
    }

    public class RoutingPreferenceManager : APIObject
    {
        private readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> groups = new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();
        private PreferredJunctionType junction = PreferredJunctionType.Tee;
        internal RoutingPreferenceManager(MEPCurveType owner) { Owner = owner; }
        internal MEPCurveType Owner { get; }
        private Document Doc => Owner.Document;

        private List<RoutingPreferenceRule> Group(RoutingPreferenceRuleGroupType g)
        {
            if (g == RoutingPreferenceRuleGroupType.Undefined) throw new Autodesk.Revit.Exceptions.ArgumentException("The rule group type is Undefined.");
            if (!groups.TryGetValue(g, out var list)) groups[g] = list = new List<RoutingPreferenceRule>();
            return list;
        }
        internal IEnumerable<RoutingPreferenceRule> Rules(RoutingPreferenceRuleGroupType g) => Group(g);

        public PreferredJunctionType PreferredJunctionType
        {
            get => junction;
            set { var o = junction; junction = value; Doc?.Record(() => junction = o); }
        }

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Group(groupType).Count;

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            var g = Group(groupType);
            if (index < 0 || index >= g.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            return g[index];
        }

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => AddRule(groupType, rule, Group(groupType).Count);

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule, int index)
        {
            var g = Group(groupType);
            if (rule == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("rule");
            if (index < 0 || index > g.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            var part = Doc.GetElement(rule.MEPPartId);
            if (groupType == RoutingPreferenceRuleGroupType.Segments ? !(part is Segment) : !(part is FamilySymbol))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The rule's MEPPartId is not a valid part for group " + groupType + ".");
            g.Insert(index, rule);
            Doc.Record(() => g.Remove(rule));
        }

        public void RemoveRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            var g = Group(groupType);
            if (index < 0 || index >= g.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            var rule = g[index];
            g.RemoveAt(index);
            Doc.Record(() => g.Insert(index, rule));
        }

        /// <summary>The part (segment or fitting symbol) the rules of a group give for a size: the first rule whose criteria accept it.</summary>
        internal Element PartFor(RoutingPreferenceRuleGroupType groupType, double size, Func<Element, bool> accept = null) =>
            Group(groupType).Where(r => r.Accepts(size)).Select(r => Doc.GetElement(r.MEPPartId)).FirstOrDefault(e => e != null && (accept == null || accept(e)));

        internal RoutingPreferenceManager CopyFor(MEPCurveType owner)
        {
            var m = new RoutingPreferenceManager(owner) { junction = junction };
            foreach (var kv in groups) m.groups[kv.Key] = kv.Value.Select(r => r.Copy()).ToList();
            return m;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystemType : ElementType
    {
        internal PipingSystemType(Document doc, string name, string abbreviation) : base(doc)
        {
            SetNameQuiet(name);
            Param("Abbreviation", BuiltInParameter.INVALID, ValueKind.Text, false, abbreviation ?? "");
            Param(BuiltInParameter.ELEM_TYPE_IFC_PREDEFINED_TYPE_DEFINE_BY_TYPE, ValueKind.Text, false, "");
            Param(BuiltInParameter.ALL_MODEL_TYPE_NAME, ValueKind.Text, true, getter: () => Name);
        }
        public string Abbreviation { get => LookupParameter("Abbreviation").AsString(); set => LookupParameter("Abbreviation").Set(value ?? ""); }
        internal override ElementType CreateCopy() => new PipingSystemType(Document, Name, Abbreviation);
    }

    public class PipingSystem : MEPSystem
    {
        internal PipingSystem(Document doc) : base(doc) { }
    }

    public class PipeScheduleType : ElementType
    {
        internal PipeScheduleType(Document doc, string name) : base(doc) { SetNameQuiet(name); }
        internal override ElementType CreateCopy() => new PipeScheduleType(Document, Name);
        public static PipeScheduleType Create(Document document, string name) => document.AddElement(new PipeScheduleType(document, name));
    }

    public class PipeSegment : Segment
    {
        internal PipeSegment(Document doc) : base(doc) { }

        public static PipeSegment Create(Document document, ElementId materialId, ElementId scheduleId, ICollection<MEPSize> sizeSet)
        {
            if (!(document.GetElement(materialId) is Material mat)) throw new Autodesk.Revit.Exceptions.ArgumentException("materialId is not a material.");
            if (!(document.GetElement(scheduleId) is PipeScheduleType sch)) throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a pipe schedule type.");
            if (sizeSet == null || sizeSet.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("sizeSet is empty.");
            if (document.Elements.OfType<PipeSegment>().Any(s => s.MaterialId == materialId && s.ScheduleTypeId == scheduleId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A segment with this material and schedule type already exists.");
            var seg = new PipeSegment(document) { MaterialId = materialId, ScheduleTypeId = scheduleId };
            seg.SetNameQuiet(mat.Name + " - " + sch.Name);
            seg.SetSizes(sizeSet);
            return document.AddElement(seg);
        }
    }

    public class PipeType : MEPCurveType
    {
        internal PipeType(Document doc, string name) : base(doc) { SetNameQuiet(name); Category = Category.Of(BuiltInCategory.OST_PipeCurves); Param(BuiltInParameter.ALL_MODEL_TYPE_NAME, ValueKind.Text, true, getter: () => Name); }
        public override string FamilyName => "Pipe Types";
        internal override ElementType CreateCopy() { var t = new PipeType(Document, Name); t.CopyRoutingFrom(this); return t; }
    }

    public class Pipe : MEPCurve
    {
        private Curve curve;
        private double diameter;
        private ElementId systemTypeId;
        private readonly List<Connector> connectors;

        internal Pipe(Document doc, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ start, XYZ end, double diameter) : base(doc)
        {
            curve = Line.CreateBound(start, end);
            this.systemTypeId = systemTypeId; this.diameter = diameter;
            SetTypeIdQuiet(pipeTypeId); LevelId = levelId;
            Category = Category.Of(BuiltInCategory.OST_PipeCurves);
            Location = new LocationCurve(() => curve, c => SetCurve(c)) { Owner = this };
            connectors = new List<Connector> { EndConnector(0), EndConnector(1) };
            ConnectorManager = new ConnectorManager(this, connectors);

            Param(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, ValueKind.Length, false, getter: () => this.diameter, setter: v => this.diameter = (double)v);
            Param(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, ValueKind.Length, true, getter: () => SegmentSize()?.OuterDiameter ?? this.diameter);
            Param(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM, ValueKind.Length, true, getter: () => SegmentSize()?.InnerDiameter ?? this.diameter);
            Param(BuiltInParameter.CURVE_ELEM_LENGTH, ValueKind.Length, true, getter: () => curve.Length);
            Param(BuiltInParameter.RBS_PIPE_SEGMENT_PARAM, ValueKind.ElementId, true, getter: () => PipeSegment?.Id ?? ElementId.InvalidElementId);
            Param(BuiltInParameter.MATERIAL_ID_PARAM, ValueKind.ElementId, true, getter: () => PipeSegment?.MaterialId ?? ElementId.InvalidElementId);
            Param(BuiltInParameter.RBS_CALCULATED_SIZE, ValueKind.Text, true, getter: () => SizeText(this.diameter));
            Param(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, ValueKind.ElementId, false, getter: () => this.systemTypeId, setter: v => this.systemTypeId = (ElementId)v);
            Param(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM, ValueKind.Text, true, getter: () => (Document.GetElement(this.systemTypeId) as PipingSystemType)?.Abbreviation ?? "");
            Param(BuiltInParameter.ALL_MODEL_MARK, ValueKind.Text, false);
            Param(BuiltInParameter.ALL_MODEL_DESCRIPTION, ValueKind.Text, false);
        }

        private Connector EndConnector(int end) => new Connector(this, end, ConnectorType.End,
            () => curve.GetEndPoint(end),
            () => end == 0 ? ((Line)curve).Direction.Negate() : ((Line)curve).Direction,
            () => diameter / 2,
            p => SetCurve(end == 0 ? Line.CreateBound(p, curve.GetEndPoint(1)) : Line.CreateBound(curve.GetEndPoint(0), p)));

        internal string SizeText(double d) => Parameter.FormatValue(ValueKind.Length, d, Document.DisplayUnitSystem == DisplayUnit.METRIC, Document) + (Document.DisplayUnitSystem == DisplayUnit.METRIC ? " mmø" : "ø");

        private void SetCurve(Curve c)
        {
            if (!(c is Line) || !c.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("A pipe needs a bound line.");
            Curve old = curve;
            curve = c;
            Document.Record(() => curve = old);
        }

        internal override void ApplyTransform(Transform t) => SetCurve(curve.CreateTransformed(t));

        /// <summary>A curve (tap) connector on the pipe's surface at a distance along it, facing the given direction.</summary>
        internal Connector AddCurveConnector(double distanceAlong, XYZ direction)
        {
            double fraction = distanceAlong / curve.Length;
            var dir = direction.Normalize();
            var c = new Connector(this, connectors.Max(x => x.Id) + 1, ConnectorType.Curve, () => curve.Evaluate(fraction, true) + dir * (diameter / 2), () => dir, () => diameter / 2);
            connectors.Add(c);
            Document.Record(() => connectors.Remove(c));
            return c;
        }

        internal Pipe CopyShifted(XYZ offset)
        {
            var copy = new Pipe(Document, systemTypeId, GetTypeId(), LevelId, curve.GetEndPoint(0) + offset, curve.GetEndPoint(1) + offset, diameter);
            foreach (var bip in new[] { BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ALL_MODEL_DESCRIPTION })
                copy.get_Parameter(bip).SetRaw(get_Parameter(bip).AsString());
            return copy;
        }
        internal override void OnDeleted() { foreach (var c in connectors) c.DisconnectAll(); }
        /// <summary>
        /// The solid is only one circular edge at each connector, taps included, with no faces,
        /// while a Revit pipe's geometry is a full cylindrical solid with faces.
        /// </summary>
        internal override GeometryElement GetGeometry() => new GeometryElement(new GeometryObject[] { new Solid(connectors.Select(c => new Edge(Arc.Create(c.Origin, diameter / 2, 0, 2 * Math.PI, c.CoordinateSystem.BasisX, c.CoordinateSystem.BasisY)))) });

        public override ConnectorManager ConnectorManager { get; }
        /// <summary>As in Revit, a pipe is named after its type.</summary>
        public override string Name { get => PipeType?.Name ?? base.Name; set => base.Name = value; }
        public override double Diameter { get => diameter; set => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(value); }
        public override MEPSystem MEPSystem => Document.SystemFor(systemTypeId);

        public PipeType PipeType
        {
            get => Document.GetElement(GetTypeId()) as PipeType;
            set => ChangeTypeId(value.Id);
        }

        public Segment PipeSegment => PipeType?.RoutingPreferenceManager.PartFor(RoutingPreferenceRuleGroupType.Segments, diameter) as Segment;
        private MEPSize SegmentSize() => PipeSegment?.SizeFor(diameter);

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(systemTypeId) is PipingSystemType)) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a piping system type.");
            if (!(document.GetElement(pipeTypeId) is PipeType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("pipeTypeId is not a pipe type.");
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            return document.AddElement(new Pipe(document, systemTypeId, pipeTypeId, levelId, startPoint, endPoint, DefaultDiameter(type)));
        }

        /// <summary>A pipe from a connector to a point; it takes the connector's size and system and is connected to it.</summary>
        public static Pipe Create(Document document, ElementId pipeTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
        {
            if (!(document.GetElement(pipeTypeId) is PipeType)) throw new Autodesk.Revit.Exceptions.ArgumentException("pipeTypeId is not a pipe type.");
            ElementId system = (startConnector.Owner as Pipe)?.systemTypeId
                ?? document.Elements.OfType<Pipe>().FirstOrDefault(p => p.connectors.Any(c => c.IsConnectedTo(startConnector)))?.systemTypeId
                ?? document.Elements.OfType<PipingSystemType>().First().Id;
            var pipe = document.AddElement(new Pipe(document, system, pipeTypeId, levelId, startConnector.Origin, endPoint, startConnector.Radius * 2));
            pipe.connectors[0].ConnectTo(startConnector);
            return pipe;
        }

        /// <summary>A new pipe's size: the smallest size of the segment its type's routing preferences give.</summary>
        private static double DefaultDiameter(PipeType type)
        {
            var seg = type.RoutingPreferenceManager.Rules(RoutingPreferenceRuleGroupType.Segments).Select(r => type.Document.GetElement(r.MEPPartId)).OfType<Segment>().FirstOrDefault();
            var size = seg?.GetSizes().FirstOrDefault();
            if (size == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The pipe type \"" + type.Name + "\" has no segment with sizes in its routing preferences.");
            return size.NominalDiameter;
        }
    }
}
