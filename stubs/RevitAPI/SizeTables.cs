// Stand-in for Autodesk Revit's API: family size tables (lookup CSVs) and the family formula language they serve.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class FamilySizeTableErrorInfo : APIObject
    {
        /// <summary>
        /// This stub's error info has no members, and ImportSizeTable never fills it, unlike
        /// Revit's FamilySizeTableErrorInfo, which reports the error type and the faulty row,
        /// column or header text after a failed import.
        /// </summary>
        public FamilySizeTableErrorInfo() { }
    }

    public class FamilySizeTableColumn : APIObject
    {
        internal FamilySizeTableColumn(string header)
        {
            var parts = header.Split(new[] { "##" }, StringSplitOptions.None);
            Name = parts[0];
            Units = parts.Length > 2 ? parts[2].Trim().ToLowerInvariant() : "";
        }
        /// <summary>The column name (the header text before the first "##").</summary>
        public string Name { get; }
        /// <summary>The unit of the column's values, from its header (e.g. "ND1##length##millimeters").</summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.FromCsvUnits(Units);
        internal string Units { get; }

        /// <summary>A cell in internal units (feet, radians) when the column is a length or angle; otherwise the number or the text.</summary>
        internal object Interpret(string cell)
        {
            if (!double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return cell;
            switch (Units)
            {
                case "millimeters": return v / 304.8;
                case "centimeters": return v / 30.48;
                case "meters": return v / 0.3048;
                case "inches": return v / 12;
                case "feet": return v;
                case "degrees": return v * Math.PI / 180;
                default: return v;
            }
        }
    }

    public class FamilySizeTable : APIObject
    {
        private readonly List<FamilySizeTableColumn> columns;
        private readonly List<string[]> rows;

        internal FamilySizeTable(string csv)
        {
            Csv = csv;
            var lines = csv.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).Select(SplitCsvLine).ToList();
            if (lines.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The size table is empty.");
            columns = lines[0].Select(h => new FamilySizeTableColumn(h)).ToList();
            rows = lines.Skip(1).Select(r => r.Concat(Enumerable.Repeat("", Math.Max(0, columns.Count - r.Length))).ToArray()).ToList();
        }

        internal string Csv { get; }
        public int NumberOfColumns => columns.Count;
        public int NumberOfRows => rows.Count;
        public FamilySizeTableColumn GetColumnHeader(int index) => index >= 0 && index < columns.Count ? columns[index] : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public string AsValueString(int row, int column) =>
            row >= 0 && row < rows.Count && column >= 0 && column < columns.Count ? rows[row][column] : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(row < 0 || row >= rows.Count ? "row" : "column");

        /// <summary>size_lookup: the value of the named column in the first row whose lookup columns (2nd, 3rd, ...) equal the keys.</summary>
        internal bool Lookup(string columnName, object[] keys, out object result)
        {
            result = null;
            int col = columns.FindIndex(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
            if (col < 0) return false;
            foreach (var row in rows)
            {
                bool match = true;
                for (int k = 0; k < keys.Length && match; k++)
                {
                    if (k + 1 >= columns.Count) { match = false; break; }
                    match = Same(columns[k + 1].Interpret(row[k + 1]), keys[k]);
                }
                if (match) { result = columns[col].Interpret(row[col]); return true; }
            }
            return false;
        }

        private static bool Same(object a, object b)
        {
            if (a is double x && Formula.TryNumber(b, out double y)) return Math.Abs(x - y) < 1e-6 * Math.Max(1, Math.Abs(x));
            return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        internal static string[] SplitCsvLine(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { fields.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
            fields.Add(sb.ToString().Trim());
            return fields.ToArray();
        }
    }

    public class FamilySizeTableManager : APIObject
    {
        private readonly Family family;
        private FamilySizeTableManager(Family family) { this.family = family; }

        public static FamilySizeTableManager GetFamilySizeTableManager(Document document, ElementId familyId) =>
            document.GetElement(familyId) is Family f ? new FamilySizeTableManager(f) : null;

        public FamilySizeTable GetSizeTable(string tableName) => tableName != null && family.SizeTables.TryGetValue(tableName, out var t) ? t : null;

        /// <summary>Reads a CSV file into the family; the table takes the file's name (without extension).</summary>
        public bool ImportSizeTable(Document document, string filePath, FamilySizeTableErrorInfo errorInfo)
        {
            if (!document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("Size tables are imported in a family document.");
            // A missing file, or one with no non-blank line, gives false here with errorInfo left
            // untouched, whereas Revit records why the import failed in errorInfo.
            if (!File.Exists(filePath)) return false;
            FamilySizeTable table;
            try { table = new FamilySizeTable(File.ReadAllText(filePath)); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
            string name = Path.GetFileNameWithoutExtension(filePath);
            family.SizeTables.TryGetValue(name, out var old);
            family.SizeTables[name] = table;
            document.Record(() => { if (old == null) family.SizeTables.Remove(name); else family.SizeTables[name] = old; });
            return true;
        }
    }

    /// <summary>Revit's family formula language, the part families use: literals, parameter names, the comparison > and size_lookup.</summary>
    internal class Formula
    {
        private readonly string text;
        private int pos;
        private readonly Func<string, object> lookup;
        private readonly Func<string, FamilySizeTable> table;
        private readonly List<string> names;

        private Formula(string text, Func<string, object> lookup, Func<string, FamilySizeTable> table, List<string> names)
        { this.text = text; this.lookup = lookup; this.table = table; this.names = names; }

        public static object Evaluate(string formula, Func<string, object> lookup, Func<string, FamilySizeTable> table)
        {
            var f = new Formula(formula, lookup, table, null);
            object v = f.Expr();
            f.Skip();
            if (f.pos < f.text.Length) throw new Autodesk.Revit.Exceptions.ArgumentException("Unexpected \"" + f.text.Substring(f.pos) + "\" in formula.");
            return v;
        }

        /// <summary>The parameter names a formula refers to (parsing without evaluating); throws when the syntax is wrong.</summary>
        public static List<string> Names(string formula)
        {
            var names = new List<string>();
            Evaluate2(formula, names);
            return names;
        }
        private static void Evaluate2(string formula, List<string> names)
        {
            var f = new Formula(formula, n => { names.Add(n); return 0.0; }, n => null, names);
            f.Expr();
            f.Skip();
            if (f.pos < f.text.Length) throw new Autodesk.Revit.Exceptions.ArgumentException("Unexpected \"" + f.text.Substring(f.pos) + "\" in formula.");
        }

        internal static bool TryNumber(object v, out double d)
        {
            if (v is double x) { d = x; return true; }
            if (v is int i) { d = i; return true; }
            if (v is bool b) { d = b ? 1 : 0; return true; }
            return double.TryParse(v as string, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
        private static double Num(object v) => TryNumber(v, out double d) ? d : throw new Autodesk.Revit.Exceptions.ArgumentException("\"" + v + "\" is not a number.");

        private void Skip() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }
        private bool Eat(string s)
        {
            Skip();
            if (string.Compare(text, pos, s, 0, s.Length, StringComparison.Ordinal) != 0) return false;
            pos += s.Length;
            return true;
        }

        /// <summary>
        /// Only one "&gt;" comparison between two primaries is parsed, so arithmetic, "&lt;", "="
        /// and chained comparisons stop parsing and Evaluate throws on the rest, unlike Revit's
        /// formulas, which accept them all.
        /// </summary>
        private object Expr()
        {
            object a = Primary();
            if (Eat(">"))
            {
                object b = Primary();
                double l = Num(a), r = Num(b);
                return l > r;
            }
            return a;
        }

        private object Primary()
        {
            Skip();
            if (pos >= text.Length) throw new Autodesk.Revit.Exceptions.ArgumentException("The formula ends too early.");
            char c = text[pos];
            if (c == '"')
            {
                int end = text.IndexOf('"', pos + 1);
                if (end < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("Unterminated string in formula.");
                string s = text.Substring(pos + 1, end - pos - 1);
                pos = end + 1;
                return s;
            }
            if (char.IsDigit(c) || c == '.')
            {
                int start = pos;
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                double v = double.Parse(text.Substring(start, pos - start), CultureInfo.InvariantCulture);
                return v;
            }
            // a name: a function call or a parameter (parameter names may hold spaces)
            int s0 = pos;
            while (pos < text.Length && "()+-*/<>=,\"".IndexOf(text[pos]) < 0) pos++;
            string name = text.Substring(s0, pos - s0).Trim();
            if (name.Length == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("Unexpected \"" + text.Substring(s0) + "\" in formula.");
            Skip();
            if (pos < text.Length && text[pos] == '(') { pos++; return Call(name.ToLowerInvariant()); }
            return lookup(name);
        }

        private List<object> Args()
        {
            var args = new List<object>();
            if (Eat(")")) return args;
            do args.Add(Expr()); while (Eat(","));
            if (!Eat(")")) throw new Autodesk.Revit.Exceptions.ArgumentException("Missing \")\" in formula.");
            return args;
        }

        private object Call(string fn)
        {
            var args = Args();
            switch (fn)
            {
                case "size_lookup":
                    if (args.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("size_lookup needs a table, a column and a default.");
                    if (names != null) return args[2];
                    var t = table(Convert.ToString(args[0], CultureInfo.InvariantCulture));
                    return t != null && t.Lookup(Convert.ToString(args[1], CultureInfo.InvariantCulture), args.Skip(3).ToArray(), out object found) ? found : args[2];
                // Any function other than size_lookup throws here, unlike Revit, whose formulas
                // also take if, and, or, not, the trigonometric functions, sqrt, round and others.
                default: throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown function \"" + fn + "\" in formula.");
            }
        }

        /// <summary>A formula's result as a value of the given kind (as the parameter stores it).</summary>
        internal static object Coerce(object v, ValueKind kind)
        {
            if (v == null) return null;
            switch (kind)
            {
                case ValueKind.Text: return v is double d ? d.ToString(CultureInfo.InvariantCulture) : v is bool b ? (b ? "1" : "0") : Convert.ToString(v, CultureInfo.InvariantCulture);
                case ValueKind.Integer: case ValueKind.YesNo: return TryNumber(v, out double i) ? (int)Math.Round(i) : 0;
                case ValueKind.ElementId: return v as ElementId ?? ElementId.InvalidElementId;
                default: return TryNumber(v, out double n) ? n : 0.0;
            }
        }
    }
}
