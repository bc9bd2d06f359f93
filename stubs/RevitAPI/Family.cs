// Stand-in for Autodesk Revit's API: families (Family, FamilySymbol, FamilyInstance), family documents (FamilyManager) and family loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This stub's FamilySource has only Family. Revit's enum also has Project, which lets a shared
    /// nested family keep the project's version.
    /// </summary>
    public enum FamilySource { Family }

    /// <summary>
    /// Only OnFamilyFound is declared here. Revit's IFamilyLoadOptions also declares
    /// OnSharedFamilyFound, which Revit calls for shared nested families, so implementations of
    /// this stub need not provide it.
    /// </summary>
    public interface IFamilyLoadOptions
    {
        bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues);
    }

    public class Family : Element
    {
        private Category category;
        private PartType partType;
        private readonly Dictionary<BuiltInParameter, int> familyValues;

        internal Family(Document doc, FamilyDefinition def, string name) : base(doc)
        {
            SetNameQuiet(name);
            category = Category.Of(def.Category);
            partType = def.PartType;
            familyValues = new Dictionary<BuiltInParameter, int>(def.FamilyValues);
            if (def.Category == BuiltInCategory.OST_PipeFitting && !familyValues.ContainsKey(BuiltInParameter.OLET_CATEGORY_PARAM)) familyValues[BuiltInParameter.OLET_CATEGORY_PARAM] = 0;
            ParamDefs = def.Parameters.Select(p => p.Clone()).ToList();
            Connectors = def.Connectors.ToList();
            foreach (var t in def.SizeTables) SizeTables[t.Key] = new FamilySizeTable(t.Value);
            Param(BuiltInParameter.FAMILY_CONTENT_PART_TYPE, ValueKind.Integer, !doc.IsFamilyDocument, getter: () => (int)partType, setter: v => partType = (PartType)(int)v);
            foreach (var bip in familyValues.Keys.ToList())
                Param(bip, ValueKind.Integer, !doc.IsFamilyDocument, getter: () => familyValues[bip], setter: v => familyValues[bip] = (int)v);
        }

        internal List<ParamDef> ParamDefs { get; private set; }
        internal List<ConnectorDef> Connectors { get; private set; }
        internal Dictionary<string, FamilySizeTable> SizeTables { get; } = new Dictionary<string, FamilySizeTable>();
        internal PartType PartType => partType;

        public Category FamilyCategory
        {
            get => category;
            set { var o = category; category = value; Document.Record(() => category = o); }
        }
        /// <summary>As in Revit, a family element itself has no category (see FamilyCategory), so category filters find its instances only.</summary>
        public override Category Category { get => null; internal set { } }
        /// <summary>
        /// The stub reports every family as editable. Revit returns false for families that cannot
        /// be opened for editing.
        /// </summary>
        public bool IsEditable => true;

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));

        internal FamilySizeTable Table(string name) => name != null && SizeTables.TryGetValue(name, out var t) ? t : null;

        /// <summary>The definition as a family file holds it; types from the symbols (project) or the family manager (family document).</summary>
        internal FamilyDefinition ToDefinition()
        {
            if (Document.IsFamilyDocument && Document.OwnerFamily == this) return Document.FamilyManager.ToDefinition();
            var def = BaseDefinition();
            def.Parameters = ParamDefs.Select(p => p.Clone()).ToList();
            foreach (var s in Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this))
                def.Types.Add(new TypeDef { Name = s.Name, Values = ParamDefs.ToDictionary(p => p.Name, p => FamilyFile.ValueToText(p.Kind, s.StoredValue(p.Name), Document)) });
            def.CurrentType = def.Types.FirstOrDefault()?.Name;
            return def;
        }

        internal FamilyDefinition BaseDefinition() => new FamilyDefinition
        {
            Category = category?.BuiltInCategory ?? BuiltInCategory.INVALID,
            PartType = partType,
            FamilyValues = new Dictionary<BuiltInParameter, int>(familyValues),
            Connectors = Connectors.ToList(),
            SizeTables = SizeTables.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.Csv)).ToList(),
        };

        /// <summary>Replaces the family's content by a newer definition (family reload); undone by reloading the old one.</summary>
        internal void Replace(FamilyDefinition def)
        {
            category = Category.Of(def.Category);
            partType = def.PartType;
            foreach (var kv in def.FamilyValues) familyValues[kv.Key] = kv.Value;
            ParamDefs = def.Parameters.Select(p => p.Clone()).ToList();
            Connectors = def.Connectors.ToList();
            SizeTables.Clear();
            foreach (var t in def.SizeTables) SizeTables[t.Key] = new FamilySizeTable(t.Value);
        }
    }

    public class FamilySymbol : ElementType
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private List<Parameter> parameters = new List<Parameter>();
        private bool active;

        internal FamilySymbol(Document doc, Family family, string name) : base(doc)
        {
            Family = family;
            SetNameQuiet(name);
            BuildParameters();
        }

        public Family Family { get; }
        public override string FamilyName => Family.Name;
        public override Category Category { get => Family.FamilyCategory; internal set { } }
        public bool IsActive => active;
        public void Activate() { if (!active) { active = true; Document.Record(() => active = false); } }
        internal override bool DependsOn(Element other) => other == Family;
        internal override IEnumerable<Parameter> AllParameters() => parameters;

        internal object StoredValue(string name) => values.TryGetValue(name, out var v) ? v : null;
        internal void SetStored(string name, object v) => values[name] = v;

        /// <summary>A parameter's value for this type: its formula's result, or the stored value.</summary>
        internal object Value(string name, Func<string, object> instanceValue = null, int depth = 0)
        {
            var def = Family.ParamDefs.FirstOrDefault(p => p.Name == name);
            if (def == null) return null;
            if (instanceValue != null && def.IsInstance && def.Formula == null) return instanceValue(name);
            if (def.Formula == null) return StoredValue(name);
            if (depth > 32) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Circular formula in \"" + name + "\".");
            try
            {
                return Formula.Coerce(Formula.Evaluate(def.Formula, n => Value(n, instanceValue, depth + 1) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No value for \"" + n + "\"."), Family.Table), def.Kind);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return null; }
        }

        internal void BuildParameters()
        {
            parameters = new List<Parameter>();
            foreach (var def in Family.ParamDefs.Where(p => !p.IsInstance))
            {
                var d = def;
                parameters.Add(new Parameter(this, new InternalDefinition(d.Name, d.BuiltIn), d.Kind, d.Formula != null,
                    getter: () => Value(d.Name), setter: v => values[d.Name] = v));
            }
            parameters.Add(new Parameter(this, new InternalDefinition(LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_TYPE_NAME), BuiltInParameter.ALL_MODEL_TYPE_NAME), ValueKind.Text, true, getter: () => Name));
        }

        internal override ElementType CreateCopy()
        {
            var copy = new FamilySymbol(Document, Family, Name);
            foreach (var kv in values) copy.values[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>The symbol's geometry, as the stand-in knows it: a circle at each connector, in family coordinates.</summary>
        internal GeometryElement SymbolGeometry(Func<ConnectorDef, double> radius) =>
            new GeometryElement(new GeometryObject[] { new Solid(Family.Connectors.Select(c =>
            {
                var x = Math.Abs(c.Direction.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(c.Direction).Normalize();
                return new Edge(Arc.Create(c.Origin, radius(c), 0, 2 * Math.PI, x, c.Direction.CrossProduct(x)));
            })) });
        internal override GeometryElement GetGeometry() => SymbolGeometry(c => c.Radius);
    }

    public class Instance : Element
    {
        internal Instance(Document doc) : base(doc) { }
        protected Transform transform = Transform.Identity;
        public Transform GetTransform() => new Transform(transform);
    }

    public class FamilyInstance : Instance
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<Connector> connectors = new List<Connector>();
        private readonly Dictionary<int, (XYZ origin, XYZ direction)> placed = new Dictionary<int, (XYZ, XYZ)>();
        private readonly Dictionary<int, double> radii = new Dictionary<int, double>();
        private List<Parameter> parameters = new List<Parameter>();
        private readonly ConnectorManager manager;

        internal FamilyInstance(Document doc, FamilySymbol symbol, XYZ location, ElementId levelId) : base(doc)
        {
            SetTypeIdQuiet(symbol.Id);
            LevelId = levelId ?? ElementId.InvalidElementId;
            transform = Transform.CreateTranslation(location);
            Location = new LocationPoint(() => transform.Origin, p => SetTransform(Transform.CreateTranslation(p - transform.Origin) * transform)) { Owner = this };
            manager = new ConnectorManager(this, connectors);
            foreach (var def in symbol.Family.ParamDefs.Where(p => p.IsInstance)) values[def.Name] = symbol.StoredValue(def.Name);
            Param(BuiltInParameter.ALL_MODEL_MARK, ValueKind.Text, false);
            Rebuild();
        }

        public FamilySymbol Symbol
        {
            get => Document.GetElement(GetTypeId()) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }
        public override Category Category { get => Symbol?.Family.FamilyCategory; internal set { } }
        /// <summary>As in Revit, an instance is named after its type.</summary>
        public override string Name { get => Symbol?.Name ?? base.Name; set => base.Name = value; }
        public XYZ HandOrientation => transform.BasisX;

        public MEPModel MEPModel
        {
            get
            {
                if (connectors.Count == 0) return null;
                return Category?.BuiltInCategory == BuiltInCategory.OST_PipeFitting ? new MechanicalFitting(manager, Symbol.Family.PartType) : new MEPModel(manager);
            }
        }

        internal override bool DependsOn(Element other) => other == Symbol;
        internal override IEnumerable<Parameter> AllParameters() => base.AllParameters().Concat(parameters);
        internal override void OnDeleted() { foreach (var c in connectors) c.DisconnectAll(); }
        internal override void OnTypeChanged() => Rebuild();
        internal override GeometryElement GetGeometry() => new GeometryElement(new GeometryObject[] { new GeometryInstance(GetTransform(), Symbol.SymbolGeometry(d => LocalRadius(d))) });

        internal void SetTransform(Transform t)
        {
            var old = transform;
            transform = t;
            Document.Record(() => transform = old);
        }
        internal override void ApplyTransform(Transform t) => SetTransform(t * transform);

        private object InstanceValue(string name) => values.TryGetValue(name, out var v) ? v : null;
        private object Value(string name) => Symbol.Value(name, InstanceValue);

        private double LocalRadius(ConnectorDef d)
        {
            if (d.DiameterParameter != "" && Value(d.DiameterParameter) is double dia && dia > 0) return dia / 2;
            return radii.TryGetValue(d.Id, out var r) ? r : d.Radius;
        }

        /// <summary>(Re)builds parameters and connectors from the symbol's family; connections carry over by connector id.</summary>
        private void Rebuild()
        {
            var symbol = Symbol;
            foreach (var def in symbol.Family.ParamDefs.Where(p => p.IsInstance && !values.ContainsKey(p.Name))) values[def.Name] = symbol.StoredValue(def.Name);
            parameters = symbol.Family.ParamDefs.Where(p => p.IsInstance).Select(p =>
                new Parameter(this, new InternalDefinition(p.Name, p.BuiltIn), p.Kind, p.Formula != null, getter: () => Value(p.Name), setter: v => values[p.Name] = v)).ToList();
            parameters.Add(new Parameter(this, new InternalDefinition(LabelUtils.GetLabelFor(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM), BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM), ValueKind.ElementId, true,
                getter: () => ConnectedPipe()?.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId())); // joined to no pipe: no value
            parameters.Add(new Parameter(this, new InternalDefinition(LabelUtils.GetLabelFor(BuiltInParameter.RBS_CALCULATED_SIZE), BuiltInParameter.RBS_CALCULATED_SIZE), ValueKind.Text, true,
                getter: () => string.Join("-", connectors.Select(c => Parameter.FormatValue(ValueKind.Length, c.Radius * 2, Document.DisplayUnitSystem == DisplayUnit.METRIC, Document) + (Document.DisplayUnitSystem == DisplayUnit.METRIC ? " mmø" : "ø")))));

            var old = connectors.ToList();
            connectors.Clear();
            foreach (var def in symbol.Family.Connectors.OrderBy(c => c.Id))
            {
                var d = def;
                var c = new Connector(this, d.Id, ConnectorType.End,
                    () => transform.OfPoint(placed.TryGetValue(d.Id, out var p) ? p.origin : d.Origin),
                    () => transform.OfVector(placed.TryGetValue(d.Id, out var p) ? p.direction : d.Direction),
                    () => LocalRadius(d), null,
                    d.AngleParameter == "" ? (Func<double>)null : () => Value(d.AngleParameter) is double a ? a : 0.0,
                    new MEPFamilyConnectorInfo(d.Primary, d.Secondary, d.DiameterParameter));
                connectors.Add(c);
            }
            foreach (var o in old)
            {
                var n = connectors.FirstOrDefault(c => c.Id == o.Id);
                Connector.MoveLinks(o, n);
            }
        }

        /// <summary>The nearest pipe reached through the connections (a fitting takes its system from it).</summary>
        private Plumbing.Pipe ConnectedPipe()
        {
            var seen = new HashSet<Element> { this };
            var queue = new Queue<Element>(new[] { (Element)this });
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                var cons = e is FamilyInstance fi ? fi.connectors : e is MEPCurve mc ? mc.ConnectorManager.Connectors.Cast<Connector>().ToList() : new List<Connector>();
                foreach (var r in cons.SelectMany(c => c.AllRefs.Cast<Connector>()))
                {
                    if (r.Owner is Plumbing.Pipe p) return p;
                    if (seen.Add(r.Owner)) queue.Enqueue(r.Owner);
                }
            }
            return null;
        }

        /// <summary>Places connector <paramref name="id"/> at a world position and direction, with a size (fitting placement).</summary>
        internal void PlaceConnector(int id, XYZ origin, XYZ direction, double radius)
        {
            var inv = transform.Inverse;
            placed[id] = (inv.OfPoint(origin), inv.OfVector(direction).Normalize());
            radii[id] = radius;
            var def = Symbol.Family.Connectors.First(c => c.Id == id);
            var p = def.DiameterParameter != "" ? parameters.FirstOrDefault(x => x.Definition.Name == def.DiameterParameter && !x.IsReadOnly) : null;
            p?.SetRaw(radius * 2);
        }

        internal Connector ConnectorById(int id) => connectors.First(c => c.Id == id);

        internal FamilyInstance CopyShifted(XYZ offset)
        {
            var copy = new FamilyInstance(Document, Symbol, XYZ.Zero, LevelId);
            copy.transform = Transform.CreateTranslation(offset) * transform;
            foreach (var kv in values) copy.values[kv.Key] = kv.Value;
            foreach (var kv in placed) copy.placed[kv.Key] = kv.Value;
            foreach (var kv in radii) copy.radii[kv.Key] = kv.Value;
            copy.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).SetRaw(get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
            return copy;
        }
    }

    // ---------------- family documents ----------------

    public class FamilyParameter : APIObject
    {
        internal FamilyParameter(FamilyManager manager, ParamDef def) { Manager = manager; Def = def; definition = new InternalDefinition(def.Name, def.BuiltIn); }
        private readonly InternalDefinition definition;
        internal FamilyManager Manager { get; }
        internal ParamDef Def { get; }
        public Definition Definition { get { definition.Name = Def.Name; return definition; } }
        public bool IsInstance => Def.IsInstance;
        public override bool IsReadOnly => false;
        public string Formula => Def.Formula;
        /// <summary>
        /// The stub always returns true. Revit reports false for family parameters that cannot take
        /// a formula.
        /// </summary>
        public bool CanAssignFormula => true;
        public StorageType StorageType => new Parameter(null, definition, Def.Kind, false).StorageType;
    }

    public class FamilyParameterSet : APIObject, IEnumerable
    {
        private readonly List<FamilyParameter> items;
        internal FamilyParameterSet(IEnumerable<FamilyParameter> items) { this.items = items.ToList(); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class FamilyType : APIObject
    {
        internal FamilyType(FamilyManager manager, string name) { Manager = manager; Name = name; }
        internal FamilyManager Manager { get; }
        internal Dictionary<FamilyParameter, object> Values { get; } = new Dictionary<FamilyParameter, object>();
        public string Name { get; internal set; }

        internal object Value(FamilyParameter p, int depth = 0)
        {
            if (p.Formula == null) return Values.TryGetValue(p, out var v) ? v : null;
            if (depth > 32) return null;
            try
            {
                return DB.Formula.Coerce(DB.Formula.Evaluate(p.Formula, n =>
                {
                    var q = Manager.get_Parameter(n) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown parameter \"" + n + "\".");
                    return Value(q, depth + 1) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No value for \"" + n + "\".");
                }, Manager.Document.OwnerFamily.Table), p.Def.Kind);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return null; }
        }

        public string AsString(FamilyParameter p) => p.StorageType == StorageType.String ? Value(p) as string : null;
    }

    public class FamilyTypeSet : APIObject, IEnumerable
    {
        private readonly List<FamilyType> items;
        internal FamilyTypeSet(IEnumerable<FamilyType> items) { this.items = items.ToList(); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class FamilyManager : APIObject
    {
        private readonly List<FamilyParameter> parameters = new List<FamilyParameter>();
        private readonly List<FamilyType> types = new List<FamilyType>();
        private FamilyType current;

        internal FamilyManager(Document document) { Document = document; }
        internal Document Document { get; }

        internal void Load(FamilyDefinition def)
        {
            foreach (var p in def.Parameters) parameters.Add(new FamilyParameter(this, p.Clone()));
            foreach (var t in def.Types)
            {
                var ft = new FamilyType(this, t.Name);
                foreach (var p in parameters)
                    if (t.Values.TryGetValue(p.Def.Name, out var text)) ft.Values[p] = FamilyFile.TextToValue(p.Def.Kind, text, Document);
                types.Add(ft);
            }
            current = types.FirstOrDefault(t => t.Name == def.CurrentType) ?? types.FirstOrDefault();
        }

        internal FamilyDefinition ToDefinition()
        {
            var def = Document.OwnerFamily.BaseDefinition();
            def.Parameters = parameters.Select(p => p.Def.Clone()).ToList();
            def.Types = types.Select(t => new TypeDef
            {
                Name = t.Name,
                Values = parameters.Where(p => t.Values.ContainsKey(p)).ToDictionary(p => p.Def.Name, p => FamilyFile.ValueToText(p.Def.Kind, t.Values[p], Document)),
            }).ToList();
            def.CurrentType = current?.Name;
            return def;
        }

        private void Log(Action undo) => Document.Record(undo);

        public FamilyParameterSet Parameters => new FamilyParameterSet(parameters);

        /// <summary>
        /// Both AddParameter overloads ignore groupTypeId, so the new parameter belongs to no
        /// parameter group. Revit places it in the given group.
        /// </summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance) =>
            Add(new ParamDef { Name = parameterName, Kind = SpecTypeId.KindOf(specTypeId), IsInstance = isInstance });

        /// <summary>Adds a shared parameter (from a shared parameter file's definition).</summary>
        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance) =>
            Add(new ParamDef { Name = familyDefinition.Name, Kind = SpecTypeId.KindOf(familyDefinition.GetDataType()), IsInstance = isInstance, Description = familyDefinition.Description ?? "" });

        /// <summary>
        /// For a shared parameter, the ParamDef built here keeps only the definition's name, data
        /// type and description. It gets no shared-parameter GUID, whereas Revit ties the family
        /// parameter to its shared definition by GUID.
        /// </summary>
        private FamilyParameter Add(ParamDef def)
        {
            if (string.IsNullOrWhiteSpace(def.Name) || parameters.Any(p => p.Def.Name == def.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name \"" + def.Name + "\" is empty or already in use.");
            var p = new FamilyParameter(this, def);
            parameters.Add(p);
            Log(() => parameters.Remove(p));
            return p;
        }
        public FamilyTypeSet Types => new FamilyTypeSet(types);

        public FamilyType CurrentType
        {
            get => current;
            set
            {
                if (value == null || !types.Contains(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a type of this family.");
                var old = current; current = value; Log(() => current = old);
            }
        }

        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Def.Name == name);
        public FamilyParameter get_Parameter(BuiltInParameter builtInParameter) => parameters.FirstOrDefault(p => p.Def.BuiltIn == builtInParameter && builtInParameter != BuiltInParameter.INVALID);

        private FamilyType RequireCurrent() => current ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");

        private void SetValue(FamilyParameter p, object value, StorageType type)
        {
            if (p == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("familyParameter");
            if (p.Formula != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter \"" + p.Def.Name + "\" is determined by a formula.");
            if (p.StorageType != type) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter \"" + p.Def.Name + "\" stores " + p.StorageType + ", not " + type + ".");
            var t = RequireCurrent();
            bool had = t.Values.TryGetValue(p, out var old);
            t.Values[p] = value;
            Log(() => { if (had) t.Values[p] = old; else t.Values.Remove(p); });
        }

        public void Set(FamilyParameter familyParameter, double value) => SetValue(familyParameter, value, StorageType.Double);
        public void Set(FamilyParameter familyParameter, string value) => SetValue(familyParameter, value, StorageType.String);
        public void Set(FamilyParameter familyParameter, ElementId value) => SetValue(familyParameter, value, StorageType.ElementId);

        /// <summary>Sets (or, with null or "", clears) a formula; it must parse and may name only parameters of this family.</summary>
        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            if (familyParameter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("familyParameter");
            string f = string.IsNullOrEmpty(formula) ? null : formula;
            if (f != null)
            {
                foreach (var n in Formula.Names(f))
                {
                    if (get_Parameter(n) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The formula names an unknown parameter \"" + n + "\".");
                    if (n == familyParameter.Def.Name) throw new Autodesk.Revit.Exceptions.ArgumentException("A formula cannot refer to its own parameter.");
                    if (!familyParameter.IsInstance && get_Parameter(n).IsInstance) throw new Autodesk.Revit.Exceptions.ArgumentException("A type parameter's formula cannot use the instance parameter \"" + n + "\".");
                }
            }
            var old = familyParameter.Def.Formula;
            familyParameter.Def.Formula = f;
            Log(() => familyParameter.Def.Formula = old);
        }

        public void SetDescription(FamilyParameter familyParameter, string description)
        {
            var old = familyParameter.Def.Description;
            familyParameter.Def.Description = description ?? "";
            Log(() => familyParameter.Def.Description = old);
        }

        public FamilyType NewType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName) || types.Any(t => t.Name == typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name \"" + typeName + "\" is empty or already in use.");
            var t = new FamilyType(this, typeName);
            if (current != null) foreach (var kv in current.Values) t.Values[kv.Key] = kv.Value;
            var old = current;
            types.Add(t);
            current = t;
            Log(() => { types.Remove(t); current = old; });
            return t;
        }

        public void RenameCurrentType(string typeName)
        {
            var t = RequireCurrent();
            if (string.IsNullOrWhiteSpace(typeName) || types.Any(x => x != t && x.Name == typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name \"" + typeName + "\" is empty or already in use.");
            var old = t.Name; t.Name = typeName; Log(() => t.Name = old);
        }

        public void RenameParameter(FamilyParameter familyParameter, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || parameters.Any(p => p != familyParameter && p.Def.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name \"" + name + "\" is empty or already in use.");
            if (familyParameter.Def.BuiltIn != BuiltInParameter.INVALID) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A built-in parameter cannot be renamed.");
            var old = familyParameter.Def.Name; familyParameter.Def.Name = name; Log(() => familyParameter.Def.Name = old);
        }

        public void RemoveParameter(FamilyParameter familyParameter)
        {
            if (familyParameter.Def.BuiltIn != BuiltInParameter.INVALID) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A built-in parameter cannot be removed.");
            int i = parameters.IndexOf(familyParameter);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not in this family.");
            if (parameters.Any(p => p.Formula != null && Formula.Names(p.Formula).Contains(familyParameter.Def.Name)))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is used in a formula.");
            parameters.RemoveAt(i);
            var saved = types.Where(t => t.Values.ContainsKey(familyParameter)).ToDictionary(t => t, t => t.Values[familyParameter]);
            foreach (var t in saved.Keys) t.Values.Remove(familyParameter);
            Log(() => { parameters.Insert(i, familyParameter); foreach (var kv in saved) kv.Key.Values[familyParameter] = kv.Value; });
        }
    }

    /// <summary>Loading a family definition into a project (a Family and one FamilySymbol per type), or reloading it.</summary>
    internal static class FamilyLoader
    {
        public static Family Load(Document doc, FamilyDefinition def, string name, IFamilyLoadOptions options)
        {
            var existing = doc.Elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (existing == null)
            {
                var family = doc.AddElement(new Family(doc, def, name));
                foreach (var t in def.Types) AddSymbol(doc, family, t);
                return family;
            }
            bool inUse = doc.Elements.OfType<FamilyInstance>().Any(i => i.Symbol.Family == existing);
            if (options == null || !options.OnFamilyFound(inUse, out bool overwrite)) return null;
            var oldDef = existing.ToDefinition();
            Reload(existing, def, overwrite);
            doc.Record(() => Reload(existing, oldDef, true));
            return existing;
        }

        private static void AddSymbol(Document doc, Family family, TypeDef t)
        {
            var s = new FamilySymbol(doc, family, t.Name);
            Fill(s, family, t, true);
            doc.AddElement(s);
        }

        private static void Fill(FamilySymbol s, Family family, TypeDef t, bool overwrite)
        {
            foreach (var p in family.ParamDefs)
                if (t.Values.TryGetValue(p.Name, out var text) && (overwrite || s.StoredValue(p.Name) == null))
                    s.SetStored(p.Name, FamilyFile.TextToValue(p.Kind, text, s.Document));
        }

        private static void Reload(Family family, FamilyDefinition def, bool overwrite)
        {
            var doc = family.Document;
            family.Replace(def);
            var symbols = doc.Elements.OfType<FamilySymbol>().Where(s => s.Family == family).ToList();
            foreach (var t in def.Types)
            {
                var s = symbols.FirstOrDefault(x => x.Name == t.Name);
                if (s == null) AddSymbol(doc, family, t);
                else Fill(s, family, t, overwrite);
            }
            foreach (var s in doc.Elements.OfType<FamilySymbol>().Where(s => s.Family == family)) s.BuildParameters();
            foreach (var i in doc.Elements.OfType<FamilyInstance>().Where(i => i.Symbol.Family == family)) i.OnTypeChanged();
        }
    }
}
