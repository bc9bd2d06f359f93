// Stands in for the Algolia .NET client: the hosted index is replaced by a local copy, one JSON array of records
// per index, index/<indexName>.json embedded in this assembly; filters are parsed and applied here.
using System;
using System.Collections.Generic;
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
                using (var s = typeof(LocalIndex).Assembly.GetManifestResourceStream("index/" + indexName + ".json"))
                    if (s != null) using (var r = new StreamReader(s)) text = r.ReadToEnd();
                index = text == null ? null : new LocalIndex(JArray.Parse(text));
                Opened[indexName] = index;
                return index;
            }
        }
    }

    /// <summary>Algolia filters as AlgoliaData sends them: attribute:value conditions (the value may be quoted) joined by AND.</summary>
    internal static class FilterParser
    {
        public static Func<JObject, bool> Parse(string filters)
        {
            if (string.IsNullOrWhiteSpace(filters)) return r => true;
            var conditions = filters.Split(new[] { " AND " }, StringSplitOptions.None).Select(Condition).ToList();
            return r => conditions.All(c => c(r));
        }

        static Func<JObject, bool> Condition(string condition)
        {
            int colon = condition.IndexOf(':');
            // Only attribute:value conditions joined by AND are read; a filter without a colon,
            // such as a numeric comparison that Algolia accepts, throws here.
            if (colon < 0) throw new ArgumentException("Not an attribute:value condition in filters: " + condition);
            string attribute = condition.Substring(0, colon).Trim();
            string value = condition.Substring(colon + 1).Trim().Trim('"');
            return r => string.Equals((string)r[attribute], value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
