/*
 * Record shape for a type B item, whose sizes come as a list of label/value dimension pairs
 * searched by FindDimensionKey. The other classes describe nested entry shapes: code/value/unit
 * entries, and downloads whose type and source are key/label pairs.
 */
using System.Collections.Generic;

namespace CalvoMex.Data
{
    // Type B class contains Dimensions.
    public class AlgoliaClassItemMainB
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public List<ItemMainB_Dimension> dimensions { get; set; }
        public string objectID { get; set; }

        // Extra functions
        public bool FindDimensionKey(string key, out string value)
        {
            // The first dimension whose label matches exactly decides the result, so an empty
            // value returns false without looking further. Requires dimensions and each label to
            // be non-null. A miss leaves value "0".
            foreach (ItemMainB_Dimension inp in dimensions)
            {
                if (inp.label.Equals(key))
                {
                    value = inp.value;
                    return !value.Equals("");
                }
            }
            value = "0";
            return false;
        }
    }

    public class ItemMainB_Dimension
    {
        public string label { get; set; }
        public string value { get; set; }
    }

    public class ItemMainB_Etim
    {
        public string code { get; set; }
        public string value { get; set; }
        public string valueDescription { get; set; }
        public string unit { get; set; }
    }

    public class ItemMainB_Download
    {
        public string label { get; set; }
        public string uri { get; set; }
        public string extension { get; set; }
        public ItemMainB_Type type { get; set; }
        public ItemMainB_Source source { get; set; }
    }

    public class ItemMainB_Type
    {
        public string key { get; set; }
        public string label { get; set; }
    }

    public class ItemMainB_Source
    {
        public string key { get; set; }
        public string label { get; set; }
    }
}
