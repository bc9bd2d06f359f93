/*
 * Record shape for a type D item that holds ETIM entries and per-port "etim-mc" entries. Its
 * lookups turn a CSV row (CSVInfoStruct) or a fixed code into a value string. FindEtimByCode and
 * FindEtimMCByCode scan their list for a code. FindEtimMCValue tries the row's drawing code first
 * and then the code lookup. The connection, contour and outer-diameter helpers chain these lookups
 * with fixed fallback codes. Every scan uses the same unit filter keyed by the metric flag. When
 * decode is set, values beginning with "EV" or "EF" are swapped for their valueDescription.
 */
using CalvoMex.BLogic;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using static CalvoMex.Data.RALRETIAClassTemplate;

namespace CalvoMex.Data
{
    // Type D class contains Etim and etimmc
    public class AlgoliaClassItemMainD
    {
        public string distinctID { get; set; }
        public string objectType { get; set; }
        public string partType { get; set; }
        public bool isCompressed { get; set; }
        public string compressed { get; set; }
        public List<ItemMainD_Etim> etim { get; set; }
        /// <summary>
        /// Newtonsoft maps the hyphenated JSON names "etim-mc", "revit-family" and "bim-status"
        /// onto these properties, since a C# name cannot contain a hyphen.
        /// </summary>
        [JsonProperty("etim-mc")]
        public List<ItemMainD_EtimMC> etimmc { get; set; }
        [JsonProperty("revit-family")]
        public string revitfamily { get; set; }
        [JsonProperty("bim-status")]
        public string bimstatus { get; set; }
        public string objectID { get; set; }

