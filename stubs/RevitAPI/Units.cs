// Stand-in for Autodesk Revit's API: type ids for specs, units and parameter groups (ForgeTypeId), and shared parameter files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => !(other is null) && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId General => new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }

    /// <summary>
    /// Only eight specs are defined here, and KindOf throws for any other, whereas Revit's
    /// SpecTypeId has many more, such as Area and Volume.
    /// </summary>
    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Angle => new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec:number-2.0.0");
        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId Url => new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        }
        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }
        public static class Int
        {
            public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }
        public static class Reference
        {
            public static ForgeTypeId Material => new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
        }

        internal static ValueKind KindOf(ForgeTypeId spec)
        {
            if (spec == Length) return ValueKind.Length;
            if (spec == Angle) return ValueKind.Angle;
            if (spec == Number) return ValueKind.Number;
            if (spec == Boolean.YesNo) return ValueKind.YesNo;
            if (spec == Int.Integer) return ValueKind.Integer;
            if (spec == Reference.Material) return ValueKind.ElementId;
            if (spec == String.Text || spec == String.Url) return ValueKind.Text;
            throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in does not know the spec \"" + spec + "\".");
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Inches => new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Degrees => new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId General => new ForgeTypeId("autodesk.unit.unit:general-1.0.1");

        internal static ForgeTypeId FromCsvUnits(string units)
        {
            switch (units)
            {
                case "millimeters": return Millimeters;
                case "centimeters": return Centimeters;
                case "meters": return Meters;
                case "inches": return Inches;
                case "feet": return Feet;
                case "degrees": return Degrees;
                default: return General;
            }
        }
    }

    // ---- shared parameter files (Revit's own text format: *META / *GROUP / *PARAM tables, TAB separated) ----

    public class ExternalDefinition : Definition
    {
        /// <summary>
        /// The GUID is parsed from the file but not kept, so this stub has no GUID property, unlike
        /// Revit's ExternalDefinition, which exposes it along with OwnerGroup and Visible.
        /// </summary>
        internal ExternalDefinition(string name, Guid guid, ForgeTypeId spec, string description)
        { Name = name; Spec = spec; Description = description; }
        public string Description { get; }
        internal ForgeTypeId Spec { get; }
        public ForgeTypeId GetDataType() => Spec;
    }

    public class Definitions : APIObject, IEnumerable
    {
        private readonly List<ExternalDefinition> items = new List<ExternalDefinition>();
        internal void Add(ExternalDefinition d) => items.Add(d);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class DefinitionGroup : APIObject
    {
        /// <summary>
        /// The group name is ignored here, whereas Revit's DefinitionGroup exposes it as Name.
        /// </summary>
        internal DefinitionGroup(string name) { }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class DefinitionGroups : APIObject, IEnumerable
    {
        private readonly List<DefinitionGroup> items = new List<DefinitionGroup>();
        internal void Add(DefinitionGroup g) => items.Add(g);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class DefinitionFile : APIObject
    {
        private DefinitionFile() { }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        private static readonly Dictionary<string, ForgeTypeId> DataTypes = new Dictionary<string, ForgeTypeId>(StringComparer.OrdinalIgnoreCase)
        {
            { "TEXT", SpecTypeId.String.Text }, { "URL", SpecTypeId.String.Url }, { "YESNO", SpecTypeId.Boolean.YesNo },
            { "INTEGER", SpecTypeId.Int.Integer }, { "NUMBER", SpecTypeId.Number }, { "LENGTH", SpecTypeId.Length },
            { "ANGLE", SpecTypeId.Angle }, { "MATERIAL", SpecTypeId.Reference.Material },
        };

        /// <summary>Reads a shared parameter file; a malformed file gives null, as Revit's OpenSharedParameterFile does.</summary>
        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile();
            var groups = new Dictionary<string, DefinitionGroup>();
            string[] paramHeader = null;
            try
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var f = line.Split('\t');
                    if (f[0] == "*PARAM") paramHeader = f;
                    else if (f[0] == "GROUP") { var g = new DefinitionGroup(f[2]); groups[f[1]] = g; file.Groups.Add(g); }
                    else if (f[0] == "PARAM")
                    {
                        Func<string, string> col = n => { int i = Array.IndexOf(paramHeader, n); return i >= 0 && i < f.Length ? f[i] : ""; };
                        var g = groups[col("GROUP")];
                        // A DATATYPE outside the eight listed, such as AREA or VOLUME, becomes
                        // text in this stub, whereas Revit gives the parameter its own spec.
                        var spec = DataTypes.TryGetValue(col("DATATYPE"), out var s) ? s : SpecTypeId.String.Text;
                        g.Definitions.Add(new ExternalDefinition(col("NAME"), Guid.Parse(col("GUID")), spec, col("DESCRIPTION")));
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is ArgumentNullException || e is IndexOutOfRangeException || e is NullReferenceException)
            {
                return null;
            }
            return file;
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>Present so that the namespace exists (the add-in imports it).</summary>
    public enum DuctSystemType { }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>Present so that the namespace exists (the add-in imports it).</summary>
    public enum ElectricalSystemType { }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Present so that the namespace exists (the add-in imports it).</summary>
    public enum AccessLevel { }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>Present so that the namespace exists (the add-in imports it).</summary>
    public enum StairsRunJustification { }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>Present so that the namespace exists (the add-in imports it).</summary>
    public class IdlingEventArgs : System.EventArgs { }
}
