/*
 * Record shape for a type A item, whose specifications hold three key/value lists: productInfo,
 * characteristics and general. FindSpecificationsKey and FindSpecificationsCharLabel are the base
 * searches, and every other helper builds on them. The dimension helpers fetch the "dimensions"
 * entry and cut it at its "x" separators into three parts. The Get methods return each part by its
 * position. FindLHW parses all three parts and reorders them by size, and the Find…Sh methods read
 * from that result. Parts go through RevitHelperUnits.NominalInchtoMMStringNoMapping when the
 * whole string ends with a double quote.
 */
using CalvoMex.BLogic;
using System.Collections.Generic;

namespace CalvoMex.Data
{
    // Type A class contains General, Productinfo and Characteristics.
    public class AlgoliaClassItemMainA
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public int numberOfConnections { get; set; }
        /// <summary>
        /// Must be non-null before any lookup method runs. Each of its three lists may be null and
        /// is then skipped.
        /// </summary>
        public ItemMainA_Specifications specifications { get; set; }
        public string objectID { get; set; }

        // Extra functions
        public bool FindLHW(out string height, out string length, out string width)
        {
            // Splits the "dimensions" entry into three numbers and returns them sorted: the
            // largest as length, the middle one as height and the smallest as width, each keeping
            // its original text. When the entry is missing or any split fails, the outputs stay
            // empty and the result is false. Example: "20x10x5 mm" gives length "20", height "10"
            // and width "5", and "5x20x10 mm" gives the same.
            height = "";
            length = "";
            width = "";

            bool foundAll = false;

            if (FindSpecificationsKey("dimensions", out string dimension))
            {
                // 1st split: lower - length
                int split1Lower = 0;
                // Length is everything before the first "x". A leading "x" at index 0 fails the
                // check below.
                int split1Upper = dimension.IndexOf("x");

                if (split1Upper != -1 && split1Upper - split1Lower > 0)
                {
                    string splitLength1 = dimension.Substring(0, split1Upper);

                    // 2nd split: lower - width
                    split1Lower = dimension.IndexOf("x");
                    // Width lies between the first and second "x". Two adjacent "x" characters
                    // give a gap of 1 and are rejected.
                    split1Upper = dimension.IndexOf("x", split1Lower + 1);

                    if (split1Lower != -1 && split1Upper != -1 && split1Upper - split1Lower > 1)
                    {
                        // For "20x10x5 mm" the x's are at 2 and 5, so this takes Substring(3) and
                        // keeps 5-2-1 = 2 characters, which is "10".
                        string splitWidth2 = dimension.Substring(split1Lower + 1).Substring(0, split1Upper - split1Lower - 1);

                        // 3rd split: lower - height
                        split1Lower = dimension.IndexOf("x");
                        split1Lower = dimension.IndexOf("x", split1Lower + 1);
                        // Height ends at the first space after the second "x", so the string needs
                        // a space after the third number, and "20x10x5" alone fails here. For
                        // "20x10x5 mm" that space is at 7, which gives "5".
                        split1Upper = dimension.IndexOf(" ", split1Lower + 1);

                        if (split1Lower != -1 && split1Upper != -1 && split1Upper - split1Lower > 1)
                        {
                            string splitHeight3 = dimension.Substring(split1Lower + 1).Substring(0, split1Upper - split1Lower - 1);

                            // Parsing uses the invariant culture, so the decimal separator must be
                            // a dot. Text that is not a number makes float.Parse throw
                            // FormatException instead of returning false.
                            double length1 = float.Parse(splitLength1, System.Globalization.CultureInfo.InvariantCulture);
                            double width2 = float.Parse(splitWidth2, System.Globalization.CultureInfo.InvariantCulture);
                            double height3 = float.Parse(splitHeight3, System.Globalization.CultureInfo.InvariantCulture);

                            // Each branch takes the largest part as length, with ties going to the
                            // earlier branch. It then makes the larger of the other two parts the
                            // height. When those two are equal, the else arm takes height from the
                            // later of them.
                            if (length1 >= width2 && length1 >= height3)
                            {
                                length = splitLength1;
                                if (width2 > height3)
                                {
                                    height = splitWidth2;
                                    width = splitHeight3;
                                }
                                else
                                {
                                    height = splitHeight3;
                                    width = splitWidth2;
                                }
                                foundAll = true;
                            }
                            else if (width2 >= length1 && width2 >= height3)
                            {
                                length = splitWidth2;
                                if (length1 > height3)
                                {
                                    height = splitLength1;
                                    width = splitHeight3;
                                }
                                else
                                {
                                    height = splitHeight3;
                                    width = splitLength1;
                                }
                                foundAll = true;
                            }
                            else if (height3 >= length1 && height3 >= width2)
                            {
                                length = splitHeight3;
                                if (length1 > width2)
                                {
                                    height = splitLength1;
                                    width = splitWidth2;
                                }
                                else
                                {
                                    height = splitWidth2;
                                    width = splitLength1;
                                }
                                foundAll = true;
                            }
                        }
                    }
                }
                // Conversion runs only after all three parts were found and sorted. It is chosen
                // by the whole string ending in a double quote: "2x1x0.5 \"" gives "2", "1" and
                // "0.5" before conversion, and it needs the space before the quote.
                if (foundAll)
                {
                    if (dimension.EndsWith("\""))
                    {
                        height = RevitHelperUnits.NominalInchtoMMStringNoMapping(height);
                        width = RevitHelperUnits.NominalInchtoMMStringNoMapping(width);
                        length = RevitHelperUnits.NominalInchtoMMStringNoMapping(length);
                    }
                }
            }

            return foundAll;
        }

