/*
 * Plain holder for a product group record: key, slug, label, image and a string array of filters,
 * plus objectType, compression fields and objectID.
 */
namespace CalvoMex.Data
{
    public class AlgoliaClassProductGroup
    {
        public string objectType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public string key { get; set; }
        public string slug { get; set; }
        public string label { get; set; }
        public string image { get; set; }
        public string[] filters { get; set; }
        public string objectID { get; set; }
    }
}
