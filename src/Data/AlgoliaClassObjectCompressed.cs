/*
 * Plain holder for an Algolia record's shared fields: identifiers, types, and a compressed string
 * with its flag.
 */
namespace CalvoMex.Data
{
    public class AlgoliaClassObjectCompressed
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public string objectID { get; set; }
    }
}
