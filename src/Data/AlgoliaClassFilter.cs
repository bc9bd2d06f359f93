/*
 * Plain data classes that Newtonsoft.Json fills from JSON records, with JsonProperty attributes
 * mapping JSON names that cannot be C# identifiers. The types nest: a group record holds lists of
 * items and downloads, and a specifications record holds a list of general key/value entries.
 * AlgoliaClassItemGroupMainA and AlgoliaClassItemGroupMainB add lookup methods that scan those
 * lists and report a string through an out parameter. Each lookup returns true on a hit and
 * returns false with an empty string otherwise, so callers can use the value without a null check.
 * The classes share no state, and no call order is required beyond deserializing first.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvoMex.Data
{
    /// <summary>
    /// Combines the record metadata fields (distinctID through objectID) with a filter definition,
    /// where key and label name the filter and options holds its selectable key/label pairs.
    /// </summary>
    public class AlgoliaClassFilter
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public string objectID { get; set; }

        public string key { get; set; }
        public string label { get; set; }
        public List<Filter_Options> options { get; set; }
    }

    public class Filter_Options
    {
        public string key { get; set; }
        public string label { get; set; }
    }


    public class AlgoliaClassItem
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public bool deleted { get; set; }
        public string image { get; set; }
        public string drawing { get; set; }
        public string slug { get; set; }
        public string code { get; set; }
        public string productCode { get; set; }
        public string groupCode { get; set; }
        public string groupSlug { get; set; }
        public string label { get; set; }
        public string description { get; set; }
        public string brandseries { get; set; }
        public string productGroup { get; set; }
        /// <summary>
        /// Declared as List&lt;object&gt;, unlike the List&lt;string&gt; in AlgoliaClassItemGroup,
        /// so entries of any JSON shape deserialize here without a type error.
        /// </summary>
        public List<object> productTypes { get; set; }
        public List<string> applications { get; set; }
        public List<string> approvals { get; set; }
        public List<string> solutions { get; set; }
        public List<string> colors { get; set; }
        public List<string> finishings { get; set; }
        public List<string> materials { get; set; }
        public List<string> materialQuality { get; set; }

        public List<string> shape { get; set; }
        public string angleOfBow { get; set; }
        public List<string> contourCode { get; set; }
        public List<string> connectionType { get; set; }

        public bool showDimensions { get; set; }
        public string objectID { get; set; }
        /// <summary>
        /// The JSON name contains hyphens, which C# identifiers cannot, so the attribute binds it
        /// to this property.
        /// </summary>
        [JsonProperty("se-rsk-number")]
        public string sersknumber { get; set; }
    }



    public class AlgoliaClassItemGroup
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool deleted { get; set; }
        public string slug { get; set; }
        public string code { get; set; }
        public string label { get; set; }
        public string image { get; set; }
        public string brandseries { get; set; }
        public string productGroup { get; set; }
        public List<string> productTypes { get; set; }
        public List<string> applications { get; set; }
        public List<string> approvals { get; set; }
        public List<string> solutions { get; set; }
        public List<string> colors { get; set; }
        public List<string> finishings { get; set; }
        public List<string> materials { get; set; }
        public List<string> materialQuality { get; set; }

        public List<string> shape { get; set; }
        public string angleOfBow { get; set; }
        public List<string> contourCode { get; set; }
        public List<string> connectionType { get; set; }

        public bool showDimensions { get; set; }
        public string objectID { get; set; }
    }



    /// <summary>
    /// Groups the brand series with label/image lists for applications, approvals and solutions,
    /// one small class per list.
    /// </summary>
    public class ItemGroup_Display
    {
        public string brandseries { get; set; }

        public List<ItemGroup_Application> applications { get; set; }
        public List<ItemGroup_Approval> approvals { get; set; }
        public List<ItemGroup_Solution> solutions { get; set; }
    }

    public class ItemGroup_Application
    {
        public string label { get; set; }
        public string image { get; set; }
    }

    public class ItemGroup_Approval
    {
        public string label { get; set; }
        public string image { get; set; }
    }

    public class ItemGroup_Solution
    {
        public string label { get; set; }
        public string image { get; set; }
    }

    /// <summary>
    /// Holds per-product items and downloadable files for one group. The two Find methods search
    /// these lists and return false with an empty string when the list is null or nothing matches.
    /// </summary>
    public class AlgoliaClassItemGroupMainA //downloads
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public int numberOfConnections { get; set; }
        public List<ItemGroupMainA_Item> items { get; set; }
        public List<ItemGroupMainA_Download> downloads { get; set; }
        public string objectID { get; set; }

        /// <summary>
        /// Takes the first item whose code equals productcode (case-sensitive) and returns the
        /// field named by key: "gtin", "size", "weight" or "dimensions". Example: with key "size"
        /// and an item whose code equals productcode and whose size is "DN15", it returns true and
        /// "DN15". An unknown key, or a null value in the chosen field, makes it return false.
        /// </summary>
        public bool FindItemsData(string key, string productcode, out string value)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item.code != null && item.code.Equals(productcode))
                    {
                        if (key.Equals("gtin"))
                        {
                            if (item.gtin != null)
                            {
                                value = item.gtin;
                                return true;
                            }
                        }
                        else if (key.Equals("size"))
                        {
                            if (item.size != null)
                            {
                                value = item.size;
                                return true;
                            }
                        }
                        else if (key.Equals("weight"))
                        {
                            if (item.weight != null)
                            {
                                value = item.weight;
                                return true;
                            }
                        }
                        else if (key.Equals("dimensions"))
                        {
                            if (item.dimensions != null)
                            {
                                value = item.dimensions;
                                return true;
                            }
                        }
                        // Only the first item with a matching code is examined. If that item lacks
                        // the field, later items with the same code are not tried. Example: key
                        // "weight" with items [{code "A", weight null}, {code "A", weight "2 kg"}]
                        // returns false.
                        break;
                    }
                }
            }
            // Failure yields "" rather than null, which callers can display or compare directly.
            value = "";
            return false;
        }

        /// <summary>
        /// Returns the uri of the first download whose type label equals typeLabel exactly. Unlike
        /// FindItemsData, a match with a null uri is skipped and the scan continues, so a later
        /// entry with the same label can still supply the result.
        /// </summary>
        public bool FindDownloadsData(string typeLabel, out string uri)
        {
            if (downloads != null)
            {
                foreach (var item in downloads)
                {
                    if (item.type != null && item.type.label != null && item.type.label.Equals(typeLabel))
                    {
                        if (item.uri != null)
                        {
                            uri = item.uri;
                            return true;
                        }
                    }
                }
            }
            uri = "";
            return false;
        }
    }

    public class ItemGroupMainA_Item
    {
        public string code { get; set; }
        public string slug { get; set; }
        public string size { get; set; }
        public string weight { get; set; }
        public string dimensions { get; set; }
        public string packaging { get; set; }
        public string gtin { get; set; }
    }

    public class ItemGroupMainA_Related
    {
        public List<ItemGroupMainA_AddOn> addOns { get; set; }
    }

    public class ItemGroupMainA_AddOn
    {
        public string slug { get; set; }
        public string code { get; set; }
        public string groupCode { get; set; }
        /// <summary>
        /// "class" is a C# keyword, so the JSON field is bound to a property named classe.
        /// </summary>
        [JsonProperty("class")]
        public string classe { get; set; }
        public string label { get; set; }
        public string image { get; set; }
    }

    public class ItemGroupMainA_Download
    {
        public string label { get; set; }
        public string uri { get; set; }
        public string extension { get; set; }
        public ItemGroupMainA_Type type { get; set; }
        public ItemGroupMainA_Source source { get; set; }
    }
    public class ItemGroupMainA_Type
    {
        public string key { get; set; }
        public string label { get; set; }
    }

    public class ItemGroupMainA_Source
    {
        public string key { get; set; }
        public string label { get; set; }
    }

    /// <summary>
    /// FindSpecBrandData looks up a single value by key in specifications.general. A null
    /// specifications object or a null general list gives false and "".
    /// </summary>
    public class AlgoliaClassItemGroupMainB  //Specifications
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public ItemGroupMainB_Specifications specifications { get; set; }
        public string objectID { get; set; }

        /// <summary>
        /// Scans general in order and returns the value of the first entry whose key matches
        /// exactly and whose value is non-null. Entries with a matching key but a null value are
        /// passed over, so a later duplicate key can still answer.
        /// </summary>
        public bool FindSpecBrandData(string key, out string value)
        {
            if (specifications != null &&
                specifications.general != null)
            {
                foreach (var item in specifications.general)
                {
                    if (item.key != null && item.key.Equals(key))
                    {
                        if (item.value != null)
                        {
                            value = item.value;
                            return true;
                        }
                    }
                }
            }
            value = "";
            return false;
        }
    }

    /// <summary>
    /// Only the general list is declared here; the productInfo, characteristics and general arrays
    /// appear on ItemGroupMainD_Specifications.
    /// </summary>
    public class ItemGroupMainB_Specifications
    {
        public List<ItemGroupMainB_General> general { get; set; }
    }

    public class ItemGroupMainB_Productinfo
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class ItemGroupMainB_Characteristic
    {
        public string label { get; set; }
        public string value { get; set; }
        public string key { get; set; }
    }

    public class ItemGroupMainB_General
    {
        public string label { get; set; }
        public string value { get; set; }
        public string key { get; set; }
        public string link { get; set; }
    }

    public class ItemGroupMainB_Itemsdimension
    {
        public string code { get; set; }
        public string slug { get; set; }
        public string size { get; set; }
        /// <summary>
        /// Untyped entries, so each size can be any JSON value.
        /// </summary>
        public List<object> sizes { get; set; }
    }

    public class ItemGroupMainB_Etim
    {
        public string key { get; set; }
        public string value { get; set; }
        public string link { get; set; }
        public string label { get; set; }
    }

    public class AlgoliaClassItemGroupMainD
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        /// <summary>
        /// An array here, while the specification lists above are List&lt;T&gt;. Newtonsoft fills
        /// either from a JSON array.
        /// </summary>
        public ItemGroupMainD_Etim[] etim { get; set; }

        /// <summary>
        /// Hyphenated JSON name mapped to a valid C# identifier.
        /// </summary>
        [JsonProperty("revit-family")]
        public string revitfamily { get; set; }
        public string objectID { get; set; }
    }

    /// <summary>
    /// Its arrays use the ItemGroupMainB_ element types, so field changes made to those classes
    /// affect this shape as well.
    /// </summary>
    public class ItemGroupMainD_Specifications
    {
        public ItemGroupMainB_Productinfo[] productInfo { get; set; }
        public ItemGroupMainB_Characteristic[] characteristics { get; set; }
        public ItemGroupMainB_General[] general { get; set; }
    }

    public class ItemGroupMainD_Productinfo
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class ItemGroupMainD_Characteristic
    {
        public string label { get; set; }
        public string value { get; set; }
        public string key { get; set; }
    }

    public class ItemGroupMainD_General
    {
        public string label { get; set; }
        public string value { get; set; }
        public string key { get; set; }
        public string link { get; set; }
    }

    public class ItemGroupMainD_Itemsdimension
    {
        public string code { get; set; }
        public string slug { get; set; }
        public string size { get; set; }
        public object[] sizes { get; set; }
    }

    public class ItemGroupMainD_Etim
    {
        public string key { get; set; }
        public string value { get; set; }
        public string link { get; set; }
        public string label { get; set; }
    }

    public class ItemGroupMainD_EtimMC
    {
        public string code { get; set; }
        public string portNo { get; set; }
        public string drawingCode { get; set; }
        public string value { get; set; }
        public string unit { get; set; }
    }
}
