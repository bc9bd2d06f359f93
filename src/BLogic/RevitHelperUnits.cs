/*
 * Converts nominal sizes between millimetre strings, decimal inch strings, inch fraction strings
 * and ETIM value codes, using the static dictionaries declared here. The string-keyed tables
 * compare keys as text, ignoring case, so a lookup needs the stored spelling, e.g. "2.0" rather
 * than "2". Methods taking an assortment use the imperial tables only for the exact string "US";
 * the imperial and metric tables differ only at 2-1/2 inch, 66.7 versus 65. NominalMMtoInch,
 * NominalInchtoMM and their Double forms try a table first and otherwise divide or multiply by
 * InchtoMMFact; the NoMapping methods go straight to the arithmetic, and unparseable numbers are
 * read as 0.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;

namespace CalvoMex.BLogic
{
    /// <summary>
    /// function to convert between nominal mm and US inch
    /// </summary>
    public static class RevitHelperUnits
    {
        #region Variables
        /// <summary>
        /// 304.8 is 12 × 25.4, the product of FeettoInchFact and InchtoMMFact; these are mutable
        /// statics, so changing one at run time does not update the others.
        /// </summary>
        public static double FeettoMMFact = 304.8;
        public static double FeettoInchFact = 12.0;
        /// <summary>
        /// Every arithmetic fallback below divides or multiplies by this factor, e.g. 50 mm / 25.4
        /// = 1.9685 inch.
        /// </summary>
        public static double InchtoMMFact = 25.4;
        public const double inchvalue = 2.25;

        // millimeter to inch fraction
        public static Dictionary<string, string> MMtoInchFractionString = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "6",  "1/8"},
            { "7",  "3/16"},
            { "8",  "1/4" },
            { "10",  "3/8"},
            { "12",  "15/32"},
            { "15",  "1/2"},
            { "18",  "5/8"},
            { "20",  "3/4"},
            { "25",  "1"},
            { "32",  "1 1/4"},
            { "40",  "1 1/2"},
            { "50",  "2"},
            { "65",  "2 1/2"},
            { "66.7",  "2 1/2"},
            { "80",  "3"},
            { "100",  "4"},
            { "125",  "5"},
            { "150",  "6"},
            { "175",  "7"},
            { "200",  "8"},
            { "250",  "10"},
            { "300",  "12"},
            { "350",  "14"},
            { "400",  "16"},
            { "450",  "18"},
            { "500",  "20"},
            { "550",  "22"},
            { "600",  "24"},
        };

        // metric assortment
        public static Dictionary<string, string> InchtoMMString_Metric = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"0.125", "6"},
            {"0.1875", "7"},
            {"0.25", "8"},
            {"0.375", "10"},
            {"0.5", "15"},
            {"0.625", "18"},
            {"0.75", "20"},
            {"1.0", "25"},
            {"1.25", "32"},
            {"1.5", "40"},
            {"2.0", "50"},
            {"2.5", "65"},
            {"3.0", "80"},
            {"4.0", "100"},
            {"5.0", "125"},
            {"6.0", "150"},
            {"7.0", "175"},
            {"8.0", "200"},
            {"10.0", "250"},
            {"12.0", "300"},
            {"14.0", "350"},
            {"16.0", "400"},
            {"18.0", "450"},
            {"20.0", "500"},
            {"22.0", "550"},
            {"24.0", "600"},
        };

        // Imperial assortment
        public static Dictionary<string, string> InchtoMMString_Imperial = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"0.125", "6"  },      // 1/8"
            {"0.1875", "7" },      // 3/16"
            {"0.25", "8" },        // 1/4"
            {"0.375", "10" },      // 3/8"
            {"0.5", "15" },        // 1/2"
            {"0.625", "18" },      // 5/8"
            {"0.75", "20" },       // 3/4"
            {"1.0", "25" },        // 1"
            {"1.25", "32" },       // 1-1/4"
            {"1.5", "40" },        // 1-1/2"
            {"2.0", "50" },        // 2"
            {"2.5", "66.7" },      // 2-1/2"
            {"3.0", "80" },        // 3"
            {"4.0", "100" },       // 4"
            {"5.0", "125" },       // 5"
            {"6.0", "150" },       // 6"
            {"7.0", "175" },       // 7"
            {"8.0", "200" },       // 8"
            {"10.0", "250" },      // 10"
            {"12.0", "300" },      // 12"
            {"14.0", "350" },      // 14"
            {"16.0", "400" },      // 16"
            {"18.0", "450" },      // 18"
            {"20.0", "500" },      // 20"
            {"22.0", "550" },      // 22"
            {"24.0", "600" }       // 24"
        };

        // inch double to inch fraction
        public static Dictionary<double, string> Doub2InchFractionString = new Dictionary<double, string>
        {
            {0.125, "1/8"},      // 1/8"
            {0.1875, "3/16"},      // 3/16"
            {0.25, "1/4"},    // 1/4"
            {0.375,  "3/8"},      // 3/8"
            {0.46875,  "15/32"},      // 15/32"
            {0.5, "1/2"},        // 1/2"
            {0.625, "5/8"},      // 5/8"
            {0.75, "3/4"},       // 3/4"
            {1.0, "1"},        // 1"
            {1.25, "1 1/4"},       // 1-1/4"
            {1.5, "1 1/2"},        // 1-1/2"
            {2.0, "2"},        // 2"
            {2.5, "2 1/2"},      // 2-1/2"
            {3.0, "3"},        // 3"
            {4.0, "4"},       // 4"
            {5.0, "5"},       // 5"
            {6.0, "6"},       // 6"
            {7.0, "7"},       // 7"
            {8.0, "8"},       // 8"
            {10.0, "10"},      // 10"
            {12.0, "12"},      // 12"
            {14.0, "14"},      // 14"
            {16.0, "16"},      // 16"
            {18.0, "18"},      // 18"
            {20.0, "20"},      // 20"
            {22.0, "22"},      // 22"
            {24.0, "24"}       // 24"
        };

        // from etim value to mm
        public static Dictionary<string, string> ETIMInchtoMMString_Metric = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"EV008488", "6" },
            {"EV006239", "8" },
            {"EV003501", "10" },
            {"EV004591", "15" },
            {"EV003502", "20" },
            {"EV003503", "25" },
            {"EV003504", "32" },
            {"EV004593", "40" },
            {"EV004594", "50" },
            {"EV006892", "65" },
            {"EV004595", "80" },
            {"EV006894", "100" },
            {"EV020070", "125" },
            {"EV020071","150" },
            {"EV023240", "175" },
            {"EV020919", "200" },
            {"EV007986", "250" },
            {"EV020920", "300" },
            {"EV020836", "350" },
            {"EV020921", "400" },
            {"EV020922", "450" },
            {"EV020923", "500" },
            {"EV020924", "550" },
            {"EV012200", "600" },
        };

        // from etim value to mm
        public static Dictionary<string, string> ETIMInchtoMMString_Imperial = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"EV008488", "6" },
            {"EV006239", "8" },
            {"EV003501", "10" },
            {"EV004591", "15" },
            {"EV003502", "20" },
            {"EV003503", "25" },
            {"EV003504", "32" },
            {"EV004593", "40" },
            {"EV004594", "50" },
            {"EV006892", "66.7" },
            {"EV004595", "80" },
            {"EV006894", "100" },
            {"EV020070", "125" },
            {"EV020071","150" },
            {"EV023240", "175" },
            {"EV020919", "200" },
            {"EV007986", "250" },
            {"EV020920", "300" },
            {"EV020836", "350" },
            {"EV020921", "400" },
            {"EV020922", "450" },
            {"EV020923", "500" },
            {"EV020924", "550" },
            {"EV012200", "600" },
        };

        // From nominal MM to inch in MM

        public static Dictionary<string, string> MMtoInchInMMString = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"6", "3.2"},
            {"7", "4.8"},
            {"8", "6.4"},
            {"10", "9.5"},
            {"12", "11.9"},
            {"15", "12.7"},
            {"18", "15.9"},
            {"20", "19.05"},
            {"25", "25.4"},
            {"32", "31.75"},
            {"40", "38.1"},
            {"50", "50.8"},
            {"65", "63.5"},
            {"66.7", "63.5"},
            {"80", "76.2"},
            {"100", "101.6"},
            {"125", "127"},
            {"150", "152.4"},
            {"175", "177.8"},
            {"200", "203.2"},
            {"250", "254"},
            {"300", "304.8"},
            {"350", "355.6"},
            {"400", "406.4"},
            {"450", "457.2"},
            {"500", "508"},
            {"600", "609.6"},
        };

        // from MM to inch double
        /// <summary>
        /// function to convert between nominal mm and US inch
        /// </summary>
        public static Dictionary<string, double> MMtoInchDoub = new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"6",  0.125 },    // 1/8"   
            {"7",  0.1875 },   // 3/16"    
            {"8",  0.25 },     // 1/4"    
            {"10",  0.375 },   // 3/8"    
            {"12",  0.46875 }, // 15/32"    
            {"15",  0.5 },     // 1/2"    
            {"18",  0.625 },   // 5/8"    
            {"20",  0.75 },    // 3/4"
            {"25",  1.0 },     // 1"    
            {"32",  1.25 },    // 1-1/4"    
            {"40",  1.5 },     // 1-1/2"    
            {"50",  2.0 },     // 2"    
            {"65",  2.5 },     // 2-1/2"
            {"66.7", 2.5 },    // imperial
            {"80",  3.0 },     // 3"    
            {"100",  4.0 },    // 4"   
            {"125",  5.0 },    // 5"   
            {"150",  6.0 },    // 6"   
            {"175",  7.0 },    // 7"   
            {"200",  8.0 },    // 8"  
            {"250",  10.0 },   // 10"  
            {"300",  12.0 },   // 12"   
            {"350",  14.0 },   // 14"  
            {"400",  16.0 },   // 16"   
            {"450",  18.0 },   // 18"   
            {"500",  20.0 },   // 20"   
            {"550",  22.0 },   // 22"   
            {"600",  24.0 },   // 24"    
        };

        // inch double to MM
        public static Dictionary<string, double> InchtoMMDoub_Metric = new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"0.125",  6.0 },   // 1/8"   
            {"0.1875",  7.0 },   // 3/16"    
            {"0.25",  8.0 },    // 1/4"    
            {"0.375",  10.0 },  // 3/8"    
            {"0.5",  15.0 },    // 1/2"    
            {"0.625",  18.0 },  // 5/8"    
            {"0.75",  20.0 },   // 3/4"    
            {"1.0",  25.0 },    // 1"    
            {"1.25",  32.0 },   // 1-1/4"    
            {"1.5",  40.0 },    // 1-1/2"    
            {"2.0",  50.0 },    // 2"    
            {"2.5",  65.0 },    // 2-1/2"    
            {"3.0",  80.0 },    // 3"    
            {"4.0",  100.0 },   // 4"    
            {"5.0",  125.0 },   // 5"    
            {"6.0",  150.0 },   // 6"    
            {"7.0",  175.0 },   // 7"    
            {"8.0",  200.0 },   // 8"    
            {"10.0",  250.0 },  // 10"    
            {"12.0",  300.0 },  // 12"    
            {"14.0",  350.0 },  // 14"    
            {"16.0",  400.0 },  // 16"    
            {"18.0",  450.0 },  // 18"    
            {"20.0",  500.0 },  // 20"    
            {"22.0",  550.0 },  // 22"    
            {"24.0",  600.0 }   // 24"    
        };

        // inch double to MM
        public static Dictionary<string, double> InchtoMMDoub_Imperial = new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"0.125",  6.0 },   // 1/8"   
            {"0.1875",  7.0 },   // 3/16"    
            {"0.25",  8.0 },    // 1/4"    
            {"0.375",  10.0 },  // 3/8"    
            {"0.5",  15.0 },    // 1/2"    
            {"0.625",  18.0 },  // 5/8"    
            {"0.75",  20.0 },   // 3/4"    
            {"1.0",  25.0 },    // 1"    
            {"1.25",  32.0 },   // 1-1/4"    
            {"1.5",  40.0 },    // 1-1/2"    
            {"2.0",  50.0 },    // 2"    
            {"2.5",  66.7 },    // 2-1/2"    
            {"3.0",  80.0 },    // 3"    
            {"4.0",  100.0 },   // 4"    
            {"5.0",  125.0 },   // 5"    
            {"6.0",  150.0 },   // 6"    
            {"7.0",  175.0 },   // 7"    
            {"8.0",  200.0 },   // 8"    
            {"10.0",  250.0 },  // 10"    
            {"12.0",  300.0 },  // 12"    
            {"14.0",  350.0 },  // 14"    
            {"16.0",  400.0 },  // 16"    
            {"18.0",  450.0 },  // 18"    
            {"20.0",  500.0 },  // 20"    
            {"22.0",  550.0 },  // 22"    
            {"24.0",  600.0 }   // 24"    
        };


        #endregion

        /// <summary>
        /// Maps a nominal mm string such as "DN 25" or "25" to its fraction text, here "1", through
        /// MMtoInchFractionString. Returns an empty string when the key is missing and throws on
        /// null input. Only a leading DN triggers trimming, so "25 " without the prefix keeps its
        /// space and misses the table.
        /// </summary>
        public static string NominalMMtoInchFraction(string valueMM)
        {
            // clean value
            if (valueMM.StartsWith("DN", StringComparison.InvariantCultureIgnoreCase))
            {
                // Drops the two prefix letters; the Trim then removes the gap in "DN 50", leaving
                // "50".
                valueMM = valueMM.Substring(2);
                valueMM = valueMM.Trim();
            }

            string getval = "";

            // Keys are compared as text, so "65" and "66.7" hit while "65.0" does not.
            if (MMtoInchFractionString.TryGetValue(valueMM, out  getval))
                return getval;
            else return "";
        }

        /// <summary>
        /// Reverse of NominalMMtoInchFraction: scans the values of MMtoInchFractionString and
        /// returns the key of the first matching fraction, e.g. "3/4"" becomes "3/4" and then "20".
        /// Returns an empty string when nothing matches and throws on null input.
        /// </summary>
        public static string NominalInchFractiontoMM(string valueInch)
        {
            // clean value
            if (valueInch.EndsWith("\"", StringComparison.InvariantCultureIgnoreCase))
            {
                // Trim('"') strips double quotes from both ends and the next Trim strips
                // whitespace. Input with a space after the quote fails the EndsWith test and is
                // compared unchanged.
                valueInch = valueInch.Trim('"');
                valueInch = valueInch.Trim();
            }

            // invert
            foreach (KeyValuePair<string, string> val in MMtoInchFractionString)
            {
                // Ordinal, case-sensitive match, so "1-1/4" misses "1 1/4". "2 1/2" is the value
                // of both "65" and "66.7", so the result is whichever of those keys the dictionary
                // enumerates first.
                if (val.Value.Equals(valueInch)) return val.Key;
            }
            return "";
        }

        /// <summary>
        /// Turns a nominal mm string into a decimal inch string, preferring the table key whose mm
        /// value lies within 0.001 of the input. With "US", "66.7" gives "2.5". With any other
        /// assortment 66.7 has no entry and falls back to 66.7 / 25.4 = 2.626, printed "2.6".
        /// </summary>
        public static string NominalMMtoInch(string valueMM, string assortment)
        {
            string outputvalue = "";     // double to string, dump all post point value
            // Left at 0 when valueMM does not parse, because the TryParse result is ignored.
            // NumberStyles.Any under the invariant culture reads a comma as a thousands separator,
            // so "66,7" becomes 667.
            double doubleMMValue;

            // mm
            double.TryParse(valueMM, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out doubleMMValue);

            Dictionary<string, string> specificAssortment;

            // Equals is ordinal and case-sensitive, so "us" or " US" selects the metric table; a
            // null assortment throws.
            if (assortment.Equals("US")) specificAssortment = InchtoMMString_Imperial;
            else specificAssortment = InchtoMMString_Metric;

            // first search inch double table since it is then exact value
            // write from mm to inch only if exact value
            foreach (KeyValuePair<string, string> valinch in specificAssortment)
            {
                double valuedoub;
                double.TryParse(valinch.Value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out valuedoub);

                // A tolerance is used because parsed decimals such as 66.7 are not exact in
                // binary. An input of 0 matches nothing, since no table value is below 6.
                if (Math.Abs(valuedoub - doubleMMValue) < 0.001)
                {
                    // The key is the inch text as stored, e.g. "2.0" for 50 mm, not "2".
                    outputvalue = valinch.Key;
                    // Table mm values are at least 1 apart, so at this tolerance an input can
                    // match at most one row.
                    break;
                }
            }

            // if not find, calculate inch value
            if (outputvalue.Equals(""))
            {
                // This local hides the class constant inchvalue within the block, so the constant
                // plays no part here.
                double inchvalue;

                // mm
                double.TryParse(valueMM, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out inchvalue);
                // Example: "12" is absent from both inch tables, so 12 / 25.4 = 0.472 is used.
                inchvalue /= InchtoMMFact;

                // The "0.#" format keeps one rounded decimal, giving "0.5" for 0.472 and "0" for
                // unparseable input.
                outputvalue = inchvalue.ToString("0.#", CultureInfo.InvariantCulture);
            }

            return outputvalue;
        }

        /// <summary>
        /// Inverse of NominalMMtoInch: parses the inch string and returns the mm text of the table
        /// key within 0.001 of it, so "2", "2.0" and "2.00" all yield "50". With "US", "2.5" gives
        /// "66.7"; otherwise it gives "65".
        /// </summary>
        public static string NominalInchtoMM(string valueInch, string assortment)
        {
            string outputvalue = "";     // double to string, dump all post point value
            double doubleInchValue;

            // inch
            double.TryParse(valueInch, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out doubleInchValue);

            Dictionary<string, string> specificAssortment;

            if (assortment.Equals("US")) specificAssortment = InchtoMMString_Imperial;
            else specificAssortment = InchtoMMString_Metric;

            // first search inch double table since it is then exact value
            // write from inch to mm only if exact value
            foreach (KeyValuePair<string, string> valmm in specificAssortment)
            {
                double valuedoub;
                // Keys are parsed as numbers, so matching is by value rather than by spelling,
                // unlike the dictionary lookups in the Double methods.
                double.TryParse(valmm.Key, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out valuedoub);

                if (Math.Abs(valuedoub - doubleInchValue) < 0.001)
                {
                    outputvalue = valmm.Value;
                    break;
                }
            }

            // if not find, calculate mm value
            if (outputvalue.Equals(""))
            {
                double mmvalue;

                // inch
                double.TryParse(valueInch, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out mmvalue);
                // Example: "9" has no table key, so 9 × 25.4 = 228.6 is returned as "228.6", and
                // "0.46875" becomes 11.90625, printed "11.9".
                mmvalue *= InchtoMMFact;

                outputvalue = mmvalue.ToString("0.#", CultureInfo.InvariantCulture);
            }

            return outputvalue;
        }

        /// <summary>
        /// Looks an ETIM value code up in the table for the assortment and returns its mm text, or
        /// an empty string when the code is missing. The two tables differ only in the one code
        /// mapped to 66.7 or 65. A null code makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static string ETIMInchtoMM(string ETIMValue, string assortment)
        {
            Dictionary<string, string> specificAssortment;

            if (assortment.Equals("US")) specificAssortment = ETIMInchtoMMString_Imperial;
            else specificAssortment = ETIMInchtoMMString_Metric;


            string getval = "";

            if (specificAssortment.TryGetValue(ETIMValue, out getval))
                return getval;
            else return "";
        }

        /// <summary>
        /// Plain multiplication with no table, so "2.5" gives 63.5 rather than the nominal "65" or
        /// "66.7". "#0.#" keeps one decimal and prints 0 for unparseable text.
        /// </summary>
        public static string NominalInchtoMMStringNoMapping(string valueInch)
        {
            double mmvalue;
            double.TryParse(valueInch, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out mmvalue);

            mmvalue *= InchtoMMFact;
            return mmvalue.ToString("#0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same arithmetic as NominalInchtoMMStringNoMapping without rounding, e.g. "1.25" returns
        /// 31.75.
        /// </summary>
        public static double NominalInchtoMMDoubleNoMapping(string valueInch)
        {
            double mmvalue;
            double.TryParse(valueInch, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out mmvalue);

            // The compound assignment yields the new product, so this returns the parsed value ×
            // 25.4.
            return mmvalue *= InchtoMMFact;
        }

        /// <summary>
        /// Divides by 25.4 with no table, e.g. "50" returns 1.9685 rather than the nominal 2.0.
        /// </summary>
        public static double NominalMMtoInchDoubleNoMapping(string valueMM)
        {
            double mmvalue;
            double.TryParse(valueMM, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out mmvalue);

            mmvalue /= InchtoMMFact;
            return mmvalue;
        }

        /// <summary>
        /// Returns the nominal inch size from MMtoInchDoub when valueMM is spelled as a key,
        /// otherwise the exact quotient. "50" gives 2.0, but "50.0" misses the key and gives
        /// 1.9685.
        /// </summary>
        public static double NominalMMtoInchDouble(string valueMM)
        {
            // The -1 is never returned: TryGetValue sets getval to 0 on a miss and TryParse then
            // overwrites it, so unparseable input yields 0.
            double getval = -1;
            if (MMtoInchDoub.TryGetValue(valueMM, out getval)) { }
            else
            {
                double.TryParse(valueMM, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out getval);
                getval /= InchtoMMFact;
            }
            return getval;
        }

        /// <summary>
        /// Looks up the exact key text, so "2.0" gives 50.0 while "2" misses and falls back to 2 ×
        /// 25.4 = 50.8. With "US", "2.5" gives 66.7; otherwise it gives 65.0.
        /// </summary>
        public static double NominalInchtoMMDouble(string valueInch, string assortment)
        {
            Dictionary<string, double> specificAssortment;

            if (assortment.Equals("US")) specificAssortment = InchtoMMDoub_Imperial;
            else specificAssortment = InchtoMMDoub_Metric;

            double getval = -1;
            if (specificAssortment.TryGetValue(valueInch, out getval)) { }
            else
            {
                double.TryParse(valueInch, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out getval);
                getval *= InchtoMMFact;
            }
            return getval;
        }

        /// <summary>
        /// Returns the mm text MMtoInchInMMString lists for a nominal mm key, e.g. "25" gives
        /// "25.4". Returns an empty string on a miss, for instance "550", which that table lacks.
        /// </summary>
        public static string NominalMMtoInchinMM(string valueMM)
        {
            string outputvalue = "";
            string getval = "";

            if (MMtoInchInMMString.TryGetValue(valueMM, out getval)) outputvalue = getval;
            return outputvalue;
        }
    }
}
