/*
 * Builds the CSV lookup table that a Revit family is created from, and works out which diameter
 * combination the family should default to. CreateCSV picks a source: catalog item groups, a
 * generic resource, or a pipe type. It then writes the text to disk, but only in CreateFamily
 * mode. For item groups, ItemGroupList2CSV fills the header and calls ItemGroupList2CSVPhase once,
 * or twice when the colour filter is cleared for a second pass. FindMinMaxDiam then reads the
 * "ND1_… Angle_…" combination strings collected along the way. GetFeatureValue and
 * FindEtimNominalDiameterValue turn one header column of one item into a CSV-ready cell, using the
 * per-port strings held in CSVStringsStruct.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using System;
using NumberStyles = System.Globalization.NumberStyles;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using CalvoMex.Data;
using DialogResult = Autodesk.Revit.UI.TaskDialogResult;
using Newtonsoft.Json.Linq;
using Log = System.Diagnostics.Debug;
using System.Globalization;

namespace CalvoMex.BLogic
{
    public partial class RevitImport
    {
        /// <summary>
        /// Chooses a default combination and reports the smallest and largest parsed ND value
        /// across all combinations. A caller-supplied non-empty defaultDiams is kept and only
        /// min/max are computed. Otherwise three ranked searches run, and after them the first
        /// entry is taken, so an empty list makes First() throw in that case.
        /// </summary>
        private void FindMinMaxDiam(List<string> diamAngleCombinations, bool nominalUseOuter, ref string defaultDiams, out string minDiam, out string maxDiam)
        {
            // Start values that any real diameter replaces. If no token parses, the outputs stay
            // "10000" and "0".
            double minD = 10000;
            double maxD = 0;

            // An empty defaultDiams triggers the search. A caller value is left untouched.
            if (defaultDiams.Equals(""))
            {
                foreach (string d in diamAngleCombinations)
                {
                    // Only combinations that begin with port 1's nominal diameter qualify, and
                    // they must either carry no angle or carry a 90 degree angle. So "ND1_50
                    // Angle_45" is rejected, while "ND1_50 Angle_90" and "ND1_50 ND2_50" pass.
                    if (d.StartsWith("ND1_", true, null) && (!d.Contains("Angle_") || d.Contains("Angle_90")))
                    {
                        // Check Do1 first - default custom diameters are DN50 or D60.3 (Assortment Metric source)
                        bool nd1 = false;
                        if (nominalUseOuter)
                        {
                            // With nominalUseOuter, combinations are keyed by the outer diameter
                            // in mm, so several outer sizes stand for the same first-choice size.
                            // The trailing space stops "ND1_63 " from matching "ND1_630".
                            nd1 = (d.StartsWith("ND1_63 ", true, null) || (d.StartsWith("ND1_60.3 ", true, null)) || (d.StartsWith("ND1_54 ", true, null)));
                        }
                        else
                        {
                            nd1 = (d.StartsWith("ND1_50 ", true, null));
                        }
                        if (nd1)
                        {
                            defaultDiams = d;
                            break;
                        }
                    }
                }
                // The second-ranked sizes are tried only when the first pass found nothing. Within
                // this pass the primary size is preferred per entry, and the larger alternative is
                // tested only when the primary does not match.
                if (defaultDiams.Equals(""))
                {
                    foreach (string d in diamAngleCombinations)
                    {
                        if (d.StartsWith("ND1_", true, null) && (!d.Contains("Angle_") || d.Contains("Angle_90")))
                        {
                            // Check Do2 second - default custom diameters are DN100 or D114.3 (Assortment Metric source)
                            bool nd2 = false;
                            if (nominalUseOuter)
                            {
                                nd2 = (d.StartsWith("ND1_114.3 ", true, null) || (d.StartsWith("ND1_108 ", true, null)));
                            }
                            else
                            {
                                nd2 = (d.StartsWith("ND1_100 ", true, null));
                            }
                            // The alternative size is checked on the same entry. So whichever
                            // entry comes first in the list and matches either size wins, not
                            // necessarily the primary size.
                            if (!nd2)
                            {
                                if (nominalUseOuter)
                                {
                                    nd2 = (d.StartsWith("ND1_168.3 ", true, null) || (d.StartsWith("ND1_165.1", true, null)));
                                }
                                else
                                {
                                    nd2 = (d.StartsWith("ND1_150 ", true, null));
                                }
                            }
                            if (nd2)
                            {
                                defaultDiams = d;
                                break;
                            }
                        }
                    }
                }
                // The third-ranked search runs only after the first two found nothing, using the
                // same angle and port-1 filter.
                if (defaultDiams.Equals(""))
                {
                    foreach (string d in diamAngleCombinations)
                    {
                        if (d.StartsWith("ND1_", true, null) && (!d.Contains("Angle_") || d.Contains("Angle_90")))
                        {
                            // Check Do3 third - default custom diameters are DN25 or D33.7 (Assortment Metric source)
                            bool nd3 = false;
                            if (nominalUseOuter)
                            {
                                nd3 = (d.StartsWith("ND1_32 ", true, null) || (d.StartsWith("ND1_33.7 ", true, null)) || (d.StartsWith("ND1_28 ", true, null)));
                            }
                            else
                            {
                                nd3 = (d.StartsWith("ND1_25 ", true, null));
                            }
                            if (nd3)
                            {
                                defaultDiams = d;
                                break;
                            }
                        }
                    }
                }
                // The fallback is the first combination, whatever its angle or diameter.
                if (defaultDiams.Equals(""))
                {
                    // Else, use first
                    defaultDiams = diamAngleCombinations.First();
                }
            }
            // Every ND token of every combination is scanned, including ND2 to ND4 and entries
            // with any angle. So min/max cover all ports, not just the default's port 1.
            foreach (string d in diamAngleCombinations)
            {
                string[] formulaSplit = d.Split(' ');
                foreach (string s in formulaSplit)
                {
                    if (s.StartsWith("ND", true, null))
                    {
                        double value;
                        // Parses the text after the first underscore with the invariant culture.
                        // For "ND2_114.3" the value is 114.3. Tokens such as "NT1_1" or "Angle_90"
                        // never reach here because they do not start with "ND". A value that fails
                        // to parse is silently ignored.
                        if (double.TryParse(s.Substring(s.IndexOf("_") + 1, s.Length - s.IndexOf("_") - 1), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                        {
                            if (value < minD)
                            {
                                minD = value;
                            }
                            if (value > maxD)
                            {
                                maxD = value;
                            }
                        }
                    }
                }
            }
            // Invariant formatting keeps a dot decimal separator, for example "60.3", regardless
            // of the Windows locale.
            minDiam = minD.ToString(CultureInfo.InvariantCulture);
            maxDiam = maxD.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces the full CSV text (header plus rows) from catalog item groups, and collects the
        /// diameter/angle combinations of every row. It returns false and an empty csvString when
        /// the template is unknown or no phase produced rows.
        /// </summary>
        public bool ItemGroupList2CSV(RevitImport.FamilyCreateMode mode, List<AlgoliaClassItemGroup> itemGroupList, AlgoliaClassItem item, CatalogusSettings settings, RALRETIAClassItemFilter itemFilter, string templateKey, string templateName, bool nominalUseOuter, bool nominalUseOuterDN,
                                         out string csvString, out List<string> diamAngleCombinations, out string defaultDiams, out string minDiam, out string maxDiam, out AlgoliaClassItem firstItem)
        {
            firstItem = null;
            minDiam = "";
            maxDiam = "";
            defaultDiams = "";
            diamAngleCombinations = new List<string>();
            csvString = "";

            // An empty templateKey or a header lookup that yields nothing both stop the method
            // before any row work.
            string CSVHeader = GetCSVHeader(templateKey);
            bool swapDuplicate = RALRETIAClassTemplate.GetTemplateSwapDuplicate(templateKey);

            bool OK = (templateKey != "" && CSVHeader != "");

            if (OK)
            {
                // OK is reset so that success depends only on a phase producing rows, not on the
                // header existing.
                OK = false;

                csvString = CSVHeader + "\r\n";

                // In an imperial project the ND columns are declared in inches, because
                // GetFeatureValue then writes inch fractions into those cells.
                if (!GlobalClass.MyGlobals.rvt_Metric)
                {
                    csvString = csvString.Replace("ND1##length##millimeters", "ND1##length##inches");
                    csvString = csvString.Replace("ND2##length##millimeters", "ND2##length##inches");
                    csvString = csvString.Replace("ND3##length##millimeters", "ND3##length##inches");
                    csvString = csvString.Replace("ND4##length##millimeters", "ND4##length##inches");
                }

                string CSVString;
                string CSVString2;
                // The first phase uses the filter as given. Its defaultDiams output is the only
                // one kept, because the second phase discards its own.
                if (ItemGroupList2CSVPhase(mode, itemGroupList, item, settings, itemFilter, templateKey, templateName, CSVHeader, swapDuplicate, nominalUseOuter, nominalUseOuterDN,
                                           ref diamAngleCombinations, out CSVString, out CSVString2, out firstItem, out defaultDiams))
                {
                    OK = true;
                    csvString = csvString + CSVString;
                    // With swapDuplicate set, the phase also builds a second block of rows, and
                    // that block is appended after the normal rows.
                    if (swapDuplicate)
                    {
                        csvString = csvString + CSVString2;
                    }
                }

                // When a finishing filter is active and the colour filter holds an EV value, a
                // second pass runs with the colour filter blanked. Rows without that colour are
                // then added too. diamAngleCombinations keeps accumulating through the shared ref
                // list.
                if (itemFilter != null && !itemFilter.FinishingFilter.Equals("") && itemFilter.ColorFilter.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
                {
                    string s = itemFilter.ColorFilter;
                    // The filter object belongs to the caller, so its colour value is blanked only
                    // for the second phase and put back afterwards.
                    itemFilter.ColorFilter = "";
                    // The second phase may overwrite firstItem from the first phase.
                    if (ItemGroupList2CSVPhase(mode, itemGroupList, item, settings, itemFilter, templateKey, templateName, CSVHeader, swapDuplicate, nominalUseOuter, nominalUseOuterDN,
                                               ref diamAngleCombinations, out CSVString, out CSVString2, out firstItem, out _))
                    {
                        OK = true;
                        csvString = csvString + CSVString;
                        if (swapDuplicate)
                        {
                            csvString = csvString + CSVString2;
                        }
                    }
                    // Restored whether or not the second phase succeeded.
                    itemFilter.ColorFilter = s;
                }

                if (OK)
                {
                    // An explicitly passed item takes precedence over whatever item a phase
                    // reported first.
                    if (item != null)
                    {
                        firstItem = item;
                    }
                    // Runs only on success, so min/max stay "" when no rows were built.
                    FindMinMaxDiam(diamAngleCombinations, nominalUseOuter, ref defaultDiams, out minDiam, out maxDiam);
                }
            }
            // Clears the header text so a failed build never yields a header-only CSV.
            if (!OK)
            {
                csvString = "";
            }

            return OK;
        }

        /// <summary>
        /// Builds the CSV from a generic resource instead of item groups. Only a generic brand
        /// series loads anything. For any other series OK stays true with an empty csvString, and
        /// no combinations, default or min/max are produced.
        /// </summary>
        public bool ResourceFile2CSV(RevitImport.FamilyCreateMode mode, List<AlgoliaClassItemGroup> itemGroupList, AlgoliaClassItem item, CatalogusSettings settings, RALRETIAClassItemFilter itemFilter, string templateKey, string templateName, bool nominalUseOuter, bool nominalUseOuterDN,
                                               out string csvString, out List<string> diamAngleCombinations, out string defaultDiams, out string minDiam, out string maxDiam, out AlgoliaClassItem firstItem)
        {
            firstItem = null;
            minDiam = "";
            maxDiam = "";
            defaultDiams = "";
            diamAngleCombinations = new List<string>();
            csvString = "";

            string CSVHeader = GetCSVHeader(templateKey);
            bool swapDuplicate = RALRETIAClassTemplate.GetTemplateSwapDuplicate(templateKey);

            bool OK = (templateKey != "" && CSVHeader != "");

            if (OK)
            {
                // settings must be non-null here, since BrandserieKey is read without a check.
                if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(settings.BrandserieKey))
                {
                    OK = LoadGenericCSV(itemGroupList, nominalUseOuterDN, out csvString);
                }
            }

            return OK;
        }

        /// <summary>
        /// Writes the CSV in CreateFamily mode and treats any other mode as a successful dry run.
        /// The directory is created when missing, and an existing file is deleted first.
        /// </summary>
        public bool StoreCSVToFile(RevitImport.FamilyCreateMode mode, string tablePath, string tableName, string csvString)
        {
            bool OK = false;

            if (mode == RevitImport.FamilyCreateMode.CreateFamily)
            {
                // Store csvString to file
                if (!Directory.Exists(tablePath))
                {
                    Directory.CreateDirectory(tablePath);
                }
                string filepath = Path.Combine(tablePath, tableName);
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
                // For Revit 2019 and 2020 the file is written with File.WriteAllText's default
                // UTF-8 encoding. Other target versions get Encoding.Unicode, which is UTF-16
                // little-endian with a byte-order mark.
                if (GlobalClass.MyGlobals.TargetRevitVersion.Equals("2019") || GlobalClass.MyGlobals.TargetRevitVersion.Equals("2020"))
                {
                    File.WriteAllText(filepath, csvString);
                }
                else
                {
                    File.WriteAllText(filepath, csvString, Encoding.Unicode);
                }
                OK = true;
            }
            else
            {
                // Dry run - do nothing
                OK = true;
            }
            return OK;
        }

        /// <summary>
        /// Dispatches to one of the three CSV builders by CSVMode and then persists the result. An
        /// unrecognised CSVMode leaves OK false, so nothing is written. The out values are
        /// initialised first because the pipe-type path sets none of them.
        /// </summary>
        public bool CreateCSV(RevitImport.FamilyCreateMode mode, List<AlgoliaClassItemGroup> itemGroupList, AlgoliaClassItem item, CatalogusSettings settings, RevitImport.CSVCreateMode CSVMode, RALRETIAClassItemFilter itemFilter, string templateKey, string templateName, bool nominalUseOuter, bool nominalUseOuterDN, string tablePath, string tableName,
                              out string defaultDiams, out string minDiam, out string maxDiam, out AlgoliaClassItem firstItem, out List<string> diamAngleCombinations)
        {
            bool OK = false;

            firstItem = null;
            minDiam = "";
            maxDiam = "";
            defaultDiams = "";
            diamAngleCombinations = new List<string>();

            string csvString = "";
            if (CSVMode == RevitImport.CSVCreateMode.CSVFromItemGroups)
            {
                OK = ItemGroupList2CSV(mode, itemGroupList, item, settings, itemFilter, templateKey, templateName, nominalUseOuter, nominalUseOuterDN, out csvString,
                                       out diamAngleCombinations, out defaultDiams, out minDiam, out maxDiam, out firstItem);
            }
            else if (CSVMode == RevitImport.CSVCreateMode.CSVFromResource)
            {
                OK = ResourceFile2CSV(mode, itemGroupList, item, settings, itemFilter, templateKey, templateName, nominalUseOuter, nominalUseOuterDN, out csvString,
                                      out diamAngleCombinations, out defaultDiams, out minDiam, out maxDiam, out firstItem);
            }
            else if (CSVMode == RevitImport.CSVCreateMode.CSVFromPipeType)
            {
                // The pipe-type path fills only csvString, so defaultDiams, min/max, firstItem and
                // the combinations keep their empty defaults.
                OK = PipeType2CSVforBendablePipe(templateKey, itemGroupList, out csvString);
            }

            // The mode check here and the one inside StoreCSVToFile agree, so a dry run never
            // touches the disk.
            if (OK && mode == RevitImport.FamilyCreateMode.CreateFamily)
            {
                // Store csvString to file
                OK = StoreCSVToFile(mode, tablePath, tableName, csvString);
            }

            return OK;
        }

        /// <summary>
        /// Removes a written table after use. When the Special_LANDELIA_User license flag is set,
        /// the file is instead moved to a random-prefixed name in the same folder, for example
        /// "ab12cd34.xyz_Table.csv". A missing file is ignored.
        /// </summary>
        public void RenameCSV(string tablePath, string tableName)
        {
            string filePath = Path.Combine(tablePath, tableName);
            if (File.Exists(filePath))
            {
                if (GlobalClass.MyGlobals.MyLicense.Special_LANDELIA_User)
                {
                    FileInfo fi = new FileInfo(filePath);
                    string randomName = Path.GetRandomFileName();
                    // The path is joined with a literal backslash, so this assumes Windows paths.
                    fi.MoveTo(fi.Directory.FullName + '\\' + randomName + "_" + tableName);
                }
                else
                {
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Resets every per-port string before a row is built, so values from the previous item
        /// cannot leak into the next one. Each port's nominal-outer flag starts from the caller's
        /// setting.
        /// </summary>
        private void InitCSVStrings(ref CSVStringsStruct csvStrings, bool nominalUseOuter)
        {
            csvStrings.CV1String = "";
            csvStrings.CV2String = "";
            csvStrings.CV3String = "";
            csvStrings.CV4String = "";
            csvStrings.Do1String = "";
            csvStrings.Do2String = "";
            csvStrings.Do3String = "";
            csvStrings.Do4String = "";
            csvStrings.ND1String = "";
            csvStrings.ND2String = "";
            csvStrings.ND3String = "";
            csvStrings.ND4String = "";
            csvStrings.Do1NominalOuter = nominalUseOuter;
            csvStrings.Do2NominalOuter = nominalUseOuter;
            csvStrings.Do3NominalOuter = nominalUseOuter;
            csvStrings.Do4NominalOuter = nominalUseOuter;
            // Only ports 1 and 2 carry a DN-to-inch flag. The NT branch of GetFeatureValue reads
            // these flags only for those ports.
            csvStrings.Do1NominalOuterByDNtoInch = false;
            csvStrings.Do2NominalOuterByDNtoInch = false;
        }

        /// <summary>
        /// Ignores its argument and always reports true.
        /// </summary>
        public bool CheckCVNominalOuter(string cvstring)
        {
            return true;
        }

        /// <summary>
        /// Returns the CSV cell text for one header feature of one item. diamAngleCombination
        /// reports the ND, NT or angle token the row contributes to FindMinMaxDiam. skip comes back
        /// true when the nominal-diameter lookup says the row should be dropped. Text cells are
        /// CSV-quoted; numeric cells use a dot decimal separator.
        /// </summary>
        public string GetFeatureValue(CSVStringsStruct csvStrings, RALRETIAClassTemplate.CSVInfoStruct csvInfo, string feature, string brandserieKey, string productLineDesc,
                                      AlgoliaClassItemGroup itemGroup, AlgoliaClassItemGroupMainA itemGroupA, AlgoliaClassItem item, AlgoliaClassItemMainA itemA, AlgoliaClassItemMainB itemB,
                                      AlgoliaClassItemMainD itemD, string templateKey, string templateName, out string diamAngleCombination, out bool skip)
        {
            diamAngleCombination = "";

            // Reduces the header to its bare feature name: "ND1##length##millimeters" becomes
            // "ND1", and "l1_##length##millimeters" becomes "l1" once the trailing underscore is
            // trimmed. A '#' at position 0 is not cut.
            string ft = feature.Trim(' ');
            int pos = ft.IndexOf("#");
            if (pos > 0)
            {
                ft = ft.Substring(0).Substring(0, pos);
                ft = ft.TrimEnd("_".ToCharArray());
            }

            string value = "";
            skip = false;

            // metric stays true here, so ETIM lookups are always requested in metric units; only
            // the ND output is converted later for imperial projects.
            bool metric = true;
            if (feature.StartsWith("ND"))
            {
                // ND = Nominal diameter (DN)
                if (csvStrings.Do1NominalOuter && csvInfo.CSVHeader[2].ToString().Equals("1"))
                {
                    value = csvStrings.ND1String;
                    diamAngleCombination = ft + "_" + value;
                }
                else if (csvStrings.Do2NominalOuter && csvInfo.CSVHeader[2].ToString().Equals("2"))
                {
                    value = csvStrings.ND2String;
                    diamAngleCombination = ft + "_" + value;
                }
                else if (csvStrings.Do3NominalOuter && csvInfo.CSVHeader[2].ToString().Equals("3"))
                {
                    value = csvStrings.ND3String;
                    diamAngleCombination = ft + "_" + value;
                }
                else if (csvStrings.Do4NominalOuter && csvInfo.CSVHeader[2].ToString().Equals("4"))
                {
                    value = csvStrings.ND4String;
                    diamAngleCombination = ft + "_" + value;
                }
                else
                {
                    string nd;
                    // Without a prepared value, the nominal diameter comes from ETIM.
                    // onlyNomValue=true reduces it to a bare number and may set skip.
                    if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, csvInfo, feature, metric, true, brandserieKey,
                                                     out nd, out skip))
                    {
                        if (GlobalClass.MyGlobals.rvt_Metric)
                        {
                            value = nd;
                            diamAngleCombination = ft + "_" + value;
                        }
                        else
                        {
                            // Convert ND mm value to clean Imperial fraction
                            diamAngleCombination = ft + "_" + nd;
                            value = RevitHelperUnits.NominalMMtoInchFraction(nd);
                        }
                    }
                }
            }
            else if (feature.StartsWith("DN"))
            {
                string nd;
                // DN columns take the full ETIM text (onlyNomValue=false) and quote it as a CSV
                // string.
                if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, csvInfo, feature, metric, false, brandserieKey,
                                                 out nd, out skip))
                {
                    value = nd;
                    // CSV escaping used throughout: commas become spaces, quotes are doubled, and
                    // the whole is wrapped. For example, 2" becomes "2""".
                    value = value.Replace(",", " ");
                    value = value.Replace("\"", "\"\"");
                    value = "\"" + value + "\"";
                }
            }
            else if (feature.StartsWith("NT"))
            {
                // NT = Nominal outer diameter instead of nominal diameter (DN)
                if (csvInfo.CSVHeader[2].ToString().Equals("1"))
                {
                    // A port's NT cell is "1" when its nominal-outer flag is set and, for ports 1
                    // and 2, when it was not derived through DN-to-inch. Otherwise the cell is
                    // "0". A header whose digit is not 1 to 4 leaves the cell empty and adds no
                    // combination.
                    value = "0";
                    if (csvStrings.Do1NominalOuter && !csvStrings.Do1NominalOuterByDNtoInch)
                    {
                        value = "1";
                    }
                }
                if (csvInfo.CSVHeader[2].ToString().Equals("2"))
                {
                    value = "0";
                    if (csvStrings.Do2NominalOuter && !csvStrings.Do2NominalOuterByDNtoInch)
                    {
                        value = "1";
                    }
                }
                if (csvInfo.CSVHeader[2].ToString().Equals("3"))
                {
                    value = "0";
                    if (csvStrings.Do3NominalOuter)
                    {
                        value = "1";
                    }
                }
                if (csvInfo.CSVHeader[2].ToString().Equals("4"))
                {
                    value = "0";
                    if (csvStrings.Do4NominalOuter)
                    {
                        value = "1";
                    }
                }
                if (!value.Equals(""))
                {
                    diamAngleCombination = ft + "_" + value;
                }
            }
            else if (feature.StartsWith("CV"))
            {
                // CV columns copy the per-port string prepared before this call. A port digit
                // outside 1 to 4 gives an empty cell.
                if (csvInfo.CSVHeader[2].ToString().Equals("1"))
                {
                    value = csvStrings.CV1String;
                }
                if (csvInfo.CSVHeader[2].ToString().Equals("2"))
                {
                    value = csvStrings.CV2String;
                }
                if (csvInfo.CSVHeader[2].ToString().Equals("3"))
                {
                    value = csvStrings.CV3String;
                }
                if (csvInfo.CSVHeader[2].ToString().Equals("4"))
                {
                    value = csvStrings.CV4String;
                }
            }
            else if (feature.StartsWith("C") && feature.Contains("_Description"))
            {
                // Description columns such as "C1_Description" keep the port digit at index 1
                // rather than 2. The port's CV value is turned into descriptive text and quoted;
                // an empty CV gives a quoted empty cell.
                if (csvInfo.CSVHeader[1].ToString().Equals("1") && !csvStrings.CV1String.Equals(""))
                {
                    value = RALRETIAClassEtimDesc.GetEtimDesc(csvStrings.CV1String);
                }
                if (csvInfo.CSVHeader[1].ToString().Equals("2") && !csvStrings.CV2String.Equals(""))
                {
                    value = RALRETIAClassEtimDesc.GetEtimDesc(csvStrings.CV2String);
                }
                if (csvInfo.CSVHeader[1].ToString().Equals("3") && !csvStrings.CV3String.Equals(""))
                {
                    value = RALRETIAClassEtimDesc.GetEtimDesc(csvStrings.CV3String);
                }
                if (csvInfo.CSVHeader[1].ToString().Equals("4") && !csvStrings.CV4String.Equals(""))
                {
                    value = RALRETIAClassEtimDesc.GetEtimDesc(csvStrings.CV4String);
                }
                value = value.Replace(",", " ");
                value = value.Replace("\"", "\"\"");
                value = "\"" + value + "\"";
            }
            else if (feature.StartsWith("CC"))
            {
                string s = "";
                // The ETIM value is tried first. Only for the three listed template MC codes does
                // the item's first contour code serve as a fallback.
                if (itemD.FindEtimByCode(csvInfo.ETIMCode, metric, true, out s))
                {
                    value = s;
                }
                else
                {
                    string code;
                    if (RALRETIAClassTemplate.GetCSVMCCode(templateKey, out code))
                    {
                        if ((code.Equals("MC000008") || code.Equals("MC000032") || code.Equals("MC000341")) && item.contourCode.Count > 0)
                        {
                            s = item.contourCode.First();
                            value = RALRETIAClassEtimDesc.GetEtimDesc(s);
                        }
                    }
                }
                if (!value.Equals(""))
                {
                    // A "BE" result is written as "TH", and all results are upper-cased.
                    if (value.ToUpper().Equals("BE"))
                    {
                        value = "TH";
                    }
                    value = value.ToUpper();
                }
            }
            else if (ft.Equals("Size", StringComparison.InvariantCultureIgnoreCase))
            {
                string s;
                // Size, Dimensions and GTIN come from the item-group data for this item's code.
                // Size is quoted even when not found, giving a quoted empty cell.
                if (itemGroupA.FindItemsData("size", item.code, out s))
                {
                    value = s;
                }
                value = value.Replace(",", " ");
                value = value.Replace("\"", "\"\"");
                value = "\"" + value + "\"";
            }
            else if (ft.Equals("Description", StringComparison.InvariantCultureIgnoreCase))
            {
                value = item.label;
                value = value.Replace(",", " ");
                value = value.Replace("\"", "\"\"");
                value = "\"" + value + "\"";
            }
            else if (ft.Equals("Weight", StringComparison.InvariantCultureIgnoreCase))
            {
                string s;
                if (itemGroupA.FindItemsData("weight", item.code, out s))
                {
                    value = s;
                    // Weight is stored as a bare number: "1,25 kg" becomes "1.25".
                    value = value.Replace(" kg", "");
                    value = value.Replace(",", ".");
                }
            }
            else if (ft.Equals("Dimensions", StringComparison.InvariantCultureIgnoreCase))
            {
                string s;
                if (itemGroupA.FindItemsData("dimensions", item.code, out s))
                {
                    value = s;
                    value = value.Replace(",", " ");
                    value = value.Replace("\"", "\"\"");
                    value = "\"" + value + "\"";
                }
            }
            else if (ft.Equals("GTIN", StringComparison.InvariantCultureIgnoreCase))
            {
                string s;
                if (itemGroupA.FindItemsData("gtin", item.code, out s))
                {
                    value = s;
                }
            }
            else if (ft.Equals("Series", StringComparison.InvariantCultureIgnoreCase))
            {
                // Series uses the brand series' CSV name, and Type uses the item group's code.
                value = RALRETIAClassBrandSeries.GetBrandSerieCSVName(item.brandseries);
            }
            else if (ft.Equals("Type", StringComparison.InvariantCultureIgnoreCase))
            {
                value = itemGroup.code;
            }
            else if (csvInfo.DrawingCode.Equals("Height", StringComparison.InvariantCultureIgnoreCase))
            {
                string height;
                if (itemA.GetHeight(out height))
                {
                    value = height;
                    value = value.Replace(",", ".");
                }
            }
            else if (csvInfo.DrawingCode.Equals("b", StringComparison.InvariantCultureIgnoreCase))
            {
                // For tees
                string width;
                double d0;
                double d1;
                if (itemA.GetWidth(out width) && Double.TryParse(width, NumberStyles.Any, CultureInfo.InvariantCulture, out d0) && Double.TryParse(csvStrings.Do1String, NumberStyles.Any, CultureInfo.InvariantCulture, out d1))
                {
                    // The tee dimension b is the item width minus half of port 1's outer diameter.
                    // With width 100 and Do1 60.3, b = 100 − 30.15 = 69.85. Any parse failure
                    // leaves the cell empty.
                    double d = d0 - 0.5 * d1;
                    value = d.ToString(CultureInfo.InvariantCulture);
                    value = value.Replace(",", ".");
                }
            }
            else if (!skip)
            {
                value = "0";

                switch (ft)
                {
                    case string b when b.Equals("Bend Angle", StringComparison.InvariantCultureIgnoreCase):
                        // Pipe items are always treated as 90 degrees. Other items try the MC
                        // value, then a direct ETIM code, then a class value that implies 90. If
                        // none apply, the cell keeps the default "0" and no angle combination is
                        // added.
                        if (item.productGroup != null && RALRETIAClassProductGroup.TestselectedProductGroupItem("pipe", item))
                        {
                            value = "90";
                            diamAngleCombination = "Angle_" + value;
                        }
                        else
                        {
                            string angle;
                            if (itemD.FindEtimMCValue(csvInfo, true, true, out angle))
                            {
                                value = angle;
                                value = value.Replace(",", ".");
                                diamAngleCombination = "Angle_" + value;
                            }
                            else
                            {
                                string bendAngle;
                                if (itemD.FindEtimByCode("EF005431", true, true, out bendAngle))
                                {
                                    value = bendAngle;
                                    value = value.Replace(",", ".");
                                    diamAngleCombination = "Angle_" + value;
                                }
                                else
                                {
                                    string bendKey;
                                    // Default to EV020025 or EV020063 for EF000051
                                    if (itemD.FindEtimByCode("EF000051", true, false, out bendKey) && (bendKey.Equals("EV020025") || bendKey.Equals("EV020063")))
                                    {
                                        value = "90";
                                        diamAngleCombination = "Angle_" + value;
                                    }
                                }
                            }
                        }
                        break;

                    // Do columns copy the port's outer-diameter string, which other cells (such as
                    // b above) also depend on.
                    case string a when a.StartsWith("Do"):
                        // Do# = Outer diameter for pipe, tube & pipe fitting
                        if (csvInfo.CSVHeader[2].ToString().Equals("1"))
                        {
                            value = csvStrings.Do1String;
                        }
                        if (csvInfo.CSVHeader[2].ToString().Equals("2"))
                        {
                            value = csvStrings.Do2String;
                        }
                        if (csvInfo.CSVHeader[2].ToString().Equals("3"))
                        {
                            value = csvStrings.Do3String;
                        }
                        if (csvInfo.CSVHeader[2].ToString().Equals("4"))
                        {
                            value = csvStrings.Do4String;
                        }
                        break;

                    // A z length is forced to "0" when the port's CV value is listed in
                    // CVWithoutZ; otherwise the case falls through to the default lookup.
                    case "z1" when CVWithoutZ.Contains(csvStrings.CV1String):
                        value = "0";
                        break;

                    case "z2" when CVWithoutZ.Contains(csvStrings.CV2String):
                        value = "0";
                        break;

                    case "z3" when CVWithoutZ.Contains(csvStrings.CV3String):
                        value = "0";
                        break;

                    case "z4" when CVWithoutZ.Contains(csvStrings.CV4String):
                        value = "0";
                        break;

                    // Generic dimension lookup in order of preference: ETIM MC value, then direct
                    // ETIM code, then the item's drawing dimension key.
                    default:

                        // Find ETIM selection
                        if (itemD.FindEtimMCValue(csvInfo, true, false, out value))
                        {
                            // Specific for Flange adapter - Drawing l1 is only visible on port1 so we need to add port2 value
                            if (templateKey.Equals("Flange adapter standard") || templateKey.Equals("Flange adapter multiport"))
                            {
                                // For the flange adapter templates, l1 is the sum of the port 1
                                // and port 2 lengths. For example, 40 + 35 gives 75.
                                if (ft.Equals("l1"))
                                {
                                    RALRETIAClassTemplate.CSVInfoStruct additionalCsvInfo = new();
                                    additionalCsvInfo.CSVHeader = "l2##length##millimeters";
                                    additionalCsvInfo.ETIMCode = "EF020152";
                                    additionalCsvInfo.ETIMMCCode = "EF020152";
                                    additionalCsvInfo.DrawingCode = "L2";
                                    additionalCsvInfo.PortNo = "2";
                                    string additionalValue;
                                    if (itemD.FindEtimMCValue(additionalCsvInfo, true, false, out additionalValue))
                                    {
                                        double d0 = Double.Parse(value.Replace(",", "."), CultureInfo.InvariantCulture);
                                        double d1 = Double.Parse(additionalValue.Replace(",", "."), CultureInfo.InvariantCulture);
                                        double d = d0 + d1;
                                        // d.ToString() follows the current culture and may produce
                                        // a comma, so the replace below also normalises this sum.
                                        value = d.ToString();
                                    }
                                }
                            }
                            value = value.Replace(",", ".");
                        }
                        else
                        {
                            // Find ETIM selection
                            if (itemD.FindEtimByCode(csvInfo.ETIMCode, metric, false, out value))
                            {
                                value = value.Replace(",", ".");
                            }
                            else
                            {
                                // Specific for V909 Check Valve - Length values depends on port count
                                if (templateKey.Equals("V909_CheckValve"))
                                {
                                    // For the V909 check valve, l1 and l2 are each half of the
                                    // drawing's l1. For example, "120,5" becomes 60.25 for both.
                                    if (ft.Equals("l1") || ft.Equals("l2"))
                                    {
                                        if (itemB.FindDimensionKey("l1", out value))
                                        {
                                            double d = Double.Parse(value.Replace(",", "."), CultureInfo.InvariantCulture) * 0.5;
                                            // Also culture-dependent, which is why the comma is
                                            // replaced on the next line.
                                            value = d.ToString();
                                            value = value.Replace(",", ".");
                                        }
                                    }
                                    else
                                    {
                                        if (itemB.FindDimensionKey(ft, out value))
                                        {
                                            value = value.Replace(",", ".");
                                        }
                                    }
                                }
                                else if (itemB.FindDimensionKey(ft, out value))
                                {
                                    value = value.Replace(",", ".");
                                }
                            }
                        }
                        // An Operation feature resolved to "0" is emptied so the cell stays blank.
                        // An "a" of "0" is kept as a real value.
                        if (ft.StartsWith("Operation") && value.Equals("0"))
                        {
                            value = "";
                        }
                        else if (ft.Equals("a") && value.Equals("0"))
                        {
                            // Special TEED - a can be 0
                            value = "0";
                        }
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// Looks up a port's nominal diameter from ETIM (direct code, then MC code, then the V909
        /// drawing key). It returns true with the value to use, or true with skip set when the row
        /// should be dropped. It returns false with value "0" and skip true when nothing usable is
        /// found. The port digit is taken from the feature text, so feature must have at least
        /// three characters.
        /// </summary>
        public bool FindEtimNominalDiameterValue(CSVStringsStruct csvStrings, AlgoliaClassItemMainB itemB, AlgoliaClassItemMainD itemD, string templateKey, RALRETIAClassTemplate.CSVInfoStruct csvInfo, string feature, bool metric, bool onlyNomValue, string brandserieKey,
                                                 out string value, out bool skip)
        {
            // For "ND2##…" the port is "2". Any character other than 1 to 4 bypasses the
            // outer-diameter substitution below.
            string portNo = feature[2].ToString();
            value = "";
            skip = false;
            string nomValue = "";

            if (itemD.FindEtimByCode(csvInfo.ETIMCode, metric, true, out nomValue))
            {
                // Found value from ETIM using ETIMCode
                value = nomValue;
            }
            else if (itemD.FindEtimMCValue(csvInfo, metric, true, out nomValue))
            {
                // Found value from ETIM using ETIMMCCode and Unit type of value
                value = nomValue;
            }
            else
            {
                // Special for V909 Check Valve. Use dimension key.
                if (templateKey.Equals("V909_CheckValve") && itemB.FindDimensionKey(csvInfo.DrawingCode, out value))
                {
                    // The V909 fallback fills value but not nomValue, so the skip test below sees
                    // an empty nomValue in that case.
                    value = value.Replace(",", ".");
                }
            }

            if (!value.Equals(""))
            {
                // With onlyNomValue false, the raw ETIM text is returned unchanged and is used by
                // DN columns.
                if (onlyNomValue)
                {
                    if (RALRETIAClassNominalDiameters.TestSkipNominalOuter(brandserieKey, nomValue))
                    {
                        skip = true;
                        return true;
                    }

                    // Specific handling so port diameter e.g. shows DN50 and not 60.3 mm
                    if (portNo.Equals("1") || portNo.Equals("2") || portNo.Equals("3") || portNo.Equals("4"))
                    {
                        if (csvInfo.CSVHeader[2].ToString().Equals("1"))
                        {
                            nomValue = csvStrings.Do1String;
                        }
                        if (csvInfo.CSVHeader[2].ToString().Equals("2"))
                        {
                            nomValue = csvStrings.Do2String;
                        }
                        if (csvInfo.CSVHeader[2].ToString().Equals("3"))
                        {
                            nomValue = csvStrings.Do3String;
                        }
                        if (csvInfo.CSVHeader[2].ToString().Equals("4"))
                        {
                            nomValue = csvStrings.Do4String;
                        }
                        // The same skip test is run again with the port's outer-diameter string,
                        // so a row can be dropped by either the ETIM value or the prepared Do
                        // value.
                        if (RALRETIAClassNominalDiameters.TestSkipNominalOuter(brandserieKey, nomValue))
                        {
                            skip = true;
                            return true;
                        }

                        // When the outer diameter has a replacement text and that text appears in
                        // the ETIM value, the replacement is put back to the outer diameter.
                        if (RALRETIAClassNominalDiameters.ReplaceNominalOuter.TryGetValue(nomValue, out string tempString) && value.Contains(tempString))
                        {
                            value = value.Replace(tempString, nomValue);
                        }
                    }

                    // Return only value in (..)
                    int lparentPos = value.IndexOf("(");
                    int rparentPos = value.IndexOf(")");
                    if (lparentPos != -1 && rparentPos != -1 && (rparentPos - lparentPos) > 1)
                    {
                        // Returns only what lies between the parentheses. For "2\" (50)", the left
                        // parenthesis is at 3 and the right at 6, so the result is "50". Empty
                        // "()" does not qualify.
                        value = value.Substring(lparentPos + 1).Substring(0, rparentPos - lparentPos - 1);
                        return true;
                    }
                    else
                    {
                        if (value.StartsWith("DN", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // For "DN 50" the result is "50".
                            value = value.Substring(2);
                            value = value.Trim();
                            return true;
                        }
                        else if (value.EndsWith("\"", StringComparison.InvariantCultureIgnoreCase) || value.EndsWith("inch", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (itemD.FindEtimByCode(csvInfo.ETIMCode, metric, false, out nomValue))
                            {
                                // Inch values are converted to mm using the user's assortment. An
                                // empty conversion result falls through to the failure path.
                                string sDN = RevitHelperUnits.ETIMInchtoMM(nomValue, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                                if (!sDN.Equals(""))
                                {
                                    value = sDN;
                                    return true;
                                }
                            }
                            else if (itemD.FindEtimMCValue(csvInfo, metric, false, out nomValue))
                            {
                                string sDN = RevitHelperUnits.ETIMInchtoMM(nomValue, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                                if (!sDN.Equals(""))
                                {
                                    value = sDN;
                                    return true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    return true;
                }
            }

            // Reached when no value was found, when an inch value could not be converted, or when
            // the remaining text fits none of the formats above. The caller then writes no ND
            // value.
            skip = true;
            value = "0";
            return false;
        }
    }
}
