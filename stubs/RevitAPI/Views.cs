// Stand-in for Autodesk Revit's API: views (3D, sheets, schedules), schedule definitions, graphics overrides, sketch planes, assemblies, groups and direct shapes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates the Revit API's views, schedule definitions, graphic overrides, sketch planes,
    /// assemblies, groups and direct shapes on top of an in-memory Document. Setters that change
    /// state call Document.Record with a lambda that restores the prior value. Names of views are
    /// kept unique by appending a number. Schedules take their schedulable fields from the
    /// parameters of the document's elements and types of the schedule's category.
    /// </summary>
    public enum ViewFamily { ThreeDimensional = 102 }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document doc, string name, ViewFamily family) : base(doc) { SetNameQuiet(name); ViewFamily = family; }
        public ViewFamily ViewFamily { get; }
        internal override ElementType CreateCopy() => new ViewFamilyType(Document, Name, ViewFamily);
    }

    public class OverrideGraphicSettings : APIObject
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) { ProjectionLineColor = other.ProjectionLineColor; SurfaceBackgroundPatternColor = other.SurfaceBackgroundPatternColor; }
        public Color ProjectionLineColor { get; private set; }
        public Color SurfaceBackgroundPatternColor { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { SurfaceBackgroundPatternColor = color; return this; }
    }

    public class SketchPlane : Element
    {
        internal SketchPlane(Document doc) : base(doc) { }
        /// <summary>
        /// The plane argument is ignored and not stored on the new element, unlike Revit, whose
        /// sketch plane keeps the plane it was created from.
        /// </summary>
        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane(document));
    }

    public abstract class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private HashSet<ElementId> isolated;           // temporary isolation (null: none)
        private HashSet<ElementId> hidden = new HashSet<ElementId>();
        private SketchPlane sketchPlane;

        internal View(Document doc, string name) : base(doc) { SetNameQuiet(UniqueName(doc, name)); }

        internal static string UniqueName(Document doc, string name)
        {
            string n = name; int i = 1;
            while (doc.Elements.OfType<View>().Any(v => v.Name == n)) n = name + " " + ++i;
            return n;
        }

        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document.Elements.OfType<View>().Any(v => v != this && v.Name == value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        /// <summary>
        /// Every view type except View3D keeps these fixed values, unlike Revit, where a view's
        /// origin and view direction depend on the view.
        /// </summary>
        public virtual XYZ Origin => XYZ.Zero;
        public virtual XYZ ViewDirection => XYZ.BasisZ;
        public ElementId AssociatedAssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;

        public SketchPlane SketchPlane
        {
            get => sketchPlane;
            set { var o = sketchPlane; sketchPlane = value; Document.Record(() => sketchPlane = o); }
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            overrides.TryGetValue(elementId, out var old);
            overrides[elementId] = new OverrideGraphicSettings(overrideGraphicSettings);
            Document.Record(() => { if (old == null) overrides.Remove(elementId); else overrides[elementId] = old; });
        }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => isolated = new HashSet<ElementId>(elementIds);

        /// <summary>Makes the temporary isolation permanent: every other model element is hidden in the view.</summary>
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            if (isolated == null) return;
            var oldHidden = hidden;
            var oldIsolated = isolated;
            // Only MEP curves and family instances are hidden here; other model element types stay
            // visible, unlike the summary's "every other model element".
            hidden = new HashSet<ElementId>(Document.Elements.Where(e => e is MEPCurve || e is FamilyInstance).Select(e => e.Id).Where(id => !oldIsolated.Contains(id)));
            isolated = null;
            Document.Record(() => { hidden = oldHidden; isolated = oldIsolated; });
        }

        /// <summary>Elements hidden in this view.</summary>
        public ICollection<ElementId> GetHiddenElementIds() => hidden.ToList();
    }

    public class ViewOrientation3D : APIObject
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private ViewOrientation3D orientation;
        internal View3D(Document doc, string name) : base(doc, name)
        {
            var forward = new XYZ(-1, 1, -1).Normalize();
            var up = (XYZ.BasisZ - forward * XYZ.BasisZ.DotProduct(forward)).Normalize();
            orientation = new ViewOrientation3D(XYZ.Zero, up, forward);
            Param(BuiltInParameter.VIEWER_CROP_REGION, ValueKind.Integer, false, 0);
        }

        public bool IsLocked { get; private set; }
        public override XYZ Origin => orientation.EyePosition;
        public override XYZ ViewDirection => orientation.ForwardDirection.Negate();
        public ViewOrientation3D GetOrientation() => orientation;

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            var o = newViewOrientation3D;
            if (Math.Abs(o.UpDirection.Normalize().DotProduct(o.ForwardDirection.Normalize())) > 1e-9 || o.UpDirection.IsZeroLength() || o.ForwardDirection.IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The up direction and the forward direction must be non-zero and perpendicular.");
            if (IsLocked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is locked.");
            var old = orientation;
            orientation = new ViewOrientation3D(o.EyePosition, o.UpDirection.Normalize(), o.ForwardDirection.Normalize());
            Document.Record(() => orientation = old);
        }

        public void SaveOrientationAndLock() { bool o = IsLocked; IsLocked = true; Document.Record(() => IsLocked = o); }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            int n = 1;
            while (document.Elements.OfType<View>().Any(x => x.Name == "3D View " + n)) n++;
            var v = document.AddElement(new View3D(document, "3D View " + n));
            v.SetTypeIdQuiet(viewFamilyTypeId);
            return v;
        }
    }

    public class ViewSection : View { internal ViewSection(Document doc, string name) : base(doc, name) { } }
    public class ViewDrafting : View { internal ViewDrafting(Document doc, string name) : base(doc, name) { } }

    public class ViewSheet : View
    {
        internal ViewSheet(Document doc, string name) : base(doc, name) { }
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            // The title block type id is ignored and no title block is placed on the sheet, unlike
            // Revit, which places a title block of that type when the id is valid.
            var s = document.AddElement(new ViewSheet(document, "Unnamed"));
            return s;
        }
    }

    // ---- schedules ----
    public enum ScheduleFieldType { Instance = 0, Count = 2 }
    public enum ScheduleFilterType { GreaterThan, LessThanOrEqual, Contains, BeginsWith }
    public enum ScheduleHorizontalAlignment { Left }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => other != null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
    }

    public class SchedulableField : APIObject
    {
        private readonly string name;
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) : this(fieldType, parameterId, fieldType == ScheduleFieldType.Count ? "Count" : "") { }
        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name) { FieldType = fieldType; ParameterId = parameterId; this.name = name; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string GetName(Document document) => name != "" ? name : ParameterId.IntegerValue < -1 ? LabelUtils.GetLabelFor((BuiltInParameter)ParameterId.IntegerValue) : document.GetElement(ParameterId)?.Name ?? "";
    }

    public class ScheduleField : APIObject
    {
        internal ScheduleField(ScheduleFieldId id, string heading) { FieldId = id; ColumnHeading = heading; }
        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; }
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; } = ScheduleHorizontalAlignment.Left;
        public double SheetColumnWidth { get; set; } = 1.0 / 12;
        public bool IsHidden { get; set; }
        public string GetName() => ColumnHeading;
    }

    public class ScheduleFilter : APIObject
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) { FieldId = fieldId; FilterType = filterType; Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) { FieldId = fieldId; FilterType = filterType; Value = value; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        internal object Value { get; }
        public string GetStringValue() => Value as string;
    }

    public class ScheduleSortGroupField : APIObject
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; set; }
        public bool ShowHeader { get; set; }
    }

    public class ScheduleDefinition : APIObject
    {
        private readonly List<ScheduleField> fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> filters = new List<ScheduleFilter>();
        private readonly List<ScheduleSortGroupField> sorts = new List<ScheduleSortGroupField>();
        private int nextField;
        internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId) { Schedule = schedule; CategoryId = categoryId; }
        internal ViewSchedule Schedule { get; }
        public ElementId CategoryId { get; }
        public bool IsItemized { get; set; } = true;

        /// <summary>The fields the schedule can show: Count, then the parameters of the elements (and their types) of the schedule's category.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var doc = Schedule.Document;
            var result = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId) };
            var elems = doc.Elements.Where(e => e.Category != null && e.Category.Id == CategoryId && !(e is ElementType) && !(e is Family)).ToList();
            if (Schedule.AssociatedAssemblyInstanceId != ElementId.InvalidElementId && doc.GetElement(Schedule.AssociatedAssemblyInstanceId) is AssemblyInstance a)
                elems = elems.Where(e => a.GetMemberIds().Contains(e.Id)).ToList();
            var types = elems.Select(e => doc.GetElement(e.GetTypeId())).OfType<ElementType>()
                .Concat(doc.Elements.OfType<FamilySymbol>().Where(s => s.Category?.Id == CategoryId)).Distinct().ToList();
            var seen = new HashSet<string>();
            foreach (var p in elems.SelectMany(e => e.Parameters.Cast<Parameter>()).Concat(types.SelectMany(t => t.Parameters.Cast<Parameter>())))
            {
                var d = (InternalDefinition)p.Definition;
                var id = d.BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(d.BuiltInParameter) : doc.ParameterElementFor(d.Name).Id;
                if (seen.Add(d.Name + "|" + id)) result.Add(new SchedulableField(ScheduleFieldType.Instance, id, d.Name));
            }
            return result;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var f = new ScheduleField(new ScheduleFieldId(nextField++), schedulableField.GetName(Schedule.Document));
            fields.Add(f);
            Schedule.Document.Record(() => fields.Remove(f));
            return f;
        }
        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(new SchedulableField(fieldType, ElementId.InvalidElementId));

        public void AddFilter(ScheduleFilter filter)
        {
            if (filter.FieldId == null || fields.All(f => !f.FieldId.Equals(filter.FieldId))) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter's field is not in the schedule.");
            filters.Add(filter);
            Schedule.Document.Record(() => filters.Remove(filter));
        }

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (fields.All(f => !f.FieldId.Equals(sortGroupField.FieldId))) throw new Autodesk.Revit.Exceptions.ArgumentException("The sort field is not in the schedule.");
            sorts.Add(sortGroupField);
            Schedule.Document.Record(() => sorts.Remove(sortGroupField));
        }

        private void Clear<T>(List<T> list) { var old = list.ToList(); list.Clear(); Schedule.Document.Record(() => list.AddRange(old)); }
        public void ClearFields() { Clear(fields); filters.Clear(); sorts.Clear(); }
        public void ClearFilters() => Clear(filters);
        public void ClearSortGroupFields() => Clear(sorts);

        public int GetFieldCount() => fields.Count;
        public ScheduleField GetField(int index) => fields[index];
        public IList<ScheduleFilter> GetFilters() => filters.ToList();
        public IList<ScheduleSortGroupField> GetSortGroupFields() => sorts.ToList();
    }

    public class ViewSchedule : View
    {
        internal ViewSchedule(Document doc, string name, ElementId categoryId) : base(doc, name) { Definition = new ScheduleDefinition(this, categoryId); }
        public ScheduleDefinition Definition { get; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            string cat = Enum.IsDefined(typeof(BuiltInCategory), categoryId.IntegerValue) ? Category.Of((BuiltInCategory)categoryId.IntegerValue).Name : "Multi-Category";
            return document.AddElement(new ViewSchedule(document, cat.TrimEnd('s') + " Schedule", categoryId));
        }
    }

    // ---- assemblies, groups, direct shapes ----
    public class AssemblyType : ElementType
    {
        internal AssemblyType(Document doc, string name) : base(doc) { SetNameQuiet(name); }
        internal override ElementType CreateCopy() => new AssemblyType(Document, Name);
    }

    public class AssemblyInstance : Element
    {
        private readonly List<ElementId> members;
        internal AssemblyInstance(Document doc, IEnumerable<ElementId> members) : base(doc) { this.members = members.ToList(); }
        public ICollection<ElementId> GetMemberIds() => members.ToList();

        /// <summary>
        /// namingCategoryId is ignored. The type name is built from a running count of assembly
        /// types, and the category is copied from the first member.
        /// </summary>
        public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
        {
            int n = document.Elements.OfType<AssemblyType>().Count() + 1;
            var type = document.AddElement(new AssemblyType(document, "Assembly " + n));
            var a = document.AddElement(new AssemblyInstance(document, assemblyMemberIds));
            a.SetTypeIdQuiet(type.Id);
            a.Category = document.GetElement(assemblyMemberIds.First())?.Category;
            return a;
        }
        public override string Name { get => Document.GetElement(GetTypeId())?.Name ?? base.Name; set => Document.GetElement(GetTypeId()).Name = value; }
    }

    public static class AssemblyViewUtils
    {
        public static ViewSchedule CreateSingleCategorySchedule(Document document, ElementId assemblyInstanceId, ElementId scheduleCategoryId)
        {
            if (!(document.GetElement(assemblyInstanceId) is AssemblyInstance)) throw new Autodesk.Revit.Exceptions.ArgumentException("assemblyInstanceId is not an assembly instance.");
            var s = ViewSchedule.CreateSchedule(document, scheduleCategoryId);
            s.AssociatedAssemblyInstanceId = assemblyInstanceId;
            return s;
        }
    }

    public class Group : Element
    {
        private readonly List<ElementId> members;
        internal Group(Document doc, IEnumerable<ElementId> members) : base(doc) { this.members = members.ToList(); }
        public IList<ElementId> GetMemberIds() => members.ToList();
    }

    public class DirectShape : Element
    {
        internal DirectShape(Document doc, ElementId categoryId) : base(doc)
        {
            if (Enum.IsDefined(typeof(BuiltInCategory), categoryId.IntegerValue)) Category = Category.Of((BuiltInCategory)categoryId.IntegerValue);
        }
    }
}