        /// <summary>
        /// Reads the sorted length from FindLHW, so this is the largest of the three parts. Value
        /// stays "0" when FindLHW fails.
        /// </summary>
        public bool FindLengthSh(out string value)
        {
            value = "0";
            if (FindLHW(out string height, out string length, out string width))
            {
                value = length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the text before the first "x" by position, without sorting. Unlike FindLHW it
        /// needs only one "x" and parses nothing, so non-numeric text passes through. Value is "0"
        /// on failure.
        /// </summary>
        public bool GetLength(out string value)
        {
            value = "0";
            if (FindSpecificationsKey("dimensions", out string dimension))
            {
                // 1st split: lower - upper
                int split1Lower = 0;
                int split1Upper = dimension.IndexOf("x");

                if (split1Upper != -1 && split1Upper - split1Lower > 0)
                {
                    value = dimension.Substring(0, split1Upper);
                    if (dimension.EndsWith("\""))
                    {
                        value = RevitHelperUnits.NominalInchtoMMStringNoMapping(value);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the sorted width from FindLHW, which is the smallest of the three parts.
        /// </summary>
        public bool FindWidthSh(out string value)
        {
            value = "0";
            if (FindLHW(out string height, out string length, out string width))
            {
                value = width;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the part between the first two "x" characters by position. With no "x" at all,
        /// IndexOf gives -1 and the second search starts at 0, but the -1 check below still rejects
        /// the string.
        /// </summary>
        public bool GetWidth(out string value)
        {
            value = "0";
            if (FindSpecificationsKey("dimensions", out string dimension))
            {
                // 2nd split: lower - upper
                int split1Lower = dimension.IndexOf("x");
                int split1Upper = dimension.IndexOf("x", split1Lower + 1);

                if (split1Lower != -1 && split1Upper != -1 && split1Upper - split1Lower > 1)
                {
                    value = dimension.Substring(split1Lower + 1).Substring(0, split1Upper - split1Lower - 1);
                    if (dimension.EndsWith("\""))
                    {
                        value = RevitHelperUnits.NominalInchtoMMStringNoMapping(value);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the sorted height from FindLHW, which is the middle of the three parts.
        /// </summary>
        public bool FindHeightSh(out string value)
        {
            value = "0";
            if (FindLHW(out string height, out string length, out string width))
            {
                value = height;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the part from the second "x" up to the next space, by position. For example,
        /// "20x10x5 mm" gives "5".
        /// </summary>
        public bool GetHeight(out string value)
        {
            value = "0";
            if (FindSpecificationsKey("dimensions", out string dimension))
            {
                // 3rd split: lower - upper
                int split1Lower = dimension.IndexOf("x");
                split1Lower = dimension.IndexOf("x", split1Lower + 1);
                int split1Upper = dimension.IndexOf(" ", split1Lower + 1);

                if (split1Lower != -1 && split1Upper != -1 && split1Upper - split1Lower > 1)
                {
                    value = dimension.Substring(split1Lower + 1).Substring(0, split1Upper - split1Lower - 1);
                    if (dimension.EndsWith("\""))
                    {
                        value = RevitHelperUnits.NominalInchtoMMStringNoMapping(value);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries the characteristic labels "shape", "vorm", "Formen" and "Forme" in that order and
        /// returns the first match. Each label is compared whole and ignoring case, so "Forme" does
        /// not match a "Formen" label. The result is "0" and false when none of them matches.
        /// </summary>
        public bool FindShape(out string value)
        {
            if (FindSpecificationsCharLabel("shape", out value))
            {
                return true;
            }
            else if (FindSpecificationsCharLabel("vorm", out value))
            {
                return true;
            }
            else if (FindSpecificationsCharLabel("Formen", out value))
            {
                return true;
            }
            else if (FindSpecificationsCharLabel("Forme", out value))
            {
                return true;
            }
            value = "0";
            return false;
        }

        /// <summary>
        /// Searches productInfo, then characteristics, then general, and returns the first entry
        /// whose key matches exactly (ordinal and case-sensitive). A match counts as found even
        /// when its value is empty or null. Entries with a null key are skipped, and value is "" on
        /// a miss.
        /// </summary>
        public bool FindSpecificationsKey(string key, out string value)
        {
            if (specifications.productInfo != null)
            {
                foreach (ItemMainA_Productinfo inp in specifications.productInfo)
                {
                    if (inp.key != null && inp.key.Equals(key))
                    {
                        value = inp.value;
                        return true;
                    }
                }
            }
            if (specifications.characteristics != null)
            {
                foreach (ItemMainA_Characteristic inp in specifications.characteristics)
                {
                    if (inp.key != null && inp.key.Equals(key))
                    {
                        value = inp.value;
                        return true;
                    }
                }
            }
            if (specifications.general != null)
            {
                foreach (ItemMainA_General inp in specifications.general)
                {
                    if (inp.key != null && inp.key.Equals(key))
                    {
                        value = inp.value;
                        return true;
                    }
                }
            }
            value = "";
            return false;
        }

        /// <summary>
        /// Looks only in characteristics and compares label rather than key, ignoring case under
        /// the invariant culture. The first match wins, and value is "" on a miss.
        /// </summary>
        public bool FindSpecificationsCharLabel(string label, out string value)
        {
            if (specifications.characteristics != null)
            {
                foreach (ItemMainA_Characteristic inp in specifications.characteristics)
                {
                    if (inp.label != null && inp.label.Equals(label, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        value = inp.value;
                        return true;
                    }
                }
            }
            value = "";
            return false;
        }
    }

    public class ItemMainA_Specifications
    {
        public List<ItemMainA_Productinfo> productInfo { get; set; }
        public List<ItemMainA_Characteristic> characteristics { get; set; }
        public List<ItemMainA_General> general { get; set; }
    }

    public class ItemMainA_Productinfo
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Characteristic entries carry both a key, which FindSpecificationsKey matches, and a label,
    /// which FindSpecificationsCharLabel matches.
    /// </summary>
    public class ItemMainA_Characteristic
    {
        public string label { get; set; }
        public string value { get; set; }
        public string key { get; set; }
    }

    public class ItemMainA_General
    {
        public string value { get; set; }
        public string key { get; set; }
    }
}
