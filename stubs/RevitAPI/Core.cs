// Stand-in for Autodesk Revit's API: element ids, elements, parameters, categories, locations and the document store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        /// <summary>
        /// Ids are 32-bit only in this stub, while Revit 2024's ElementId also takes a 64-bit value
        /// and exposes it as Value.
        /// </summary>
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) { IntegerValue = (int)category; }
        public ElementId(BuiltInParameter parameter) { IntegerValue = (int)parameter; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public int CompareTo(ElementId other) => IntegerValue.CompareTo(other.IntegerValue);
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class APIObject : IDisposable
    {
        /// <summary>
        /// Always false in this stub, while Revit reports true for objects that cannot be changed.
        /// </summary>
        public virtual bool IsReadOnly => false;
        /// <summary>
        /// Does nothing in this stub, while Revit's Dispose releases the object's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class ElementSet : APIObject, IEnumerable
    {
        /// <summary>
        /// This stub cannot add items, so the set is always empty, while Revit's ElementSet can be
        /// filled with Insert.
        /// </summary>
        private readonly List<Element> items = new List<Element>();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>
    /// Only the members listed exist in this stub, while Revit's enum has many more categories.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_PipeAccessory = -2008055,
    }

    /// <summary>
    /// Only the members listed exist in this stub, while Revit's enum has many more parameters.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MANUFACTURER = -1010108,
        ALL_MODEL_DESCRIPTION = -1010109,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_TYPE_NAME = -1002001,
        TYPE_DESCRIPTION = -1002100,
        CURVE_ELEM_LENGTH = -1004005,
        MATERIAL_ID_PARAM = -1140347,
        FAMILY_CONTENT_PART_TYPE = -1114001,
        OLET_CATEGORY_PARAM = -1114002,
        ELEM_TYPE_IFC_PREDEFINED_TYPE_DEFINE_BY_TYPE = -1133502,
        RBS_PIPE_DIAMETER_PARAM = -1140221,
        RBS_PIPE_OUTER_DIAMETER = -1140220,
        RBS_PIPE_INNER_DIAM_PARAM = -1140219,
        RBS_PIPE_SEGMENT_PARAM = -1140238,
        RBS_CALCULATED_SIZE = -1140240,
        RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM = -1140325,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1140334,
        RBS_CONNECTOR_DIAMETER_PARAM = -1140416,
        RBS_FAMILY_PARAM_INNER_DIAMETER = -1140417,
        ROOM_LEVEL_ID = -1001101,
        VIEWER_CROP_REGION = -1001350,
    }

    public enum StorageType { Integer, Double, String, ElementId }

    /// <summary>The unit system a project is displayed in (Document.DisplayUnitSystem).</summary>
    public enum DisplayUnit { IMPERIAL, METRIC }
    /// <summary>
    /// Imperial is missing in this stub, while Revit's UnitSystem has it.
    /// </summary>
    public enum UnitSystem { Metric }

    public static class LabelUtils
    {
        /// <summary>
        /// The labels are fixed English text in this stub, while Revit gives them in the language
        /// of its user interface.
        /// </summary>
        private static readonly Dictionary<BuiltInParameter, string> labels = new Dictionary<BuiltInParameter, string>
        {
            { BuiltInParameter.ALL_MODEL_MANUFACTURER, "Manufacturer" },
            { BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description" },
            { BuiltInParameter.ALL_MODEL_MARK, "Mark" },
            { BuiltInParameter.ALL_MODEL_TYPE_NAME, "Type Name" },
            { BuiltInParameter.TYPE_DESCRIPTION, "Type Description" },
            { BuiltInParameter.CURVE_ELEM_LENGTH, "Length" },
            { BuiltInParameter.MATERIAL_ID_PARAM, "Material" },
            { BuiltInParameter.FAMILY_CONTENT_PART_TYPE, "Part Type" },
            { BuiltInParameter.OLET_CATEGORY_PARAM, "Olet Category" },
            { BuiltInParameter.ELEM_TYPE_IFC_PREDEFINED_TYPE_DEFINE_BY_TYPE, "Type IFC Predefined Type" },
            { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter" },
            { BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, "Outside Diameter" },
            { BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM, "Inside Diameter" },
            { BuiltInParameter.RBS_PIPE_SEGMENT_PARAM, "Segment" },
            { BuiltInParameter.RBS_CALCULATED_SIZE, "Size" },
            { BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM, "System Abbreviation" },
            { BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type" },
            { BuiltInParameter.RBS_CONNECTOR_DIAMETER_PARAM, "Diameter" },
            { BuiltInParameter.RBS_FAMILY_PARAM_INNER_DIAMETER, "Inner Diameter" },
            { BuiltInParameter.ROOM_LEVEL_ID, "Level" },
            { BuiltInParameter.VIEWER_CROP_REGION, "Crop View" },
        };

        public static string GetLabelFor(BuiltInParameter parameter) =>
            labels.TryGetValue(parameter, out var label) ? label : parameter.ToString();
    }

    public class Category : APIObject
    {
        private static readonly Dictionary<BuiltInCategory, Category> all = new Dictionary<BuiltInCategory, Category>();
        private Category(BuiltInCategory category, string name) { Id = new ElementId(category); Name = name; BuiltInCategory = category; }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }

        internal static Category Of(BuiltInCategory category)
        {
            if (category == BuiltInCategory.INVALID) return null;
            lock (all)
            {
                if (!all.TryGetValue(category, out var c))
                {
                    string name = category == BuiltInCategory.OST_PipeCurves ? "Pipes" : category == BuiltInCategory.OST_PipeFitting ? "Pipe Fittings" : category == BuiltInCategory.OST_PipeAccessory ? "Pipe Accessories" : category.ToString();
                    all[category] = c = new Category(category, name);
                }
                return c;
            }
        }
    }

    public abstract class Definition : APIObject
    {
        public string Name { get; internal set; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter builtIn) { Name = name; BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
        internal bool Matches(Definition d) => ReferenceEquals(d, this) ||
            (d is InternalDefinition i && (BuiltInParameter != BuiltInParameter.INVALID ? i.BuiltInParameter == BuiltInParameter : i.BuiltInParameter == BuiltInParameter.INVALID && i.Name == Name));
    }

    /// <summary>How a value is shown (AsValueString) and stored; the stand-in's small version of Revit's specs.</summary>
    internal enum ValueKind { Text, Integer, Number, Length, Angle, YesNo, ElementId }

    public class Parameter : APIObject
    {
        private object value;
        private readonly Func<object> getter;
        private readonly Action<object> setter;
        private readonly bool readOnly;

        internal Parameter(Element element, InternalDefinition definition, ValueKind kind, bool readOnly, object initial = null, Func<object> getter = null, Action<object> setter = null)
        {
            Element = element; Definition = definition; Kind = kind; this.readOnly = readOnly; value = initial; this.getter = getter; this.setter = setter;
        }

        internal ValueKind Kind { get; }
        public Element Element { get; }
        public Definition Definition { get; }
        public ElementId Id => Element?.Document?.ParameterIdFor(Definition.Name, ((InternalDefinition)Definition).BuiltInParameter) ?? ElementId.InvalidElementId;
        public override bool IsReadOnly => readOnly;

        public StorageType StorageType
        {
            get
            {
                switch (Kind)
                {
                    case ValueKind.Text: return StorageType.String;
                    case ValueKind.Integer: case ValueKind.YesNo: return StorageType.Integer;
                    case ValueKind.ElementId: return StorageType.ElementId;
                    default: return StorageType.Double;
                }
            }
        }

        internal object Raw => getter != null ? getter() : value;
        public bool HasValue => Raw != null;

        public double AsDouble() => Raw is double d ? d : Raw is int i && StorageType == StorageType.Double ? i : 0.0;
        public int AsInteger() => Raw is int i && StorageType == StorageType.Integer ? i : 0;
        public ElementId AsElementId() => Raw as ElementId ?? ElementId.InvalidElementId;
        public string AsString() => StorageType == StorageType.String ? Raw as string : null;

        public string AsValueString()
        {
            object raw = Raw;
            if (raw == null) return StorageType == StorageType.String ? "" : null;
            bool metric = Element?.Document == null || Element.Document.DisplayUnitSystem == DisplayUnit.METRIC;
            return FormatValue(Kind, raw, metric, Element?.Document);
        }

        /// <summary>
        /// This stub formats values by fixed rules (lengths as millimetres to one decimal or inches
        /// to three, angles in degrees), while Revit follows the document's unit settings; for
        /// example, 0.5 ft gives "152.4" in metric here.
        /// </summary>
        internal static string FormatValue(ValueKind kind, object raw, bool metric, Document doc)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (kind)
            {
                case ValueKind.Length:
                    double feet = Convert.ToDouble(raw, inv);
                    return metric ? Math.Round(feet * 304.8, 1).ToString("0.#", inv) : Math.Round(feet * 12, 3).ToString("0.###", inv) + "\"";
                case ValueKind.Angle: return Math.Round(Convert.ToDouble(raw, inv) * 180 / Math.PI, 2).ToString("0.##", inv) + "°";
                case ValueKind.Number: return Convert.ToDouble(raw, inv).ToString("0.######", inv);
                case ValueKind.YesNo: return Convert.ToInt32(raw, inv) != 0 ? "Yes" : "No";
                case ValueKind.Integer: return Convert.ToInt32(raw, inv).ToString(inv);
                case ValueKind.ElementId: return doc?.GetElement((ElementId)raw)?.Name ?? "";
                default: return raw.ToString();
            }
        }

        public bool Set(double newValue) => Assign(StorageType.Double, newValue);
        public bool Set(int newValue) => Assign(StorageType.Integer, newValue);
        public bool Set(string newValue) => Assign(StorageType.String, newValue);

        /// <summary>
        /// This stub needs no open transaction, while Revit throws when a document is changed
        /// outside one.
        /// </summary>
        private bool Assign(StorageType type, object newValue)
        {
            if (readOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter \"" + Definition.Name + "\" is read-only.");
            if (type != StorageType) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The storage type of \"" + Definition.Name + "\" is " + StorageType + ", not " + type + ".");
            SetRaw(newValue);
            return true;
        }

        /// <summary>Writes the value without the read-only check, logging the change for RollBack.</summary>
        internal void SetRaw(object newValue)
        {
            object old = Raw;
            Write(newValue);
            Element?.Document?.Record(() => Write(old));
        }

        private void Write(object v) { if (setter != null) setter(v); else value = v; }
    }

    public class ParameterSet : APIObject, IEnumerable
    {
        private readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> items) { this.items = items.ToList(); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class Element : IDisposable
    {
        private readonly List<Parameter> parameters = new List<Parameter>();
        private string name = "";
        private ElementId typeId = ElementId.InvalidElementId;

        internal Element(Document document) { Document = document; }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public bool IsValidObject => Document != null && Document.Contains(this);
        public virtual Category Category { get; internal set; }
        public virtual Location Location { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;

        public virtual string Name
        {
            get => name;
            set
            {
                string old = name;
                name = value ?? "";
                Document?.Record(() => name = old);
            }
        }
        internal void SetNameQuiet(string value) => name = value ?? "";

        public ElementId GetTypeId() => typeId;

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            if (!(Document.GetElement(typeId) is ElementType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a valid element type.");
            ElementId old = this.typeId;
            this.typeId = typeId;
            OnTypeChanged();
            Document.Record(() => { this.typeId = old; OnTypeChanged(); });
            return Id;
        }
        internal void SetTypeIdQuiet(ElementId id) => typeId = id;
        internal virtual void OnTypeChanged() { }

        public ParameterSet Parameters => new ParameterSet(AllParameters());
        internal virtual IEnumerable<Parameter> AllParameters() => parameters;

        public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.INVALID ? null : AllParameters().FirstOrDefault(p => ((InternalDefinition)p.Definition).BuiltInParameter == parameterId);
        public Parameter get_Parameter(Definition definition) =>
            definition is InternalDefinition d ? AllParameters().FirstOrDefault(p => d.Matches(p.Definition)) : AllParameters().FirstOrDefault(p => p.Definition.Name == definition?.Name);

        /// <summary>
        /// The options are ignored in this stub and a plain element gives null, while Revit builds
        /// the geometry the options ask for.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => GetGeometry();
        internal virtual GeometryElement GetGeometry() => null;

        /// <summary>Adds a parameter of this element (stand-in helper used when building elements).</summary>
        internal Parameter Param(string name, BuiltInParameter bip, ValueKind kind, bool readOnly, object initial = null, Func<object> getter = null, Action<object> setter = null)
        {
            var p = new Parameter(this, new InternalDefinition(name ?? LabelUtils.GetLabelFor(bip), bip), kind, readOnly, initial, getter, setter);
            parameters.Add(p);
            return p;
        }
        internal Parameter Param(BuiltInParameter bip, ValueKind kind, bool readOnly, object initial = null, Func<object> getter = null, Action<object> setter = null) =>
            Param(null, bip, kind, readOnly, initial, getter, setter);

        /// <summary>Called by the document when the element is deleted.</summary>
        internal virtual void OnDeleted() { }
        internal virtual void OnRestored() { }
        /// <summary>True when deleting the given element deletes this one too (a family's symbols, a symbol's instances).</summary>
        internal virtual bool DependsOn(Element other) => false;
        /// <summary>Moves or rotates the element (used by ElementTransformUtils and Location).</summary>
        internal virtual void ApplyTransform(Transform transform) { }

        public void Dispose() { }
        public override string ToString() => GetType().Name + " " + Id + " '" + Name + "'";
    }

    public abstract class ElementType : Element
    {
        internal ElementType(Document document) : base(document) { }
        public virtual string FamilyName => "";

        public ElementType Duplicate(string name)
        {
            if (Document.Elements.OfType<ElementType>().Any(e => e.GetType() == GetType() && e.Name == name && e.FamilyName == FamilyName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            ElementType copy = CreateCopy();
            copy.SetNameQuiet(name);
            return Document.AddElement(copy);
        }
        internal abstract ElementType CreateCopy();
    }

    public abstract class Location : APIObject
    {
        internal Element Owner { get; set; }
        /// <summary>
        /// Always returns true in this stub, while Revit returns false when the element could not
        /// be rotated.
        /// </summary>
        public bool Rotate(Line axis, double angle) { Owner.ApplyTransform(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin)); return true; }
    }

    public class LocationCurve : Location
    {
        private readonly Func<Curve> get;
        private readonly Action<Curve> set;
        internal LocationCurve(Func<Curve> get, Action<Curve> set) { this.get = get; this.set = set; }
        public Curve Curve { get => get(); set => set(value); }
    }

    public class LocationPoint : Location
    {
        private readonly Func<XYZ> get;
        private readonly Action<XYZ> set;
        internal LocationPoint(Func<XYZ> get, Action<XYZ> set) { this.get = get; this.set = set; }
        public XYZ Point { get => get(); set => set(value); }
    }

    public class Reference : APIObject
    {
        internal Reference(ElementId id, XYZ globalPoint) { ElementId = id; GlobalPoint = globalPoint; }
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; internal set; }
    }

    public class Color : APIObject
    {
        /// <summary>
        /// The colour values are dropped in this stub, while Revit's Color keeps them as Red, Green
        /// and Blue.
        /// </summary>
        public Color(byte red, byte green, byte blue) { }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly ICollection<ElementId> added;
        internal DocumentChangedEventArgs(ICollection<ElementId> added)
        { this.added = added; }
        /// <summary>
        /// Only added ids are carried in this stub, while Revit's arguments also give modified and
        /// deleted ids.
        /// </summary>
        public ICollection<ElementId> GetAddedElementIds() => new List<ElementId>(added);
    }
}
