/*
 * Turns catalogue item data into comma-separated rows for family creation, and drives which item
 * groups get a family for a brand series. Item2CSV first calls Item2CSVStrings, which resets a
 * shared CSVStringsStruct and then runs FillCVStrings followed by FillDoStrings. The second of
 * these reads the connection values the first stored, so their order matters. ExportBrandConnList
 * walks the routing groups of a brand series, builds item-group lists and hands them to
 * CreateFamily, recording diameter ranges per group. CreateCSVLineforBendablePipe builds a row
 * directly from pipe diameters without item data, and GetCompatibleSymbolFromList picks one of the
 * resulting symbols.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalvoMex.Data;
using Autodesk.Revit.DB;

namespace CalvoMex.BLogic
{
    public partial class RevitImport
    {
        /// <summary>
        /// Stores a connection value per numbered connection slot for every CSV header that starts
        /// with "CV". The slot is the digit at index 2 of the header, so "CV1" fills CV1String, and
        /// headers must be at least three characters long. Each stored slot also sets its
        /// DoXNominalOuter flag, which is true only when nominalUseOuter is set and
        /// CheckCVNominalOuter accepts the stored value.
        /// </summary>
        void FillCVStrings(AlgoliaClassItem item, string templateKey, AlgoliaClassItemMainD itemD, List<RALRETIAClassTemplate.CSVInfoStruct> csvInfoList, bool metric, bool nominalUseOuter, ref CSVStringsStruct csvStrings) 
        { 
            foreach (RALRETIAClassTemplate.CSVInfoStruct info in csvInfoList)
            {
                if (info.CSVHeader.StartsWith("CV"))
                {
                    // An empty string means no value was found, and the slot is then left as
                    // InitCSVStrings set it.
                    string cvValue = "";
                    string found = "";
                    // The MC lookup is tried first and the plain ETIM code lookup is only the
                    // fallback. Both are called with the third flag false here, whereas
                    // FillDoStrings passes true for its first lookups.
                    if (itemD.FindEtimMCValue(info, metric, false, out found))
                    {
                        cvValue = found;
                    }
                    else if (itemD.FindEtimByCode(info.ETIMCode, metric, false, out found))
                    {
                        cvValue = found;
                    }
                    // kleppen worden gecodeerd alsof het klep orificegroep is
                    if (templateKey.Equals("ButterflyValve"))
                    {
                        // These template overrides replace any value the lookups found. A
                        // ButterflyValve whose group code is not one of the four listed keeps its
                        // looked-up value.
                        if (item.groupCode.Equals("V905") || item.groupCode.Equals("V905G"))
                        {
                            cvValue = "EV022710";
                        }
                        else if (item.groupCode.Equals("V906") || item.groupCode.Equals("V906G"))
                        {
                            cvValue = "EV020254";  
                        }
                    }
                    else if (templateKey.Equals("V909_CheckValve"))
                    {
                        // Every V909_CheckValve item gets this fixed code, whatever its group
                        // code.
                        cvValue = "EV020254";
                    }
                    // Values are uppercased before storing, so later membership checks against
                    // CVFlanged and CVThreaded compare against uppercase text.
                    if (!cvValue.Equals(""))
                    {
                        cvValue = cvValue.ToUpper();
                        // Header digits other than 1 to 4 match no branch, and the value is
                        // dropped.
                        if (info.CSVHeader[2].ToString().Equals("1"))
                        { csvStrings.CV1String = cvValue; csvStrings.Do1NominalOuter = (nominalUseOuter && CheckCVNominalOuter(csvStrings.CV1String)); }
                        else if (info.CSVHeader[2].ToString().Equals("2"))
                        { csvStrings.CV2String = cvValue; csvStrings.Do2NominalOuter = (nominalUseOuter && CheckCVNominalOuter(csvStrings.CV2String)); }
                        else if (info.CSVHeader[2].ToString().Equals("3"))
                        { csvStrings.CV3String = cvValue; csvStrings.Do3NominalOuter = (nominalUseOuter && CheckCVNominalOuter(csvStrings.CV3String)); }
                        else if (info.CSVHeader[2].ToString().Equals("4"))
                        { csvStrings.CV4String = cvValue; csvStrings.Do4NominalOuter = (nominalUseOuter && CheckCVNominalOuter(csvStrings.CV4String)); }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the outer-diameter (Do) and nominal-diameter (ND) slots in two passes. The first
        /// pass handles every "Do" header and writes the same value into both DoX and NDX. The
        /// second pass handles "DN" headers and may overwrite only NDX, based on the CV strings
        /// that FillCVStrings stored earlier. This method must therefore run after FillCVStrings on
        /// the same struct.
        /// </summary>
        void FillDoStrings(string templateKey, AlgoliaClassItemMainB itemB, AlgoliaClassItemMainD itemD, List<RALRETIAClassTemplate.CSVInfoStruct> csvInfoList, bool metric, bool nominalUseOuter, bool nominalUseOuterDN, string brandserieKey, ref CSVStringsStruct csvStrings)
        {
            foreach (RALRETIAClassTemplate.CSVInfoStruct info in csvInfoList)
            {
                if (info.CSVHeader.StartsWith("Do"))
                {
                    // The fallback is "0" rather than empty, so a slot with no data still holds a
                    // number in the CSV.
                    string doValue = "0";
                    string found = "";
                    // The sources are tried in this order: MC value, then ETIM code, then the
                    // Mechanical tee derivation, then the V909 dimension "d1". The first hit wins.
                    if (itemD.FindEtimMCValue(info, metric, true, out found))
                    {
                        doValue = found;
                    }
                    else if (itemD.FindEtimByCode(info.ETIMCode, metric, true, out found))
                    {
                        doValue = found;
                    }
                    else if (templateKey.Equals("Mechanical tee"))
                    {
                        // Do-waarde van deze T's kunnen worden herleidt uit de nominale bereik (D##)
                        // Als alle drie nominale maten uit de bereik gelijk zijn, dan is het 1/2/3 maar als 1==2 dan 2/1/3
                        if (nominalUseOuter)
                        {
                            // Only connection 2 of a Mechanical tee is derived, and only in
                            // outer-diameter mode. The first D## header's nominal value is
                            // converted through the EN10217-series-1 pipe type table.
                            if (info.CSVHeader[2].ToString().Equals("2"))
                            {
                                // This scans the whole header list again for the first header that
                                // starts with "D##", independent of where the current Do header
                                // sits.
                                foreach (RALRETIAClassTemplate.CSVInfoStruct info2 in csvInfoList)            
                                {
                                    if (info2.CSVHeader.StartsWith("D##"))
                                    {
                                        bool isRange;
                                        if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, info2, info2.CSVHeader, metric, true, brandserieKey, out found, out isRange))
                                        {
                                            // The converted value replaces "0" only when it
                                            // differs from the raw nominal value. An unchanged
                                            // result is treated as having no table entry, and the
                                            // slot stays "0".
                                            string res = RALRETIAClassPipetype.GetSinglePipetypeDiameterConverted("EN10217-series-1", found);
                                            if (found.Equals(res) == false)
                                            {
                                                doValue = res;
                                            }
                                        }
                                        // The loop stops at the first D## header whether or not a
                                        // diameter was found, so later D## headers are never
                                        // consulted.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // V909 is always given in inch
                    else if (templateKey.Equals("V909_CheckValve") && itemB.FindDimensionKey("d1", out doValue))
                    {
                        // The "d1" dimension may use a decimal comma. It is normalised here so the
                        // inch-suffix test below sees the same text form.
                        doValue = doValue.Replace(",", ".");
                    }
                    // A value written in inches, ending in a double quote or "inch" in any letter
                    // case, is looked up again with the third flag false. It is then converted
                    // with ETIMInchtoMM for the user's assortment, and the inch text is kept if
                    // the conversion returns empty.
                    if (doValue.EndsWith("\"", StringComparison.InvariantCultureIgnoreCase) || doValue.EndsWith("inch", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (itemD.FindEtimMCValue(info, metric, false, out found))
                        {
                            // If neither lookup succeeds the inch text stays as it is. The
                            // conversion is only attempted on a freshly found value, not on the
                            // original doValue.
                            string metricValue = RevitHelperUnits.ETIMInchtoMM(found, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                            if (!metricValue.Equals(""))
                            {
                                doValue = metricValue;
                            }
                        }
                        else if (itemD.FindEtimByCode(info.ETIMCode, metric, false, out found))
                        {
                            string metricValue = RevitHelperUnits.ETIMInchtoMM(found, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                            if (!metricValue.Equals(""))
                            {
                                doValue = metricValue;
                            }
                        }
                    }

                    // The decimal comma is normalised once more before storing, because commas
                    // would split the CSV column.
                    doValue = doValue.Replace(",", ".");
                    // Do and ND start out equal here. The DN pass below may later replace ND with
                    // a nominal size while Do keeps the outer diameter.
                    if (info.CSVHeader[2].ToString().Equals("1"))
                    {
                        csvStrings.Do1String = doValue;
                        csvStrings.ND1String = doValue;
                    }
                    else if (info.CSVHeader[2].ToString().Equals("2"))
                    {
                        csvStrings.Do2String = doValue;
                        csvStrings.ND2String = doValue;
                    }
                    else if (info.CSVHeader[2].ToString().Equals("3"))
                    {
                        csvStrings.Do3String = doValue;
                        csvStrings.ND3String = doValue;
                    }
                    else if (info.CSVHeader[2].ToString().Equals("4"))
                    {
                        csvStrings.Do4String = doValue;
                        csvStrings.ND4String = doValue;
                    }
                }
            }
            // The second pass runs only after every Do header has been processed, so for any ND
            // slot the DN override always wins over the Do value.
            foreach (RALRETIAClassTemplate.CSVInfoStruct info in csvInfoList)
            {
                if (info.CSVHeader.StartsWith("DN"))
                {
                    string ndValue = "";
                    string dnValue = "";
                    // Connections 1 and 2 accept both flanged and threaded CV codes. Connections 3
                    // and 4 below accept only threaded codes and never set the ByDNtoInch flags.
                    if (info.CSVHeader[2].ToString().Equals("1"))
                    {
                        // This pass does nothing for a slot unless CheckCVNominalOuter accepts its
                        // stored CV string. An empty CV slot therefore keeps ND equal to Do.
                        if (CheckCVNominalOuter(csvStrings.CV1String) == true)
                        {
                            // A flanged connection takes the nominal diameter as is, whatever
                            // nominalUseOuterDN says, and only when the value is non-empty.
                            if (CVFlanged.Contains(csvStrings.CV1String))
                            {
                                bool isRange = false;
                                if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, info, info.CSVHeader, metric, true, brandserieKey, out dnValue, out isRange) && !dnValue.Equals(""))
                                {
                                    ndValue = dnValue.Replace(",", ".");
                                    csvStrings.ND1String = ndValue;
                                    // Is used to skip nominaluouter adjustment.
                                    csvStrings.Do1NominalOuterByDNtoInch = true;
                                }
                            }
                            else if (CVThreaded.Contains(csvStrings.CV1String) && templateKey.Equals("Mechanical tee") == false)
                            {
                                // Threaded connections are skipped for Mechanical tee templates,
                                // whose ND was already derived in the Do pass.
                                bool isRange = false;
                                if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, info, info.CSVHeader, metric, true, brandserieKey, out dnValue, out isRange))
                                {
                                    // With nominalUseOuterDN the nominal value is used directly.
                                    // Otherwise it goes through NominalMMtoInchinMM, and an empty
                                    // conversion leaves ND untouched.
                                    if (nominalUseOuterDN) // pipe 
                                    {
                                        if (!dnValue.Equals(""))
                                        {
                                            ndValue = dnValue.Replace(",", ".");
                                            csvStrings.ND1String = ndValue;
                                            // Is used to skip nominaluouter adjustment.
                                            csvStrings.Do1NominalOuterByDNtoInch = true;
                                        }
                                    }
                                    else // standard assortment.
                                    {
                                        // When the lookup succeeds but returns empty, the
                                        // conversion result decides whether ND changes.
                                        ndValue = RevitHelperUnits.NominalMMtoInchinMM(dnValue);
                                        if (!ndValue.Equals(""))
                                        {
                                            ndValue = ndValue.Replace(",", ".");
                                            csvStrings.ND1String = ndValue;
                                            // Is used to skip nominaluouter adjustment.
                                            csvStrings.Do1NominalOuterByDNtoInch = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (info.CSVHeader[2].ToString().Equals("2"))
                    {
                        // This is the same logic as connection 1, applied to slot 2 and its
                        // Do2NominalOuterByDNtoInch flag.
                        if (CheckCVNominalOuter(csvStrings.CV2String) == true)
                        {
                            if (CVFlanged.Contains(csvStrings.CV2String))
                            {
                                bool isRange = false;
                                if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, info, info.CSVHeader, metric, true, brandserieKey, out dnValue, out isRange) && !dnValue.Equals(""))
                                {
                                    ndValue = dnValue.Replace(",", ".");
                                    csvStrings.ND2String = ndValue;
                                    // Is used to skip nominaluouter adjustment.
                                    csvStrings.Do2NominalOuterByDNtoInch = true;
                                }
                            }
                            else if (CVThreaded.Contains(csvStrings.CV2String) && templateKey.Equals("Mechanical tee") == false)
                            {
                                bool isRange = false;
                                if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, info, info.CSVHeader, metric, true, brandserieKey, out dnValue, out isRange))
                                {
                                    if (nominalUseOuterDN) // pipe 
                                    {
                                        if (!dnValue.Equals(""))
                                        {
                                            ndValue = dnValue.Replace(",", ".");
                                            csvStrings.ND2String = ndValue;
                                            // Is used to skip nominaluouter adjustment.
                                            csvStrings.Do2NominalOuterByDNtoInch = true;
                                        }
                                    }
                                    else // standard assortment.
                                    {
                                        ndValue = RevitHelperUnits.NominalMMtoInchinMM(dnValue);
                                        if (!ndValue.Equals(""))
                                        {
                                            ndValue = ndValue.Replace(",", ".");
                                            csvStrings.ND2String = ndValue;
                                            // Is used to skip nominaluouter adjustment.
                                            csvStrings.Do2NominalOuterByDNtoInch = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (info.CSVHeader[2].ToString().Equals("3"))
                    {
                        // Both conditions are combined into one test here because slots 3 and 4
                        // have no flanged branch.
                        if (CheckCVNominalOuter(csvStrings.CV3String) == true && CVThreaded.Contains(csvStrings.CV3String))
                        {
                            bool isRange = false;
                            // Slot 3 updates only ND3String. It has no ByDNtoInch flag to set.
                            if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, info, info.CSVHeader, metric, true, brandserieKey, out dnValue, out isRange))
                            {
                                if (nominalUseOuterDN) // pipe 
                                {
                                    if (!dnValue.Equals(""))
                                    {
                                        ndValue = dnValue.Replace(",", ".");
                                        csvStrings.ND3String = ndValue;
                                    }
                                }
                                else // standard assortment.
                                {
                                    // As for slots 1 and 2, an empty conversion keeps the ND value
                                    // from the Do pass.
                                    ndValue = RevitHelperUnits.NominalMMtoInchinMM(dnValue);
                                    if (!ndValue.Equals(""))
                                    {
                                        ndValue = ndValue.Replace(",", ".");
                                        csvStrings.ND3String = ndValue;
                                    }
                                }
                            }
                        }
                    }
                    else if (info.CSVHeader[2].ToString().Equals("4"))
                    {
                        if (CheckCVNominalOuter(csvStrings.CV4String) == true && CVThreaded.Contains(csvStrings.CV4String))
                        {
                            bool isRange = false;
                            if (FindEtimNominalDiameterValue(csvStrings, itemB, itemD, templateKey, info, info.CSVHeader, metric, true, brandserieKey, out dnValue, out isRange))
                            {
                                if (nominalUseOuterDN) // pipe 
                                {
                                    if (!dnValue.Equals(""))
                                    {
                                        ndValue = dnValue.Replace(",", ".");
                                        csvStrings.ND4String = ndValue;
                                    }
                                }
                                else // standard assortment.
                                {
                                    ndValue = RevitHelperUnits.NominalMMtoInchinMM(dnValue);
                                    if (!ndValue.Equals(""))
                                    {
                                        ndValue = ndValue.Replace(",", ".");
                                        csvStrings.ND4String = ndValue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Prepares all connection strings for one item. InitCSVStrings resets the struct first, so
        /// values from a previous item never carry over when the same struct is reused.
        /// </summary>
        void Item2CSVStrings(
            AlgoliaClassItemGroup itemGroup,
            AlgoliaClassItemGroupMainA itemGroupA,
            AlgoliaClassItem item,
            AlgoliaClassItemMainA itemA, 
            AlgoliaClassItemMainB itemB,
            AlgoliaClassItemMainD itemD,
            List<RALRETIAClassTemplate.CSVInfoStruct> csvInfoList,
            string templateKey,
            bool nominalUseOuter,
            bool nominalUseOuterDN,
            string brandseriekey,
            ref CSVStringsStruct csvStrings)
        {
            // Lookups are always done in metric mode here. Inch values are caught later by the
            // suffix test in FillDoStrings.
            bool metric = true; // always true.
            InitCSVStrings(ref csvStrings, nominalUseOuter);
            // The CV pass must precede the Do pass, because FillDoStrings chooses the DN handling
            // from the stored CV strings.
            FillCVStrings(item, templateKey, itemD, csvInfoList, metric, nominalUseOuter, ref csvStrings);
            FillDoStrings(templateKey, itemB, itemD, csvInfoList, metric, nominalUseOuter, nominalUseOuterDN, brandseriekey, ref csvStrings);
        }

        /// <summary>
        /// Builds one CSV row for an item by pairing the comma-split header string with the
        /// template's CSV info list by position. The list must have at least as many entries as
        /// there are headers. Returns an empty string when any feature asks to abort. On the way it
        /// collects diameter and angle combinations into diamAngleCombination and may clear
        /// swapThisDuplicate.
        /// </summary>
        string Item2CSV(FamilyCreateMode mode, CatalogusSettings settings, AlgoliaClassItemGroup itemGroup, AlgoliaClassItemGroupMainA itemGroupA, AlgoliaClassItem item, AlgoliaClassItemMainA itemA, AlgoliaClassItemMainB itemB, AlgoliaClassItemMainD itemD, string templateKey, string templateName, string headerString, bool nominalUseOuter, bool nominalUseOuterDN, out string diamAngleCombination, ref bool swapThisDuplicate)
        {
            diamAngleCombination = "";
            string result = "";
            List<RALRETIAClassTemplate.CSVInfoStruct> csvInfoList = GetCSVInfo(templateKey);
            // Splitting on commas means header names themselves cannot contain commas.
            string[] headerList = headerString.Split(',');

            CSVStringsStruct csvStrings = new CSVStringsStruct();
            Item2CSVStrings(itemGroup, itemGroupA, item, itemA, itemB, itemD, csvInfoList, templateKey, nominalUseOuter, nominalUseOuterDN, settings.BrandserieKey, ref csvStrings);
            bool first = true;
            int counter = 1;
            foreach (string header in headerList)
            {
                // This is indexed by position. The first entry is fetched but not used, because
                // the first column is always the item code.
                RALRETIAClassTemplate.CSVInfoStruct info = csvInfoList[counter - 1];
                string additionalInfo = "";
                if (first)
                {
                    // The first column is the item code. In the EU_SE assortment a non-empty
                    // sersknumber is appended in parentheses, for example "A1 (B2)".
                    result = item.code;
		            if (GlobalClass.MyGlobals.MyUserSettings.AssortmentIsEU_SE() && item.sersknumber != null && !item.sersknumber.Equals(""))
                    {
                        result += " (" + item.sersknumber + ")";
                    }
		            // Commas in the code become dots so the first column cannot spill into the
		            // next one.
		            result = result.Replace(",",".");

                    string replacecode;
                    // When the selected application and brand series produce a warning with a
                    // replacement code, the code is shown as "code + replacement" in the same
                    // column.
                    if (RALRETIAClassApplicationBrandSerieWarning.GetWarning(settings.selectedApplication, settings.BrandserieKey, true, out replacecode))
                    {
                        result = result + " + " + replacecode;        
                    }

                    // The first column is always followed by a comma, even if the header list has
                    // only one entry.
                    result = result + ",";
                    first = false;
                }
                else
                {
                    // The remaining columns come from GetFeatureValue using the prepared
                    // connection strings. Each call can also return a diameter/angle fragment.
                    result += GetFeatureValue(csvStrings, info, header, settings.BrandserieKey, additionalInfo, itemGroup, itemGroupA, item, itemA, itemB, itemD, templateKey, templateName, out string inlineDiamAngleCombination, out bool abort);
                    // Aborting discards everything built so far, including earlier fragments, so
                    // the caller sees both outputs as empty.
                    if (abort)
                    {
                        diamAngleCombination = "";
                        return "";
                    }
                    // The comma is omitted after the last header only, so a row with N headers has
                    // N-1 separators.
                    if (counter != headerList.Count())
                    {
                        result += ",";
                    }
                    // Non-empty fragments are joined with a trailing space. Fragments "A" and "B"
                    // give "A B ".
                    if (!inlineDiamAngleCombination.Equals(""))
                    {
                        diamAngleCombination = diamAngleCombination + inlineDiamAngleCombination + " ";
                    }
                }
                counter = counter + 1;
            }
            // The flag is only ever kept or cleared here, never set. A caller passing false always
            // gets false back.
            if (swapThisDuplicate)
            {
                 // A two-connection item compares ND1 with ND2 and a three-connection item
                 // compares ND1 with ND3. The flag survives only when they differ, so ND1 "20" and
                 // ND2 "20" with ND3 empty give false.
                 if (csvStrings.ND3String.Equals(""))
                {
                    swapThisDuplicate = !csvStrings.ND1String.Equals(csvStrings.ND2String);
                }
                else
                {
                    swapThisDuplicate = !csvStrings.ND1String.Equals(csvStrings.ND3String);
                }
            }

            return result;            
        }

        // Deze functie dient bij gebogen buizen die niet in de bibliotheek staan maar wel in het rvt project staan. Dit zijn dus meestal buigingen waarvan de originele maat is opgelost.
        public bool CreateCSVLineforBendablePipe(List<RALRETIAClassTemplate.CSVInfoStruct> csvInfoList, string typeName, string pipeDN, string pipeOD, bool pipeDiametersMetric, out string result)
        {
            // Builds the CSV row from pipe diameters alone and returns false, leaving result
            // empty, when the combination cannot be expressed. ND and Do are chosen from the
            // global outer-diameter setting, the Revit project's unit system and whether the
            // pipe's own diameters are metric.
            bool ok = true;
            result = "";

            string ND; string Do;
            // In outer-diameter mode on a metric project, both ND and Do take the outer diameter.
            // This is possible only for metric pipe data, so inch data makes the method fail.
            if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric)
            {
                ND = pipeOD; Do = pipeOD;
                if (!pipeDiametersMetric)
                {
                    ok = false;
                }
            }
            else
            {
                // Outside outer-diameter mode there are four cases. A metric project with metric
                // pipes uses the values as given, and a metric project with inch pipes converts
                // both values to millimetres.
                if (GlobalClass.MyGlobals.rvt_Metric)
                {
                    if (pipeDiametersMetric)
                    {
                        ND = pipeDN;
                        Do = pipeOD;
                    }
                    else
                    {
                        // The nominal inch size goes through the assortment table, while the outer
                        // diameter is scaled by InchtoMMFact instead.
                        ND = RevitHelperUnits.NominalInchtoMM(pipeDN, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                        double fDo;
                        // A pipeOD that fails to parse leaves fDo at 0, so Do becomes "0" rather
                        // than failing the row.
                        double.TryParse(pipeOD, NumberStyles.Any, CultureInfo.InvariantCulture, out fDo);
                        fDo = fDo * RevitHelperUnits.InchtoMMFact;
                        // The format "0.#" keeps at most one decimal and drops a trailing zero, so
                        // 60.0 prints "60" and 60.33 prints "60.3".
                        Do = fDo.ToString("0.#", CultureInfo.InvariantCulture);
                    }
                }
                else //metric/imperial
                {
                    // A non-metric project keeps the nominal size as given for inch pipes but
                    // still writes Do in millimetres. For metric pipes it converts the nominal
                    // size to inches and keeps the millimetre OD.
                    if (!pipeDiametersMetric)
                    {
                        ND = pipeDN;
                        double fDo;
                        double.TryParse(pipeOD, NumberStyles.Any, CultureInfo.InvariantCulture, out fDo);
                        fDo = fDo * RevitHelperUnits.InchtoMMFact;
                        Do = fDo.ToString("0.#", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        ND = RevitHelperUnits.NominalMMtoInch(pipeDN, GlobalClass.MyGlobals.MyUserSettings.Assortment);
                        Do = pipeOD;
                    }
                }
            }
            // Header prefixes are tested in a fixed order, and the first match decides. A header
            // that matches no prefix gets an empty value but still its separator.
            if (ok)
            {
                bool first = true;
                int counter = 1;
                foreach (RALRETIAClassTemplate.CSVInfoStruct info in csvInfoList)
                {
                    // The first column carries the ND value, in the same position where Item2CSV
                    // writes the item code.
                    if (first)
                    {
                        result = ND;
                        first = false;
                    }
                    else if (info.CSVHeader.StartsWith("ND"))
                    {
                        // All ND columns share one value, since a bent pipe has the same size at
                        // both ends.
                        result = result + ND;
                    }
                    else if (info.CSVHeader.StartsWith("Bend Angle"))
                    {
                        result = result + "90";
                    }
                    else if (info.CSVHeader.StartsWith("CV"))
                    {
                        result = result + "EV020374";
                    }
                    else if (info.CSVHeader.StartsWith("C1_") || info.CSVHeader.StartsWith("C2_"))
                    {
                        result = result + RALRETIAClassEtimDesc.GetEtimDesc("EV020374");
                    }
                    else if (info.CSVHeader.StartsWith("NT"))
                    {
                        // The NT column is "1" only in outer-diameter mode on a metric project,
                        // matching the branch that set ND and Do from the OD.
                        result = result + (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric ? "1" : "0");
                    }
                    else if (info.CSVHeader.StartsWith("l") || info.CSVHeader.StartsWith("z"))
                    {
                        // Any header starting with lowercase "l" or "z" gets "0", because this
                        // check runs before the Do, DN and later prefixes.
                        result = result + "0";
                    }
                    else if (info.CSVHeader.StartsWith("Do"))
                    {
                        result = result + Do;
                    }
                    else if (info.CSVHeader.StartsWith("DN") || info.CSVHeader.StartsWith("Size") || info.CSVHeader.StartsWith("Description"))
                    {
                        // Description columns get the type name and a space before the size text,
                        // while DN and Size columns get the size text alone.
                        if (info.CSVHeader.StartsWith("Description"))
                        {
                            result = result + typeName +" ";
                        }
                        // Metric pipes show "DN 25", and in outer-diameter mode on a metric
                        // project "DN 25(33.7)". Inch pipes show "1 inch".
                        if (pipeDiametersMetric)
                        {
                            result = result + "DN " + pipeDN;
                            if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric)
                            {
                                result = result + "(" + Do + ")";
                            }
                        }
                        else
                        {
                            result = result + pipeDN + " inch";
                        }
                    }
                    else if (info.CSVHeader.StartsWith("Series"))
                    {
                        result = result + typeName;
                    }
                    else if (info.CSVHeader.StartsWith("Type"))
                    {
                        result = result + "Bended pipe";
                    }
                    else if (info.CSVHeader.StartsWith("Weight"))
                    {
                        result = result + "0.0";
                    }
                    else if (info.CSVHeader.StartsWith("Dimensions"))
                    {
                        result = result + "-";
                    }

                    // A separator follows every column except the last, so the row has one fewer
                    // comma than the info list has entries.
                    if (counter != csvInfoList.Count())
                    {
                        result = result + ",";
                    }
                    counter = counter + 1;
                }
            }
            return ok;
        }

        /// <summary>
        /// Runs the export for all routing groups of the brand series by passing no item-group
        /// selection. The created symbols, the success flag and the diameter/angle combinations are
        /// discarded, and only the diameter dictionaries and indexnumb are updated for the caller.
        /// </summary>
        public void ExportBrandConnDefault(
            CatalogusSettings settings,
            string itemCollection,
            RALRETIAClassItemFilter itemFilter,
            ref Dictionary<string, string> minDiamDict,
            ref Dictionary<string, string> maxDiamDict,
            ref int indexnumb, int totlnumb,
            FamilyCreateMode mode
        )
        {
            List<FamilySymbol> symList;
            List<string> diamAngleCombinations;
            ExportBrandConnList(settings, itemCollection, itemFilter, null, out symList, ref minDiamDict, ref maxDiamDict, out diamAngleCombinations, ref indexnumb, totlnumb, mode);
            // No return value, no care about success
        }

        /// <summary>
        /// Builds an item group locally, with no database lookup, for generic brand series. Only
        /// the code, an empty label, the product group and the brand series are set, and color and
        /// material lists stay unset.
        /// </summary>
        public AlgoliaClassItemGroup CreateGenericItemGroup(string conitemgroup, string brandserieKey)
        {
            AlgoliaClassItemGroup retVal = new AlgoliaClassItemGroup();
            retVal.code = conitemgroup;
            retVal.label = "";
            // The product group is fixed to "fittingen" for every generic group.
            retVal.productGroup = "fittingen";
            retVal.brandseries = RALRETIAClassBrandSeries.GetAlgoliaBrandSerie(brandserieKey);
            return retVal;
        }

        /// <summary>
        /// Builds an item group for a pipe type with product group "buizen" and the pipe type's
        /// display name. It carries either one ETIM color code or one material code, never both.
        /// </summary>
        public AlgoliaClassItemGroup CreatePipeTypeItemGroup(string selectedPipeType, string brandserieKey)
        {
            AlgoliaClassItemGroup retVal = new AlgoliaClassItemGroup();
            retVal.code = selectedPipeType;
            retVal.label = RALRETIAClassPipetype.GetPipetypeName(selectedPipeType, false, false);
            retVal.productGroup = "buizen";
            retVal.brandseries = RALRETIAClassBrandSeries.GetAlgoliaBrandSerie(brandserieKey);
            retVal.colors = new List<string>();
            retVal.materials = new List<string>();
            // A color code takes precedence, and the material code is added only when no color
            // code is available.
            string colorCode = RALRETIAClassPipetype.GetPipetypeItemEtimColorCode(selectedPipeType);
            if (colorCode != null && !colorCode.Equals(""))
            {
                retVal.colors.Add(colorCode);
            }
            else if (!RALRETIAClassPipetype.GetPipetypeItemEtimMaterialCode(selectedPipeType).Equals(""))
            {
                retVal.materials.Add(RALRETIAClassPipetype.GetPipetypeItemEtimMaterialCode(selectedPipeType));
            }
            return retVal;
        }

        /// <summary>
        /// Creates families for every routing group of the brand series that belongs to
        /// itemCollection, filtered by product group or by an explicit item-group selection.
        /// Returns true when at least one family was created. Each family's symbol is added to
        /// symList, and its diameter range is stored under a key built from brand series, template,
        /// routing group index and item group index. indexnumb is advanced once for every item
        /// group set that qualifies, even when no family is created.
        /// </summary>
        public bool ExportBrandConnList(
            CatalogusSettings settings,
            string itemCollection,
            RALRETIAClassItemFilter itemFilter,
            List<AlgoliaClassItemGroup> selectedItemGroupList,
            out List<FamilySymbol> symList,    
            ref Dictionary<string, string> minDiamDict,
            ref Dictionary<string, string> maxDiamDict,
            out List<string> diamAngleCombinations,
            ref int indexnumb, int totlnumb,
            FamilyCreateMode mode
        )
        {
            bool success = false;
            symList = new List<FamilySymbol>();
            FamilySymbol sym = null;
            diamAngleCombinations = new List<string>();

            CatalogusSettings settings2 = new CatalogusSettings(settings.catalogusMode); settings2.CopySettings(settings);
            List<AlgoliaClassItemGroup> itemGroups = new List<AlgoliaClassItemGroup>();

            string brandserieKey = settings.BrandserieKey;
            // Outer-diameter mode applies only to metric Revit projects, and its DN variant only
            // when outer-diameter mode itself is active.
            bool nominalUseOuter = GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter && GlobalClass.MyGlobals.rvt_Metric;
            bool nominalUseOuterDN = nominalUseOuter && GlobalClass.MyGlobals.MyUserSettings.NominalUseOuterDN;

            // An unknown brand series falls through to return false, with empty output lists.
            if (RALRETIAClassItemGroups.RALRETIA_ClassItemGroupsPipingSystem.ContainsKey(brandserieKey))
            {
                if (RALRETIAClassItemGroups.RALRETIA_ClassItemGroupsPipingSystem.TryGetValue(brandserieKey, out Dictionary<string, RALRETIAClassItemGroups.RoutingGroupList> techSubGroupDict))
                {
                    foreach (KeyValuePair<string, RALRETIAClassItemGroups.RoutingGroupList> techSubGroup in techSubGroupDict)
                    {
                        string templateKey = techSubGroup.Key;
                        // With an explicit selection every template of the brand series is
                        // considered. Otherwise only templates matching the selected product group
                        // are considered.
                        if (selectedItemGroupList != null ||
                            RALRETIAClassTemplate.TestTemplateProductGroup(templateKey, settings.selectedProductGroup))
                        {
                            int groupCounter = 0;
                            foreach (RALRETIAClassItemGroups.RoutingGroup routingGroup in techSubGroup.Value.RoutingGroups)
                            {
                                // A routing group that is not combined yields one family per item
                                // group. A combined one yields a single family from all its item
                                // groups together.
                                bool combined = routingGroup.Combined;
                                // Routing groups that do not list this item collection are
                                // skipped, but still advance groupCounter so keys stay tied to the
                                // group's position.
                                if (routingGroup.ItemCollection.Contains(itemCollection))
                                {
                                    if (!combined)
                                    {
                                        // compoundCounter counts every item group in the routing
                                        // group, including skipped ones, so it is the group's
                                        // position in the list.
                                        int compoundCounter = 0;
                                        foreach (string conItemGroup in routingGroup.ItemGroups)
                                        {
                                            AlgoliaClassItemGroup itemGroup;
                                            itemGroups.Clear();
                                            // Without a selection every item group is used. With
                                            // one, a group is used only if its distinctID appears
                                            // in the selection.
                                            bool useThis = (selectedItemGroupList == null);
                                            CSVCreateMode csvMode = CSVCreateMode.CSVFromItemGroups;

                                            // Generic brand series get synthetic groups and their
                                            // CSV is built from resources. Other series read the
                                            // group from the database, where a null result means
                                            // the group is skipped.
                                            if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandserieKey))
                                            {
                                                itemGroup = this.CreateGenericItemGroup(conItemGroup, brandserieKey);
                                                csvMode = CSVCreateMode.CSVFromResource;
                                            }
                                            else
                                            {
                                                itemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + conItemGroup + ":main");
                                            }
                                        
                                            if (itemGroup != null)
                                            {
                                                if (selectedItemGroupList != null && useThis == false)
                                                {
                                                    useThis = (selectedItemGroupList.Find(i => i.distinctID == itemGroup.distinctID) != null);
                                                }
                                                itemGroups.Add(itemGroup);
                                            }

                                            // itemGroups holds at most one entry here, because it
                                            // is cleared on each iteration.
                                            if (itemGroups.Count > 0 && (useThis == true))
                                            {
                                                string minDiamStr;
                                                string maxDiamStr;
                                                // For CreateNothing and CountNumber modes
                                                // CreateFamily is never called, so the loop only
                                                // counts through indexnumb and success stays false.
                                                if (mode != FamilyCreateMode.CreateNothing && mode != FamilyCreateMode.CountNumber && this.CreateFamily(settings, csvMode, itemFilter, templateKey, itemGroups, nominalUseOuter, nominalUseOuterDN, out sym, out minDiamStr, out maxDiamStr, out diamAngleCombinations, indexnumb, totlnumb, mode))
                                                {
                                                    success = true;
                                                    symList.Add(sym);
                                                    // The key has the form
                                                    // brandserie_template_groupIndex_itemIndex, which is
                                                    // unique within one call.
                                                    string key = brandserieKey + "_" + templateKey + "_" + groupCounter.ToString() + "_" + compoundCounter.ToString();
                                                    // Dictionary.Add throws if the key already exists,
                                                    // so dictionaries passed in must not already hold
                                                    // keys from an earlier call for the same brand
                                                    // series and template.
                                                    minDiamDict.Add(key, minDiamStr);
                                                    maxDiamDict.Add(key, maxDiamStr);
                                                }
                                                // The progress counter advances whether or not the
                                                // family was created, keeping it in step with
                                                // totlnumb.
                                                indexnumb = indexnumb + 1;
                                                // With a selection only the first matching item
                                                // group of each routing group is exported.
                                                if (selectedItemGroupList != null)
                                                {
                                                    // Breaking up the search by filtering on itemgroup distinctIds (which are unique and probably accurate)
                                                    break;
                                                }
                                            }
                                            ++compoundCounter;
                                        }
                                    }
                                    else // Combined routinggroups
                                    {
                                        // All item groups of a combined routing group are
                                        // collected into one list first, and then a single
                                        // CreateFamily call builds one family from them.
                                        itemGroups.Clear(); 
                                        // A single selected member is enough to export the whole
                                        // combined set, because useThis stays true once a match is
                                        // found.
                                        bool useThis = (selectedItemGroupList == null);
                                        // This counter is never advanced, so every combined
                                        // routing group's key ends in "_0".
                                        int compoundCounter = 0;
                                        CSVCreateMode csvMode = CSVCreateMode.CSVFromItemGroups;
                                        foreach (string conItemGroup in routingGroup.ItemGroups)
                                        {
                                            AlgoliaClassItemGroup itemGroup;
                                            if (RALRETIAClassBrandSeries.BrandSerieIsGeneric(brandserieKey))
                                            {
                                                itemGroup = this.CreateGenericItemGroup(conItemGroup, brandserieKey);
                                                csvMode = CSVCreateMode.CSVFromResource;
                                            }
                                            else
                                            {
                                                itemGroup = AlgoliaDataConnect.AlgoliaDb.GetAlgoliaItemGroup("ig:" + conItemGroup + ":main");
                                            }
                                            
                                            if (itemGroup != null)
                                            {
                                                if (selectedItemGroupList != null && useThis == false)
                                                {
                                                    useThis = (selectedItemGroupList.Find(i => i.distinctID == itemGroup.distinctID) != null);
                                                }
                                                itemGroups.Add(itemGroup);
                                            }
                                        }
                                        // Nothing is exported when every database lookup returned
                                        // null, even if the routing group lists item groups.
                                        if (itemGroups.Count > 0 && (useThis == true))
                                        {
                                            string minDiamStr;
                                            string maxDiamStr;
                                            if (mode != FamilyCreateMode.CreateNothing && mode != FamilyCreateMode.CountNumber && this.CreateFamily(settings, csvMode, itemFilter, templateKey, itemGroups, nominalUseOuter, nominalUseOuterDN, out sym, out minDiamStr, out maxDiamStr, out diamAngleCombinations, indexnumb, totlnumb, mode))
                                            {
                                                success = true;
                                                symList.Add(sym);
                                                string key = brandserieKey + "_" + templateKey + "_" + groupCounter.ToString() + "_" + compoundCounter.ToString();
                                                minDiamDict.Add(key, minDiamStr);
                                                maxDiamDict.Add(key, maxDiamStr);
                                            }
                                            // A combined routing group counts as one step of
                                            // progress however many item groups it holds.
                                            indexnumb = indexnumb + 1;
                                        }
                                    }
                                }
                                // groupCounter advances for every routing group of the template,
                                // matched or not, so that each key reflects the group's position.
                                ++groupCounter;
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Picks one symbol from a created list, defaulting to the last one. In CatalogusReplace
        /// mode with more than one symbol, it prefers the first whose Content_template parameter
        /// names a template in the compatible list. Returns false only when the list is null or
        /// empty.
        /// </summary>
        public bool GetCompatibleSymbolFromList(CatalogusSettings settings, List<FamilySymbol> symList, out FamilySymbol sym)
        {
            sym = null;
            if (symList != null && symList.Count() > 0)
            {
                // The last symbol is the fallback. For [A, B, C] with none compatible, C is
                // returned.
                sym = symList.Last();
                if (symList.Count() > 1 && settings.catalogusMode == CatalogusMode.CatalogusReplace)
                {
                    foreach (FamilySymbol sym2 in symList)
                    {
                        string templatekey = "";
                        Parameter param = sym2.LookupParameter("Content_template");
                        // A symbol qualifies only when the parameter exists, has a value, resolves
                        // to a known template key and that key is compatible. Any failure moves on
                        // to the next symbol.
                        if (param != null && param.HasValue && RALRETIAClassTemplate.FindTemplateKeybyName(param.AsString(), out templatekey) && settings.compatibleTemplates.Contains(templatekey))
                        {
                            sym = sym2;
                            return true;
                        }
                    }
                }
            }
            // Reaching here means either the default was kept or the list was empty, so the result
            // is true exactly when a symbol was chosen.
            return (sym != null);
        }
	}
}
