// Stands in for the Algolia .NET client: the search query and response models (namespace Algolia.Search.Models.Search)
// and the API exception (namespace Algolia.Search.Exceptions), with the members AlgoliaData uses.
using System;
using System.Collections.Generic;

namespace Algolia.Search.Models.Search
{
    public class Query
    {
        public string Filters { get; set; }
        public int? HitsPerPage { get; set; }
    }

    public class BrowseIndexQuery : Query
    {
    }

    public class SearchResponse<T>
    {
        public List<T> Hits { get; set; }
    }
}

namespace Algolia.Search.Exceptions
{
    public class AlgoliaApiException : Exception
    {
        public int HttpErrorCode { get; }
        public AlgoliaApiException(string message, int httpErrorCode) : base(message) { HttpErrorCode = httpErrorCode; }
    }
}
