// Stands in for the Algolia .NET client: the hosted index is replaced by a local copy, one JSON array of records
// per index, index/<indexName>.json beside this assembly or embedded in it; filters are parsed and applied here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Algolia.Search.Clients
{
    internal class LocalIndex
    {
        static readonly Dictionary<string, LocalIndex> Opened = new Dictionary<string, LocalIndex>();

        public List<JObject> Records { get; }
        public Dictionary<string, JObject> ById { get; }

        LocalIndex(JArray records)
        {
            Records = records.OfType<JObject>().ToList();
            ById = new Dictionary<string, JObject>();
            foreach (var r in Records)
            {
                var id = (string)r["objectID"];
                if (id != null) ById[id] = r;
            }
        }

        /// <summary>The local copy of the index, or null when there is none.</summary>
        public static LocalIndex Open(string indexName)
        {
            lock (Opened)
            {
                if (Opened.TryGetValue(indexName, out var index)) return index;
                string text = null;
                var asm = typeof(LocalIndex).Assembly;
                var file = Path.Combine(Path.GetDirectoryName(asm.Location) ?? "", "index", indexName + ".json");
                if (File.Exists(file))
                    text = File.ReadAllText(file);
                else
                {
                    using (var s = asm.GetManifestResourceStream("index/" + indexName + ".json"))
                        if (s != null) using (var r = new StreamReader(s)) text = r.ReadToEnd();
                }
                index = text == null ? null : new LocalIndex(JArray.Parse(text));
                Opened[indexName] = index;
                return index;
            }
        }
    }

    /// <summary>Algolia filter syntax: attr:value, attr:"value", attr op number, attr:lo TO hi, NOT, AND, OR, parentheses.</summary>
    internal class FilterParser
    {
        readonly List<string> _tokens;
        int _pos;

        FilterParser(string filters) { _tokens = Tokenize(filters); }

        public static Func<JObject, bool> Parse(string filters)
        {
            if (string.IsNullOrWhiteSpace(filters)) return r => true;
            var p = new FilterParser(filters);
            var f = p.Or();
            if (p._pos < p._tokens.Count) throw new ArgumentException("Unexpected token in filters: " + p._tokens[p._pos]);
            return f;
        }

        static List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(' || c == ')' || c == ':') { tokens.Add(c.ToString()); i++; continue; }
                if (c == '"' || c == '\'')
                {
                    int end = s.IndexOf(c, i + 1);
                    if (end < 0) throw new ArgumentException("Unterminated quote in filters");
                    tokens.Add("\u0001" + s.Substring(i + 1, end - i - 1));   // quoted: never a keyword
                    i = end + 1; continue;
                }
                if ("<>=!".IndexOf(c) >= 0)
                {
                    int n = i + 1 < s.Length && s[i + 1] == '=' ? 2 : 1;
                    tokens.Add(s.Substring(i, n)); i += n; continue;
                }
                int start = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && "():<>=!\"'".IndexOf(s[i]) < 0) i++;
                tokens.Add(s.Substring(start, i - start));
            }
            return tokens;
        }

        string Peek => _pos < _tokens.Count ? _tokens[_pos] : null;
        string Next() => _pos < _tokens.Count ? _tokens[_pos++] : throw new ArgumentException("Filters end too early");
        static string Text(string token) => token.TrimStart('\u0001');

        Func<JObject, bool> Or()
        {
            var left = And();
            while (Peek == "OR") { Next(); var l = left; var r = And(); left = o => l(o) || r(o); }
            return left;
        }

        Func<JObject, bool> And()
        {
            var left = Not();
            while (Peek == "AND") { Next(); var l = left; var r = Not(); left = o => l(o) && r(o); }
            return left;
        }

        Func<JObject, bool> Not()
        {
            if (Peek == "NOT") { Next(); var f = Not(); return o => !f(o); }
            if (Peek == "(")
            {
                Next();
                var f = Or();
                if (Next() != ")") throw new ArgumentException("Missing ) in filters");
                return f;
            }
            return Condition();
        }

        Func<JObject, bool> Condition()
        {
            string attribute = Text(Next());
            string op = Next();
            if (op == ":")
            {
                string value = Text(Next());
                if (Peek == "TO")
                {
                    Next();
                    double lo = Number(value), hi = Number(Text(Next()));
                    return o => Values(o, attribute).Any(v => IsNumber(v, out double d) && d >= lo && d <= hi);
                }
                return o => Values(o, attribute).Any(v => string.Equals(AsString(v), value, StringComparison.OrdinalIgnoreCase));
            }
            double n = Number(Text(Next()));
            Func<double, bool> test;
            switch (op)
            {
                case "<": test = d => d < n; break;
                case "<=": test = d => d <= n; break;
                case "=": test = d => d == n; break;
                case "!=": test = d => d != n; break;
                case ">=": test = d => d >= n; break;
                case ">": test = d => d > n; break;
                default: throw new ArgumentException("Unknown operator in filters: " + op);
            }
            return o => Values(o, attribute).Any(v => IsNumber(v, out double d) && test(d));
        }

        static double Number(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : throw new ArgumentException("Not a number in filters: " + s);

        static bool IsNumber(JToken v, out double d) => double.TryParse(AsString(v), NumberStyles.Float, CultureInfo.InvariantCulture, out d);

        static string AsString(JToken v) => v.Type == JTokenType.Boolean ? ((bool)v ? "true" : "false") : Convert.ToString(((JValue)v).Value, CultureInfo.InvariantCulture);

        /// <summary>The scalar values of a (dotted) attribute, looking through arrays on the way.</summary>
        static IEnumerable<JToken> Values(JObject record, string attribute)
        {
            IEnumerable<JToken> tokens = new JToken[] { record };
            foreach (var part in attribute.Split('.'))
                tokens = Flatten(tokens).OfType<JObject>().Select(o => o[part]).Where(t => t != null);
            return Flatten(tokens).Where(v => v is JValue jv && jv.Value != null);
        }

        static IEnumerable<JToken> Flatten(IEnumerable<JToken> tokens)
        {
            return tokens.SelectMany(t => t is JArray a ? a.Children() : (IEnumerable<JToken>)new[] { t });
        }
    }
}
