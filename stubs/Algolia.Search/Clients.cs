// Stands in for the Algolia .NET client (namespace Algolia.Search.Clients): a search client and its indices,
// answered from the local copy of each index (index/<indexName>.json) instead of the hosted service.
using System;
using System.Collections.Generic;
using System.Linq;
using Algolia.Search.Exceptions;
using Algolia.Search.Models.Search;
using Newtonsoft.Json.Linq;

namespace Algolia.Search.Clients
{
    public class SearchClient
    {
        public SearchClient(string applicationId, string apiKey)
        {
        }

        public SearchIndex InitIndex(string indexName)
        {
            return new SearchIndex(indexName);
        }
    }

    public class SearchIndex
    {
        readonly LocalIndex _index;

        public string IndexName { get; }

        internal SearchIndex(string indexName)
        {
            IndexName = indexName;
            _index = LocalIndex.Open(indexName);
        }

        /// <summary>The record with this objectID; throws AlgoliaApiException (404) when there is none, as the hosted index does.</summary>
        public T GetObject<T>(string objectID) where T : class
        {
            if (_index == null) throw new AlgoliaApiException($"Index {IndexName} does not exist", 404);
            if (objectID == null || !_index.ById.TryGetValue(objectID, out JObject record))
                throw new AlgoliaApiException("ObjectID does not exist", 404);
            return record.ToObject<T>();
        }

        /// <summary>The first query.HitsPerPage records that pass query.Filters.</summary>
        public SearchResponse<T> Search<T>(Query query) where T : class
        {
            if (_index == null) throw new AlgoliaApiException($"Index {IndexName} does not exist", 404);
            // Only Filters and HitsPerPage are applied; the query text is ignored here, unlike
            // Algolia, which matches and ranks hits by it.
            var hits = _index.Records.Where(FilterParser.Parse(query.Filters)).Take(Math.Max(1, Math.Min(query.HitsPerPage ?? 20, 1000)));
            return new SearchResponse<T> { Hits = hits.Select(r => r.ToObject<T>()).ToList() };
        }

        /// <summary>Every record that passes query.Filters.</summary>
        public IEnumerable<T> Browse<T>(BrowseIndexQuery query) where T : class
        {
            if (_index == null) throw new AlgoliaApiException($"Index {IndexName} does not exist", 404);
            return _index.Records.Where(FilterParser.Parse(query.Filters)).Select(r => r.ToObject<T>()).ToList();
        }
    }
}
