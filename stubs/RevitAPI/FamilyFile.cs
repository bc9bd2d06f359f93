// Stand-in for Autodesk Revit's API: the stand-in's own plain-text family file format (what SaveAs writes and LoadFamily/OpenDocumentFile read).
//
// One record a line, fields separated by TAB; in a field, "\t", "\n" and "\\" stand for tab, newline and backslash.
// Lines that are empty or start with '#' are ignored. Lengths are in feet, angles in radians (Revit's internal units).
//   Family      <BuiltInCategory>  <PartType>                  e.g.  Family  OST_PipeFitting  Elbow
//   FamilyValue <BuiltInParameter> <integer>                   a value of the family itself, e.g. OLET_CATEGORY_PARAM
//   Parameter   <name> <Text|Integer|Number|Length|Angle|YesNo|Material> <Type|Instance> [<BuiltInParameter>|-] [formula] [description]
//   Type        <type name>                                    starts a family type; the Value lines that follow belong to it
//   Value       <parameter name> <value>                       a Material value is the material's name
//   CurrentType <type name>
//   Connector   <id> <x,y,z> <dx,dy,dz> <radius> [<diameter parameter>|-] [Primary|Secondary|-] [<angle parameter>|-]
//               origin and outward direction in family coordinates; the radius is used when no diameter parameter drives it
//   SizeTable   <name> <csv text>                              a lookup table, as imported (newlines escaped)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    internal class ConnectorDef
    {
        public int Id;
        public XYZ Origin = XYZ.Zero;
        public XYZ Direction = XYZ.BasisX;
        public double Radius;
        public string DiameterParameter = "";
        public bool Primary, Secondary;
        public string AngleParameter = "";
    }

    internal class ParamDef
    {
        public string Name;
        public ValueKind Kind;
        public bool IsInstance;
        public BuiltInParameter BuiltIn = BuiltInParameter.INVALID;
        public string Formula;
        public string Description = "";
        public ParamDef Clone() => (ParamDef)MemberwiseClone();
    }

    internal class TypeDef
    {
        public string Name;
        public Dictionary<string, string> Values = new Dictionary<string, string>();
    }

    /// <summary>A family's content, with values as text (the file's view of a family).</summary>
    internal class FamilyDefinition
    {
        public BuiltInCategory Category = BuiltInCategory.OST_PipeFitting;
        public PartType PartType = PartType.Undefined;
        public Dictionary<BuiltInParameter, int> FamilyValues = new Dictionary<BuiltInParameter, int>();
        public List<ParamDef> Parameters = new List<ParamDef>();
        public List<TypeDef> Types = new List<TypeDef>();
        public string CurrentType;
        public List<ConnectorDef> Connectors = new List<ConnectorDef>();
        public List<KeyValuePair<string, string>> SizeTables = new List<KeyValuePair<string, string>>();

        /// <summary>Parameters every family has (added when a file does not list them).</summary>
        internal static readonly (BuiltInParameter bip, ValueKind kind)[] Standard =
        {
            (BuiltInParameter.ALL_MODEL_MANUFACTURER, ValueKind.Text),
            (BuiltInParameter.ALL_MODEL_DESCRIPTION, ValueKind.Text),
            (BuiltInParameter.TYPE_DESCRIPTION, ValueKind.Text),
        };

        public void AddStandardParameters()
        {
            foreach (var (bip, kind) in Standard)
                if (!Parameters.Any(p => p.BuiltIn == bip))
                    Parameters.Add(new ParamDef { Name = LabelUtils.GetLabelFor(bip), Kind = kind, IsInstance = false, BuiltIn = bip });
        }
    }

    internal static class FamilyFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n");
        public static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private static string Xyz(XYZ p) => string.Format(Inv, "{0:R},{1:R},{2:R}", p.X, p.Y, p.Z);
        private static XYZ ParseXyz(string s)
        {
            var p = s.Split(',').Select(v => double.Parse(v.Trim(), Inv)).ToArray();
            return new XYZ(p[0], p[1], p[2]);
        }
        private static string Opt(string s) => string.IsNullOrEmpty(s) ? "-" : s;
        private static string FromOpt(string[] f, int i) => i < f.Length && f[i] != "-" ? f[i] : "";

        public static FamilyDefinition Parse(string text)
        {
            var def = new FamilyDefinition();
            TypeDef current = null;
            int lineNo = 0;
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                lineNo++;
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                var f = raw.Split('\t').Select(Unescape).ToArray();
                try
                {
                    switch (f[0].Trim())
                    {
                        case "Family":
                            def.Category = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), f[1]);
                            if (f.Length > 2) def.PartType = (PartType)Enum.Parse(typeof(PartType), f[2]);
                            break;
                        case "FamilyValue": def.FamilyValues[(BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), f[1])] = int.Parse(f[2], Inv); break;
                        case "Parameter":
                            def.Parameters.Add(new ParamDef
                            {
                                Name = f[1],
                                Kind = ParseKind(f[2]),
                                IsInstance = f[3].Equals("Instance", StringComparison.OrdinalIgnoreCase),
                                BuiltIn = FromOpt(f, 4) == "" ? BuiltInParameter.INVALID : (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), f[4]),
                                Formula = FromOpt(f, 5) == "" ? null : f[5],
                                Description = FromOpt(f, 6),
                            });
                            break;
                        case "Type": def.Types.Add(current = new TypeDef { Name = f[1] }); break;
                        case "Value":
                            if (current == null) throw new FormatException("Value before any Type");
                            current.Values[f[1]] = f.Length > 2 ? f[2] : "";
                            break;
                        case "CurrentType": def.CurrentType = f[1]; break;
                        case "Connector":
                            def.Connectors.Add(new ConnectorDef
                            {
                                Id = int.Parse(f[1], Inv),
                                Origin = ParseXyz(f[2]),
                                Direction = ParseXyz(f[3]).Normalize(),
                                Radius = double.Parse(f[4], Inv),
                                DiameterParameter = FromOpt(f, 5),
                                Primary = FromOpt(f, 6).Equals("Primary", StringComparison.OrdinalIgnoreCase),
                                Secondary = FromOpt(f, 6).Equals("Secondary", StringComparison.OrdinalIgnoreCase),
                                AngleParameter = FromOpt(f, 7),
                            });
                            break;
                        case "SizeTable": def.SizeTables.Add(new KeyValuePair<string, string>(f[1], f.Length > 2 ? f[2] : "")); break;
                        default: throw new FormatException("unknown record \"" + f[0] + "\"");
                    }
                }
                catch (Exception e) when (!(e is Autodesk.Revit.Exceptions.ApplicationException))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Family file, line " + lineNo + ": " + e.Message);
                }
            }
            def.AddStandardParameters();
            if (def.Types.Count == 0) def.Types.Add(new TypeDef { Name = "Default" });
            if (def.CurrentType == null || def.Types.All(t => t.Name != def.CurrentType)) def.CurrentType = def.Types[0].Name;
            return def;
        }

        private static ValueKind ParseKind(string s) => s == "Material" ? ValueKind.ElementId : (ValueKind)Enum.Parse(typeof(ValueKind), s);
        private static string KindName(ValueKind k) => k == ValueKind.ElementId ? "Material" : k.ToString();

        public static string Format(FamilyDefinition def)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Revit stand-in family file");
            Action<string[]> line = fields => sb.AppendLine(string.Join("\t", fields.Select(Escape)));
            line(new[] { "Family", def.Category.ToString(), def.PartType.ToString() });
            foreach (var kv in def.FamilyValues) line(new[] { "FamilyValue", kv.Key.ToString(), kv.Value.ToString(Inv) });
            foreach (var p in def.Parameters)
                line(new[] { "Parameter", p.Name, KindName(p.Kind), p.IsInstance ? "Instance" : "Type", p.BuiltIn == BuiltInParameter.INVALID ? "-" : p.BuiltIn.ToString(), Opt(p.Formula), Opt(p.Description) });
            foreach (var c in def.Connectors)
                line(new[] { "Connector", c.Id.ToString(Inv), Xyz(c.Origin), Xyz(c.Direction), c.Radius.ToString("R", Inv), Opt(c.DiameterParameter), c.Primary ? "Primary" : c.Secondary ? "Secondary" : "-", Opt(c.AngleParameter) });
            foreach (var t in def.Types)
            {
                line(new[] { "Type", t.Name });
                foreach (var v in t.Values) line(new[] { "Value", v.Key, v.Value });
            }
            if (def.CurrentType != null) line(new[] { "CurrentType", def.CurrentType });
            foreach (var t in def.SizeTables) line(new[] { "SizeTable", t.Key, t.Value });
            return sb.ToString();
        }

        // ---- typed values <-> text ----
        public static string ValueToText(ValueKind kind, object value, Document doc)
        {
            if (value == null) return "";
            if (kind == ValueKind.ElementId) return doc?.GetElement((ElementId)value)?.Name ?? "";
            return Convert.ToString(value is double d ? d.ToString("R", Inv) : value, Inv);
        }

        /// <summary>Text to a typed value; a material is found (or made) by name in the document.</summary>
        public static object TextToValue(ValueKind kind, string text, Document doc)
        {
            if (text == null) return null;
            switch (kind)
            {
                case ValueKind.Text: return text;
                case ValueKind.Integer: case ValueKind.YesNo: return text == "" ? (object)null : int.Parse(text, Inv);
                case ValueKind.ElementId:
                    if (text == "") return ElementId.InvalidElementId;
                    var m = doc.Elements.OfType<Material>().FirstOrDefault(x => x.Name == text) ?? doc.AddElement(new Material(doc, text));
                    return m.Id;
                default: return text == "" ? (object)null : double.Parse(text, Inv);
            }
        }

        // ---- documents ----
        /// <summary>A family document holding the family the text describes.</summary>
        public static Document Read(Autodesk.Revit.ApplicationServices.Application app, string text)
        {
            var def = Parse(text);
            var doc = new Document(app, true);
            var owner = doc.AddElement(new Family(doc, def, "Family"));
            doc.OwnerFamily = owner;
            doc.FamilyManager.Load(def);
            return doc;
        }

        /// <summary>The text of a family document.</summary>
        public static string Write(Document familyDocument)
        {
            var def = familyDocument.FamilyManager.ToDefinition();
            return Format(def);
        }


        public static FamilyDefinition ReadDefinition(string text) => Parse(text);
    }
}