        /// <summary>
        /// Matches etim-mc entries on ETIMMCCode, ignoring case, and also on portNo when a port is
        /// known. The first matching entry with a non-null value decides the result. An empty
        /// value, or an empty valueDescription after decoding, returns false without trying later
        /// entries.
        /// </summary>
        public bool FindEtimMCByCode(CSVInfoStruct csvInfo, bool metric, bool decode, out string value)
        {
            if (etimmc != null)
            {
                // The port comes from csvInfo.PortNo when it is set, or else from a trailing 1 to
                // 4 on DrawingCode, so "AB3" gives "3". Otherwise it stays "", and entries for any
                // port match.
                string portNo = "";
                if (csvInfo.PortNo != null)
                {
                    portNo = csvInfo.PortNo;
                }
                else if (csvInfo.DrawingCode.EndsWith("1") || csvInfo.DrawingCode.EndsWith("2") || csvInfo.DrawingCode.EndsWith("3") || csvInfo.DrawingCode.EndsWith("4"))
                {
                    portNo = csvInfo.DrawingCode.Substring(csvInfo.DrawingCode.Length - 1);
                }

                foreach (ItemMainD_EtimMC inp in etimmc)
                {
                    // An entry passes the unit filter if its unit is null or is neither "mm" nor a
                    // double quote. It also passes if the unit is "mm" with metric set, or a
                    // double quote with metric clear. So with metric true an inch entry is
                    // skipped, and a later "mm" entry for the same code can still match.
                    if (inp.code != null && inp.code.Equals(csvInfo.ETIMMCCode, System.StringComparison.InvariantCultureIgnoreCase) &&
                        (inp.unit == null || (inp.unit != null && !inp.unit.Equals("mm") && !inp.unit.Equals("\"") || (metric && inp.unit.Equals("mm")) || (!metric && inp.unit.Equals("\"")))))
                    {
                        if (portNo == "" || (inp.portNo != null && inp.portNo.Equals(portNo)))
                        {
                            if(inp.value != null)
                            {
                                value = inp.value;
                                if (decode)
                                {
                                    // Decoding replaces a value that starts with "EV" or "EF"
                                    // (ignoring case) by valueDescription. A null valueDescription
                                    // becomes "", which makes the method return false.
                                    if (value.StartsWith("EV", System.StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("EF", System.StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        value = inp.valueDescription ?? "";
                                    }
                                }

                                return !value.Equals("");
                            }
                        }
                    }
                }
            }
            value = "";
            return false;
        }
        /// <summary>
        /// First looks for an etim-mc entry whose drawingCode equals csvInfo.DrawingCode exactly,
        /// ignoring ports, with the same unit filter and decoding. A matched entry with an empty
        /// value returns false at once. Only when no entry with a value matches does it fall back
        /// to FindEtimMCByCode, and only if ETIMMCCode is not "".
        /// </summary>
        public bool FindEtimMCValue(CSVInfoStruct csvInfo, bool metric, bool decode, out string value)
        {
            if (csvInfo.DrawingCode != "" && etimmc != null)
            {
                foreach (ItemMainD_EtimMC inp in etimmc)
                {
                    if (inp.drawingCode != null && inp.drawingCode.Equals(csvInfo.DrawingCode) &&
                        (inp.unit == null || (inp.unit != null && !inp.unit.Equals("mm") && !inp.unit.Equals("\"") || (metric && inp.unit.Equals("mm")) || (!metric && inp.unit.Equals("\"")))))
                    {
                        if (inp.value != null)
                        {
                            value = inp.value;
                            if (decode)
                            {
                                if (value.StartsWith("EV", System.StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("EF", System.StringComparison.InvariantCultureIgnoreCase))
                                {
                                    value = inp.valueDescription ?? "";
                                }
                            }

                            return !value.Equals("");
                        }
                    }
                }
            }
            if (csvInfo.ETIMMCCode != "")
            {
                return FindEtimMCByCode(csvInfo, metric, decode, out value);
            }
            value = "";
            return false;
        }
        /// <summary>
        /// Runs the same scan as FindEtimMCByCode over the etim list, without ports. The first
        /// entry with the code (ignoring case), an accepted unit and a non-null value decides the
        /// result.
        /// </summary>
        public bool FindEtimByCode(string code, bool metric, bool decode, out string value)
        {
            if (etim != null)
            {
                foreach (ItemMainD_Etim inp in etim)
                {
                    if (inp.code != null && inp.code.Equals(code, System.StringComparison.InvariantCultureIgnoreCase) &&
                        (inp.unit == null || (inp.unit != null && !inp.unit.Equals("mm") && !inp.unit.Equals("\"") || (metric && inp.unit.Equals("mm")) || (!metric && inp.unit.Equals("\"")))))
                    {
                        if (inp.value != null)
                        {
                            value = inp.value;
                            if (decode)
                            {
                                if (value.StartsWith("EV", System.StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("EF", System.StringComparison.InvariantCultureIgnoreCase))
                                {
                                    value = inp.valueDescription ?? "";
                                }
                            }

                            return !value.Equals("");
                        }
                    }
                }
            }
            value = "";
            return false;
        }

        /// <summary>
        /// Parses label as a port number, and a non-numeric label returns false. Ports 1 to 4 each
        /// try their own code first, and every case then falls back to two shared codes in order.
        /// For example, "2" tries EF000322, then EF000443, then EF022472. Every lookup passes
        /// metric as false, so entries in "mm" are never accepted.
        /// </summary>
        public bool FindConnectionCode(string label, bool decode, string templateKey, out string value)
        {
            if (int.TryParse(label, out int lbl))
            {
                string portno = "";
                // Zero and negative numbers leave portno empty, as do numbers above 4 in effect,
                // so they match no port branch and go straight to the shared codes.
                if (lbl > 0)
                {
                    portno = lbl.ToString();
                }

                if (etim != null && etim.Count() > 0)
                {
                    if (portno.Equals("1"))
                    {
                        if (FindEtimByCode("EF000321", false, decode, out string val))
                        {
                            value = val;
                            return true;
                        }
                    }
                    else if (portno.Equals("2"))
                    {
                        if (FindEtimByCode("EF000322", false, decode, out string val))
                        {
                            value = val;
                            return true;
                        }
                    }
                    else if (portno.Equals("3"))
                    {
                        if (FindEtimByCode("EF020065", false, decode, out string val))
                        {
                            value = val;
                            return true;
                        }
                    }
                    else if (portno.Equals("4"))
                    {
                        if (FindEtimByCode("EF020066", false, decode, out string val))
                        {
                            value = val;
                            return true;
                        }
                    }

                    if (FindEtimByCode("EF000443", false, decode, out string val2))
                    {
                        value = val2;
                        return true;
                    }

                    if (FindEtimByCode("EF022472", false, decode, out string val3))
                    {
                        value = val3;
                        return true;
                    }
                }
            }
            value = "";
            return false;
        }

        /// <summary>
        /// Works like FindConnectionCode, but label is a segment count from 1 to 3 with one code
        /// each, and decoding is always on. The only fallback applies when
        /// RALRETIAClassTemplate.GetCSVMCCode gives MC000009 or MC000019 for templateKey. Counts
        /// outside 1 to 3 reach that fallback directly.
        /// </summary>
        public bool FindContourCode(string label, string templateKey, out string value)
        {
            if (int.TryParse(label, out int lbl))
            {
                string segments = "";
                if (lbl > 0)
                {
                    segments = lbl.ToString();
                }

                if (etim != null && etim.Count() > 0)
                {
                    if (segments.Equals("1"))
                    {
                        if (FindEtimByCode("EF013560", false, true, out string val))
                        {
                            value = val;
                            return true;
                        }
                    }
                    else if (segments.Equals("2"))
                    {
                        if (FindEtimByCode("EF013561", false, true, out string val))
                        {
                            value = val;
                            return true;
                        }
                    }
                    else if (segments.Equals("3"))
                    {
                        if (FindEtimByCode("EF013562", false, true, out string val))
                        {
                            value = val;
                            return true;
                        }
                    }
                    
                    if (RALRETIAClassTemplate.GetCSVMCCode(templateKey, out string csvmccode))
                    {
                        if (csvmccode.Equals("MC000009") || csvmccode.Equals("MC000019"))
                        {
                            if (FindEtimByCode("EF025254", false, true, out string val))
                            {
                                value = val;
                                return true;
                            }
                        }
                    }
                }
            }
            value = "";
            return false;
        }

        /// <summary>
        /// Find the Outer Diameter value in order of alternate available value in Etim.
        /// </summary>
        /// <param name="value">Outer Diameter value found.</param>
        /// <returns>True if value is found.</returns>
        public bool FindEtimOuterDiameterValue(CSVInfoStruct csvInfo, bool metric, out string value, out bool skip)
        {
            // skip is set to false here, and nothing below changes it.
            skip = false;
            value = "";
            // A drawing code of two characters or fewer skips every lookup and ends with "0" and
            // false. The port is the third character, so "AB2X" gives "2".
            if (csvInfo.DrawingCode.Length > 2)
            {
                string portno = csvInfo.DrawingCode[2].ToString();

                // The first steps form an else-if chain: the etim-mc lookup, then the row's own
                // ETIMCode, then one port-specific code for ports 1 to 4. Each step runs only when
                // the ones before it found nothing.
                if (FindEtimMCValue(csvInfo, metric, true, out string val))
                {
                    value = val;
                }
                else if (FindEtimByCode(csvInfo.ETIMCode, metric, true, out string val2))
                {
                    value = val2;
                }
                else if (portno.Equals("1"))
                {
                    if (FindEtimByCode("EF020122", metric, true, out string val3))
                    {
                        value = val3;
                    }
                }
                else if (portno.Equals("2"))
                {
                    if (FindEtimByCode("EF020123", metric, true, out string val3))
                    {
                        value = val3;
                    }
                }
                else if (portno.Equals("3"))
                {
                    if (FindEtimByCode("EF020124", metric, true, out string val3))
                    {
                        value = val3;
                    }
                }
                else if (portno.Equals("4"))
                {
                    if (FindEtimByCode("EF020125", metric, true, out string val3))
                    {
                        value = val3;
                    }
                }

                // The three general codes below are tried in turn only while value is still empty,
                // so the first one found wins.
                if (value.Equals(""))
                {
                    if (FindEtimByCode("EF006272", metric, true, out string val4))
                    {
                        value = val4;
                    }
                }

                if (value.Equals(""))
                {
                    if (FindEtimByCode("EF020126", metric, true, out string val5))
                    {
                        value = val5;
                    }
                }

                if (value.Equals(""))
                {
                    if (FindEtimByCode("EF020026", metric, true, out string val6))
                    {
                        value = val6;
                    }
                }
            }

            // An empty result is reported as "0" with false.
            if (value.Equals(""))
            {
                value = "0";
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The lookups compare code, feed unit to the metric filter, and use valueDescription in place
    /// of value when decoding.
    /// </summary>
    public class ItemMainD_Etim
    {
        public string code { get; set; }
        public string value { get; set; }
        public string valueDescription { get; set; }
        public string unit { get; set; }
    }

    /// <summary>
    /// Has the same fields as ItemMainD_Etim plus portNo and drawingCode, which let
    /// FindEtimMCByCode and FindEtimMCValue target one port or one drawing code.
    /// </summary>
    public class ItemMainD_EtimMC
    {
        public string code { get; set; }
        public string portNo { get; set; }
        public string drawingCode { get; set; }
        public string valueDescription { get; set; }
        public string value { get; set; }
        public string unit { get; set; }
    }
}
