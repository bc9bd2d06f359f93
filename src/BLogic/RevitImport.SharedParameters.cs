/*
 * Adds shared and project-specific parameters to a Revit family document through its FamilyManager
 * and fills them with formulas or fixed values. AddFamilyParameters drives the sequence: when its
 * first-pass flag is set it updates parameter descriptions, it always adds basic parameters and
 * stamps date, provider and Revit version, and on the first pass it loads one shared-parameter
 * file chosen from user settings, links the new parameters, and optionally adds the UOB set. Most
 * linking looks up a target and a source parameter by name and sets a formula that is just the
 * source's name, so the target follows the source in every family type. Text constants are wrapped
 * in double quotes so Revit reads the formula as a string literal. The private helpers at the end
 * look up parameters and derive color and material values from item data, trying values stored
 * under specific codes in the item's detail record before plain lists.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalvoMex.BLogic

{
    using System.Windows;
    using Autodesk.Revit;
    using Autodesk.Revit.UI;

    public partial class RevitImport
    {
        // 1) Parameter helper methods

        public bool AddUOBParameters(Document doc)
        {
            FamilyManager fman = doc.FamilyManager;
            bool success = true;

            // Dictionary of UOB parameters and their data types.
            var params_uob = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "uob_IsSpecific", "BOOL_I" },
                { "uob_MC", "TEXT" },
                { "uob_MC_description", "TEXT" },
                { "uob_MC_csv", "TEXT" },
                { "uob_prod_Brand", "TEXT" },
                { "uob_prod_Deeplink", "URL" },
                { "uob_prod_ETIM_CultureCode", "TEXT" },
                { "uob_prod_ETIM_EC", "TEXT" },
                { "uob_prod_ETIM_Synonyms", "TEXT" },
                { "uob_prod_GTIN", "TEXT_I" },
                { "uob_prod_Manufacturer_GLN", "TEXT" },
                { "uob_prod_Model", "TEXT_I" },
                { "uob_prod_ProductCode", "TEXT_I" },
                { "uob_prod_ProductID", "INTEGER_I" },
                { "uob_prod_ShortDescription", "TEXT_I" }
            };

            // Each entry's value is a type string; the whole string goes to AddParamToFMan with
            // the group name PG_DATA, and only its suffix decides the instance flag.
            foreach (var param in params_uob)
            {
                var paramName = param.Key;
                // A suffix of "_I" gives true: "TEXT_I" on uob_prod_GTIN is passed as an instance
                // parameter, while "TEXT" on uob_MC gives false.
                var instanceParam = param.Value.EndsWith("_I");

                FamilyParameterAdd.AddParamToFMan(fman, paramName, "PG_DATA", param.Value, instanceParam);
            }

            if (success)
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Links UOB parameters to existing family parameters and fills three of them with constant
        /// text; expects AddUOBParameters to have created the UOB set first.
        /// </summary>
        public bool SetUOBParameters(Document doc, string templateKey, string selectedApplication)
        {
            bool success = true;

            var fman = doc.FamilyManager;

            // Dictionary of UOB parameters and their corresponding LANDELIA parameters.
            var params_uob = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "uob_IsSpecific", "uob_prod_ProductID" },
                { "uob_MC", "ETIM_MC" },
                { "uob_prod_Brand", "Manufacturer" },
                { "uob_prod_Deeplink", "URL" },
                { "uob_prod_ETIM_EC", "ETIM" },
                { "uob_prod_GTIN", "GTIN_UPC" },
                { "uob_prod_Model", "product_series" },
                { "uob_prod_ProductCode", "item_code" },
                { "uob_prod_ProductID", "" },
                { "uob_prod_ShortDescription", "item_Description" }
            };

            // Key is the UOB target and value the source parameter name; for example uob_prod_GTIN
            // gets the formula GTIN_UPC and then always shows that parameter's value.
            foreach (var param in params_uob)
            {
                var paramName = param.Key;
                var paramValue = param.Value;

                var fparam = fman.get_Parameter(paramValue);
                var fparam_ind = fman.get_Parameter(paramName);

                // A pair is skipped when either parameter is absent from the family or the target
                // cannot take a formula, so missing sources leave targets unchanged.
                if ((fparam_ind != null) && (fparam != null) && (fparam_ind.CanAssignFormula))
                {
                    string paramFormula = paramValue;
                    // uob_IsSpecific becomes the comparison "uob_prod_ProductID> 0", which is true
                    // for a type whose product ID is positive; it relies on uob_prod_ProductID
                    // being the integer parameter added by AddUOBParameters.
                    if (paramName.Equals("uob_IsSpecific"))
                    {
                        paramFormula = paramFormula + "> 0";
                    }
                    fman.SetFormula(fparam_ind, paramFormula);
                }
            }

            // The description is set only when GetCSVMCCode finds a code for the template key;
            // otherwise the parameter keeps its current value.
            var fparamD = fman.get_Parameter("uob_MC_description");
            if ((fparamD != null))
            {
                if (RALRETIAClassTemplate.GetCSVMCCode(templateKey, out string csvMC))
                {
                    string mcDesc = RALRETIAClassEtimDesc.GetEtimDesc(csvMC);
                    // The looked-up description is quoted so the formula is a text literal rather
                    // than a reference to a parameter.
                    fman.SetFormula(fparamD, "\"" + mcDesc + "\"");
                }
            }

            fparamD = fman.get_Parameter("uob_prod_Manufacturer_GLN");
            if ((fparamD != null))
            {
                // A fixed number written as a quoted literal; it does not depend on the document
                // or the arguments.
                var glnIpsMfg = "8711985000009";
                fman.SetFormula(fparamD, "\"" + glnIpsMfg + "\"");
            }

            fparamD = fman.get_Parameter("uob_prod_ETIM_CultureCode");
            if ((fparamD != null))
            {
                // The culture code is also stored as a quoted literal, the same for every family
                // type.
                var langIpsMfg = "nl-NL";
                fman.SetFormula(fparamD, "\"" + langIpsMfg + "\"");
            }

            return success;
        }

        /// <summary>
        /// Copies the embedded SharedParameter.txt into the temp folder, loads and adds its
        /// parameters, then removes the copy; returns false when the resource is missing or loading
        /// fails.
        /// </summary>
        public bool AddSharedParametersFromResource(Document doc)
        {
            bool success = false;

            var templatePath = "SharedParameter.txt";
            string rdir = "CalvoMex.Resources.Data.";

            // The manifest resource name is the data-folder prefix plus the file name; a null
            // stream skips all work and leaves the result false.
            Stream myStream = GlobalClass.MyGlobals.MyAssembly.GetManifestResourceStream(rdir + templatePath);
            if (myStream != null)
            {
                using (var reader = new StreamReader(myStream))
                {
                    string sharedParamTxt = reader.ReadToEnd();

                    // The outer Combine receives a single path, so the result is simply the temp
                    // folder joined with the file name.
                    string spath = System.IO.Path.Combine(
                    System.IO.Path.Combine(GlobalClass.MyGlobals.MyTempPath, templatePath));
                    // Any earlier copy is removed before the embedded text is written out again.
                    if (System.IO.File.Exists(spath))
                    {
                        System.IO.File.Delete(spath);
                    }
                    System.IO.File.WriteAllText(spath, sharedParamTxt);

                    FamilyParameterAssigner fAssigner = new FamilyParameterAssigner(GlobalClass.MyGlobals.rvt_Application, doc, templatePath);
                    success = fAssigner.LoadParametersFromFile();
                    // AddParameters runs only after a successful load, so a bad file never adds a
                    // partial set.
                    if (success)
                    {
                        success = fAssigner.AddParameters();
                    }

                    // The temp copy is removed whether adding succeeded or not, but an exception
                    // thrown earlier would leave it in place.
                    if (System.IO.File.Exists(spath))
                    {
                        System.IO.File.Delete(spath);
                    }
                }
            }

            return (success);
        }

        /// <summary>
        /// Same load-then-add sequence as above, for a file name given by the caller; a failed load
        /// returns false without adding anything.
        /// </summary>
        public bool AddSharedParameters(Document doc, string fileName)
        {
            FamilyParameterAssigner fAssigner = new FamilyParameterAssigner(GlobalClass.MyGlobals.rvt_Application, doc, fileName);
            var success = fAssigner.LoadParametersFromFile();

            if (success)
            {
                success = fAssigner.AddParameters();
            }

            return success;
        }

        /// <summary>
        /// Links NLRS shared parameters to existing family parameters and fills application,
        /// manufacturer and classification values; its return value is always true.
        /// </summary>
        public bool SetSharedParameters_NLRS(Document doc, string selectedApplication)
        {
            bool success = true;

            // Keys are NLRS shared parameter names, some with spaces in them; values are the
            // family parameters they should follow.
            var params_landelia_cnnl = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "NLRS_C_ETIM_code", "ETIM" },
                { "NLRS_C_EtimMC_code", "ETIM_MC" },
                { "NLRS_C_fabrikant_product_code", "item_code" },
                { "NLRS_C_gtin_code", "GTIN_UPC" },

                { "NLRS_C_content_creator", "Content_creator" },
                { "NLRS_C_content_datum gewijzigd", "Content_date" },
                { "NLRS_C_content_provider", "Content_provider" },
                { "NLRS_C_content_versie", "Content_revision" },
                { "NLRS_C_omschrijving", "item_Description" },
                { "NLRS_C_content_revit versie", "Revit_version" },

                { "NLRS_P_c01_aansluitmethode", "Connection_type_connection_01" },
                { "NLRS_P_c01_diameter", "DN1" },
                { "NLRS_P_c01_hoek", "Bend_angle" },
                { "NLRS_P_c02_aansluitmethode", "Connection_type_connection_02" },
                { "NLRS_P_c02_diameter", "DN2" },
                { "NLRS_P_c03_aansluitmethode", "Connection_type_connection_03" },
                { "NLRS_P_c03_diameter", "DN3" },
                { "NLRS_P_c04_aansluitmethode", "Connection_type_connection_04" },
                { "NLRS_P_c04_diameter", "DN4" },
            };

            var fman = doc.FamilyManager;
            // Same formula linking as in SetUOBParameters: each target that exists and accepts a
            // formula gets the source's name as its formula.
            foreach (var param in params_landelia_cnnl)
            {
                var paramValue = param.Value;

                var fparam = fman.get_Parameter(paramValue);
                var fparam_ind = fman.get_Parameter(param.Key);

                if ((fparam_ind != null) && (fparam != null) && (fparam_ind.CanAssignFormula))
                {
                    fman.SetFormula(fparam_ind, paramValue);
                }
            }

            // The application description looked up for selectedApplication is stored as a quoted
            // text literal.
            var fparamD = fman.get_Parameter("NLRS_C_toepassing");
            if ((fparamD != null))
            {
                var desc = AlgoliaDataConnect.AlgoliaDb.GetApplicationLangDesc(selectedApplication);
                fman.SetFormula(fparamD, "\"" + desc + "\"");
            }

            fparamD = fman.get_Parameter("NLRS_C_fabrikant_gln_code");
            if ((fparamD != null))
            {
                var glnIpsMfg = "8711985000009";
                fman.SetFormula(fparamD, "\"" + glnIpsMfg + "\"");
            }

            {
                string sfbCode;
                string sfbDesc;

                // Only the code output is used below; the description output is ignored.
                RALRETIAClassApplications.ApplicationSfbName(selectedApplication, out sfbCode, out sfbDesc);

                fparamD = fman.get_Parameter("Assembly Code");
                if ((fparamD != null))
                {
                    // Assembly Code is set with Set, which writes a value for the current family
                    // type only, while the NLRS classification parameter below gets a formula that
                    // applies in every type.
                    fman.Set(fparamD, sfbCode);
                }
                fparamD = fman.get_Parameter("NLRS_C_SfB tabel 1_code");
                if ((fparamD != null))
                {
                    fman.SetFormula(fparamD, "\"" + sfbCode + "\"");
                }

            }

            if (success)
            {
                return true;
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// BERSnl counterpart of SetSharedParameters_NLRS, with its own name map and a different
        /// Assembly Code format; its return value is always true.
        /// </summary>
        public bool SetSharedParameters_BERSnl(Document doc, string selectedApplication)
        {
            bool success = true;

            var params_landelia_cnnl = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "BERSnl_C_TX_CodeETIM", "ETIM" },
                { "BERSnl_C_TX_CodeProduct", "item_code" },
                { "BERSnl_C_TX_CodeGtin", "GTIN_UPC" },
                { "BERSnl_C_TX_ContentCreator", "Content_creator" },
                { "BERSnl_C_TX_ContentDatumGewijzigd", "Content_date" },
                { "BERSnl_C_TX_ContentProvider", "Content_provider" },
                { "BERSnl_C_TX_ContentVersie", "Content_revision" },
                { "BERSnl_C_TX_CoderingSysteem01Omschrijving", "item_Description" },
                { "BERSnl_C_TX_RevitVersie", "Revit_version" },

                { "BERSnl_C_LE_Diameter01", "DN1" },
                { "BERSnl_C_AN_Hoek01", "Bend_angle" },
                { "BERSnl_C_LE_Diameter02", "DN2" },
                { "BERSnl_C_LE_Diameter03", "DN3" },
                { "BERSnl_C_LE_Diameter04", "DN4" }
            };

            var fman = doc.FamilyManager;

            // Same existence and CanAssignFormula checks as the NLRS loop; parameters absent from
            // the family are skipped silently.
            foreach (var param in params_landelia_cnnl)
            {
                var paramValue = param.Value;

                var fparam = fman.get_Parameter(paramValue);
                var fparam_ind = fman.get_Parameter(param.Key);

                if ((fparam_ind != null) && (fparam != null) && (fparam_ind.CanAssignFormula))
                {
                    fman.SetFormula(fparam_ind, paramValue);
                }
            }

            var fparamD = fman.get_Parameter("BERSnl_C_TX_CoderingNLSfBOmschrijving");
            if ((fparamD != null))
            {
                // The application description goes into the BERSnl NL-SfB description parameter as
                // a quoted literal.
                var desc = AlgoliaDataConnect.AlgoliaDb.GetApplicationLangDesc(selectedApplication);
                fman.SetFormula(fparamD, "\"" + desc + "\"");
            }

            fparamD = fman.get_Parameter("BERSnl_C_TX_CodeFabrikantGln");
            if ((fparamD != null))
            {
                var glnIpsMfg = "8711985000009";
                fman.SetFormula(fparamD, "\"" + glnIpsMfg + "\"");
            }

            {
                string sfbCode;
                string sfbDesc;

                RALRETIAClassApplications.ApplicationSfbName(selectedApplication, out sfbCode, out sfbDesc);

                fparamD = fman.get_Parameter("Assembly Code");
                if ((fparamD != null))
                {
                    var v = sfbCode + ".0.0.0";
                    fman.Set(fparamD, v);
                }


                fparamD = fman.get_Parameter("BERSnl_C_TX_CoderingBBSfBTabel1");
                if ((fparamD != null))
                {
                    // The unpadded code goes into the table 1 parameter as a quoted literal.
                    fman.SetFormula(fparamD, "\"" + sfbCode + "\"");
                }
            }

            if (success)
            {
                return true;
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Fills NBS COBie parameters from a table of constants, computed values and source
        /// parameters; groupcode arrives already stripped of its prefix and suffix by
        /// AddFamilyParameters.
        /// </summary>
        public bool SetSharedParameters_NBSCobie(Document doc, string selectedApplication, string groupcode)
        {
            bool success = true;

            // Value conventions: a leading "@" marks a literal constant, an empty value means the
            // key has its own branch below or gets an empty string, and any other value names a
            // source family parameter.
            var params_landelia_cobie = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "Author",        "Content_provider" },
                { "BIMObjectName", "" },
                { "ManufacturerName", "Manufacturer" },
                { "ManufacturerURL", "" },
                { "ProductInformation", "" },
                { "Revision", "Content_revision" },
                { "Uniclass2015Code", ""},
                { "Uniclass2015Title", ""},
                { "Uniclass2015Version", ""},
                { "Version", "@1"},
                { "AccessibilityPerformance",  "@n/a"  },
                { "AssetIdentifier",  "@Please record on commissioning"  },
                { "AssetType",  "@Fixed"  },
                { "BarCode",  "@Please record on commissioning"  },
                { "Category",  ""  },
                { "CodePerformance",  "@n/a"  },
                { "Color",  "Main_color"  },
                { "Constituents",  "@n/a"  },
                { "DurationUnit",  "@Years"  },
                { "ExpectedLife",  ""  },
                { "Features",  "@n/a"  },
                { "Finish",  "@n/a"  },
                { "Grade",  "@n/a"  },
                { "InstallationDate",  "@Please record on commissioning"  },
                { "Material",  "Main_material_text"  },
                { "ModelNumber",  "item_code"  },
                { "ModelReference",  "Model"  },
                { "Name",  "Description"  },
                { "NominalHeight",  ""  },
                { "NominalLength",  ""  },
                { "NominalWidth",  ""  },
                { "ReplacementCost",  "@n/a"  },
                { "SerialNumber",  "@Please record on commissioning"  },
                { "Shape",  "Description"  },
                { "Size",  "item_Dimensions"  },
                { "SustainabilityPerformance",  ""  },
                { "TagNumber",  "@n/a"  },
                { "WarrantyDescription",  "@n/a"  },
                { "WarrantyDurationLabor",  "@n/a"  },
                { "WarrantyDurationParts",  "@n/a"  },
                { "WarrantyDurationUnit",  "@Years"  },
                { "WarrantyGuarantorLabor",  ""  },
                { "WarrantyGuarantorParts",  ""  },
                { "WarrantyStartDate",  "@Please record on commissioning"  },
                { "NBSDescription",  ""  },
                { "NBSNote",  ""  },
                { "NBSOfficeMasterTag",  "@n/a"  },
                { "NBSReference",  ""  },
                { "Assembly Code",  "@D2090800"  },
            };

            var fman = doc.FamilyManager;

            // Only keys that exist as family parameters are handled; v starts as an empty string,
            // so keys with no matching branch get an empty value.
            foreach (var param in params_landelia_cobie)
            {
                var fparam = fman.get_Parameter(param.Key);
                if (fparam != null)
                {
                    var processed = false;
                    var v = "";
                    // Constants drop their leading "@", so "@Years" becomes "Years" and "@1"
                    // becomes "1".
                    if (param.Value.StartsWith("@"))
                    {
                        v = param.Value;
                        v = v.TrimStart("@".ToCharArray());
                    }
                    else if (param.Key.Equals("BIMObjectName"))
                    {
                        // The object name is a fixed prefix followed by the current type's value
                        // of the Type parameter; without that parameter v stays empty.
                        var fparam_type = fman.get_Parameter("Type");
                        if (fparam_type != null)
                        {
                            v = "Lorbevia_IPS" + fman.CurrentType.AsString(fparam_type);
                        }
                    }
                    else if (param.Key.Equals("ManufacturerURL"))
                    {
                        v = RALRETIAClassAssortment.AssortmentGetWebsite();
                    }
                    else if (param.Key.Equals("ProductInformation"))
                    {
                        // With a group code the products URL from user settings is used; an empty
                        // code falls back to the assortment website.
                        if (groupcode != "")
                        {

                            v = MyGlobals.MyUserSettings.GetProductsURL(groupcode);
                        }
                        else
                        {
                            v = RALRETIAClassAssortment.AssortmentGetWebsite();
                        }
                    }
                    else if (param.Key.Equals("Uniclass2015Code"))
                    {
                        v = "Pr_65_52_63_79";
                    }
                    else if (param.Key.Equals("Uniclass2015Title"))
                    {
                        v = "pipe fitting";
                    }
                    else if (param.Key.Equals("Uniclass2015Version"))
                    {
                        v = "Products v1.1";
                    }
                    else if (param.Key.Equals("Category"))
                    {
                        v = "90-10-65/400";
                    }
                    else if (param.Key.Equals("NBSReference"))
                    {
                        v = "90-10-65/400";
                    }
                    else if (param.Key.Equals("NBSDescription"))
                    {
                        v = "90-10-65/400";
                    }
                    else if (param.Key.Equals("SustainabilityPerformance"))
                    {
                        // The prefix "ig:" is added back to the stripped group code before loading
                        // the group.
                        var itemGroupA = this.AlgoliaDataSource.LoadItemGroupMainA("ig:"+groupcode);

                        // The download link is used only when the group loads, a matching download
                        // entry exists and its link is non-empty; otherwise an empty value is
                        // written.
                        if ((itemGroupA != null) && (itemGroupA.FindDownloadsData("Environmental Product Declaration", out string href)) && (!href.Equals("")))
                        {
                            v = href;
                        }
                    }
                    else if ((param.Key.Equals("WarrantyGuarantorLabor")) || (param.Key.Equals("WarrantyGuarantorParts")))
                    {
                        v = RALRETIAClassAssortment.AssortmentGetEmailCustomerService();
                    }
                    else if (!param.Value.Equals(""))
                    {
                        // Only this branch sets processed, so only source-linked entries can end
                        // up as formulas.
                        var fparam_cont = fman.get_Parameter(param.Value);
                        if (fparam_cont != null)
                        {
                            processed = true;
                            // A formula-capable target gets the source name as its formula; any
                            // other target gets a copy of the source's value in the current type,
                            // as a string.
                            v = fparam.CanAssignFormula ? param.Value : fman.CurrentType.AsString(fparam_cont);
                        }
                    }

                    // Constants and computed values are always written with Set for the current
                    // type, empty strings included.
                    if ((fparam.CanAssignFormula) && (processed))
                    {
                        // A throwing SetFormula or Set is caught and ignored, so that parameter
                        // keeps its old value and the loop moves on to the next key.
                        try { fman.SetFormula(fparam, v); } catch { }
                    }
                    else
                    {
                        try { fman.Set(fparam, v); } catch { }
                    }
                }
            }
            if (success)
            {
                return true;
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Stamps the content date, provider and Revit version as quoted literals, only on
        /// parameters that exist and accept formulas; always returns true.
        /// </summary>
        public bool UpdateBasicParameters(FamilyManager fman)
        {
            var fparamD = fman.get_Parameter("Content_date");
            if ((fparamD != null) && (fparamD.CanAssignFormula))
            {
                // ToShortDateString uses the current culture, so the stored date format depends on
                // the machine running the import.
                string ddate = System.DateTime.Now.ToShortDateString();
                fman.SetFormula(fparamD, "\"" + ddate + "\"");
            }

            fparamD = fman.get_Parameter("Content_provider");
            if ((fparamD != null) && (fparamD.CanAssignFormula))
            {
                fman.SetFormula(fparamD, "\"Lorbevia IPS\"");
            }

            fparamD = fman.get_Parameter("Revit_version");
            if ((fparamD != null) && (fparamD.CanAssignFormula))
            {
                // The version text is "Revit " followed by the global target version, for example
                // "Revit 2022" when that value is 2022.
                string revitVersion = "Revit " + MyGlobals.TargetRevitVersion;
                fman.SetFormula(fparamD, "\"" + revitVersion + "\"");
            }
            return (true);
        }

        // 2) Add Family Parameters
        public bool AddFamilyParameters(Document famDoc, bool frst, string templateKey, CatalogusSettings settings, FamilySymbol sym)
        {
            FamilyManager fman = famDoc.FamilyManager;

            // The description update runs only on the first pass; its result then gates the
            // following steps.
            bool success = true;
            if (frst)
            {
                success = UpdateParameterDesc(fman, templateKey);
            }
            // The && chain stops at the first failing step, so a failed description update skips
            // both adding and stamping the basic parameters.
            success = success && AddBasicParams(fman);
            success = success && UpdateBasicParameters(fman);
            if (success)
            {
                if (frst)
                {
                    string templatePath;
                    // Settings are tested in this order and only the first match runs, so NLRS
                    // takes precedence over BERSnl and NBS COBie, and BERSnl also needs an nl-BE
                    // assortment.
                    if (MyGlobals.MyUserSettings.NLRScompliant)
                    {
                        // Shared Parameters:
                        templatePath = "LANDELIA_SharedParameter_NLRS.txt";
                        // The results of AddSharedParameters and the Set methods are not stored,
                        // so success here reflects only the earlier steps.
                        AddSharedParameters(famDoc, templatePath);
                        SetSharedParameters_NLRS(famDoc, settings.selectedApplication);
                    }
                    else if ((MyGlobals.MyUserSettings.BERScompliant) && (MyGlobals.MyUserSettings.AssortmentIsEU_nlBE()))
                    {
                        // Shared Parameters:
                        templatePath = "LANDELIA_SharedParameter_BERSnl.txt";

                        AddSharedParameters(famDoc, templatePath);
                        //Assign parameters
                        SetSharedParameters_BERSnl(famDoc, settings.selectedApplication);
                    }
                    else if (MyGlobals.MyUserSettings.NBSCobiecompliant)
                    {
                        // Shared Parameters:
                        templatePath = "LANDELIA_SharedParameter_NBSCobie.txt";

                        AddSharedParameters(famDoc, templatePath);
                        //Assign parameters
                        var groupcode = settings.selectedItemGroupObjectID;
                        // Normalization example: "ig:abc12:main" becomes "IG:ABC12:MAIN" and then
                        // "ABC12"; uppercasing first lets the replacements match regardless of the
                        // original case.
                        groupcode = groupcode.ToUpper();
                        groupcode = groupcode.Replace("IG:", "");
                        groupcode = groupcode.Replace(":MAIN", "");
                        SetSharedParameters_NBSCobie(famDoc, settings.selectedApplication, groupcode);
                    }
                    else
                    {
                        // Shared Parameters:
                        templatePath = "LANDELIA_SharedParameter.txt";
                        AddSharedParameters(famDoc, templatePath);
                    }
                }

                // UOB parameters are added on the first pass in addition to whichever
                // shared-parameter file was chosen, and their result replaces success.
                if ((frst) && (MyGlobals.MyUserSettings.UOBcompliant))
                {
                    success = AddUOBParameters(famDoc);
                    success = success && SetUOBParameters(famDoc, templateKey, settings.selectedApplication);
                }
            }
            return (success);
        }

        // 4) Metadata assignment helper methods
        private FamilyParameter GetParameter(FamilyManager fman, string pnam)
        {
            // Returns the name lookup result, null when the family has no such parameter.
            FamilyParameter fparam = fman.get_Parameter(pnam);
            if (fparam != null)
            {
                return fparam;
            }
            return null;
        }

        /// <summary>
        /// Returns null both for a missing parameter and for one that is read-only, so callers can
        /// treat both cases alike.
        /// </summary>
        private FamilyParameter GetEditableParameter(FamilyManager fman, string pnam)
        {
            FamilyParameter fparam = fman.get_Parameter(pnam);
            if (fparam != null)
            {
                if (!fparam.IsReadOnly)
                {
                    return fparam;
                }
            }
            return null;
        }

        /// <summary>
        /// Same read-only filter as GetEditableParameter, for a built-in parameter looked up by
        /// enum value.
        /// </summary>
        private FamilyParameter GetEditableBuiltInParameter(FamilyManager fman, BuiltInParameter pnam)
        {
            FamilyParameter fparam = fman.get_Parameter(pnam);
            if (fparam != null)
            {
                if (!fparam.IsReadOnly)
                {
                    return fparam;
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses a color key and, when the color mapping knows it, sets fpm to the matching
        /// material, loading a color family when the material is not yet in the document.
        /// </summary>
        private void SetParameterMain_color(Document famDoc, FamilyManager fman, AlgoliaClassItemGroup itemGroup, AlgoliaClassItem firstItem, AlgoliaClassItemMainD firstItemD, FamilyParameter fpm)
        {
            string v = "";
            // Without both item records the color comes from the item group, and only for pipe
            // groups: first color, else first material; other groups leave v empty.
            if ((firstItem == null) || (firstItemD == null))
            {
                if (RALRETIAClassProductGroup.TestselectedProductGroupItemGroup("pipe", itemGroup))
                {
                    if ((itemGroup.colors != null) && (itemGroup.colors.Count > 0))
                    {
                        v = itemGroup.colors[0].ToUpper();
                    }
                    else if ((itemGroup.materials != null) && (itemGroup.materials.Count > 0))
                    {
                        v = itemGroup.materials[0].ToUpper();
                    }
                }
            }
            else if (firstItemD.FindEtimByCode("EF016081", false, false, out string ETIMColorCode))
            {
                v = ETIMColorCode;
            }
            else if ((RALRETIAClassProductGroup.TestselectedProductGroupItem("pipe", firstItem)) && (firstItemD.FindEtimByCode("EF020430", false, false, out ETIMColorCode)))
            {
                v = ETIMColorCode;
            }
            else if ((firstItem.colors != null) && (firstItem.colors.Count() > 0))
            {
                v = firstItem.colors[0].ToUpper();
            }

            // The lookup uses the uppercased value; a value with no entry in ColorMapping leaves
            // the parameter unchanged.
            if ((!v.Equals("")) && (RALRETIAClassBrandSeriesMaterials.ColorMapping.TryGetValue(v.ToUpper(), out string revitMaterialKey)))
            {
                v = revitMaterialKey;

                // InitMaterialData runs before GetMaterialIdByName and is called again for each
                // lookup.
                InitMaterialData(famDoc);
                ElementId materialId = GetMaterialIdByName(v);
                Family mf = null;
                if (materialId == ElementId.InvalidElementId)
                {
                    // When the material is not yet in the document, the color family is loaded and
                    // its material used; mf records the loaded family.
                    var mat = LoadColorFamily(famDoc, v, out mf);
                    if (mat != null)
                    {
                        materialId = mat.Id;
                    }
                }
                if (materialId != ElementId.InvalidElementId)
                {
                    fman.Set(fpm, materialId);
                }
                // The loaded color family is unloaded after the parameter has been set.
                if (mf != null)
                {
                    UnloadColorFamily(famDoc, mf);
                }
            }
        }

        /// <summary>
        /// Builds a material description, optionally joined with a quality, and stores it as text
        /// in fpm; nothing is written when no main material is found.
        /// </summary>
        private void SetParameterMain_material_text(FamilyManager fman, AlgoliaClassItemGroup itemGroup, AlgoliaClassItem firstItem, AlgoliaClassItemMainD firstItemD, FamilyParameter fpm)
        {
            string mainMaterial = "";
            string materialQuality = "";
            // Same item-group fallback as for color, so pipe groups may use a color value as their
            // material.
            if ((firstItem == null) || (firstItemD == null))
            {
                if (RALRETIAClassProductGroup.TestselectedProductGroupItemGroup("pipe", itemGroup))
                {
                    if ((itemGroup.colors != null) && (itemGroup.colors.Count > 0))
                    {
                        mainMaterial = itemGroup.colors[0].ToUpper();
                    }
                    else if ((itemGroup.materials != null) && (itemGroup.materials.Count > 0))
                    {
                        mainMaterial = itemGroup.materials[0].ToUpper();
                    }
                }
            }
            else
            {
                // The main material tries EF002169, then EF025616, then EF001596, then the item's
                // first material.
                if (firstItemD.FindEtimByCode("EF002169", false, false, out string ETIMValue))
                {
                    mainMaterial = ETIMValue;
                }
                else if (firstItemD.FindEtimByCode("EF025616", false, false, out ETIMValue))
                {
                    mainMaterial = ETIMValue;
                }
                else if (firstItemD.FindEtimByCode("EF001596", false, false, out ETIMValue))
                {
                    mainMaterial = ETIMValue;
                }
                else if ((firstItem.materials != null) && (firstItem.materials.Count() > 0))
                {
                    mainMaterial = firstItem.materials[0].ToUpper();
                }

                // Quality follows its own order: EF001257, EF025618, EF020758, then the item's
                // first quality entry.
                if (firstItemD.FindEtimByCode("EF001257", false, false, out ETIMValue))
                {
                    materialQuality = ETIMValue;
                }
                else if (firstItemD.FindEtimByCode("EF025618", false, false, out ETIMValue))
                {
                    materialQuality = ETIMValue;
                }
                else if (firstItemD.FindEtimByCode("EF020758", false, false, out ETIMValue))
                {
                    materialQuality = ETIMValue;
                }
                else if ((firstItem.materialQuality != null) && (firstItem.materialQuality.Count() > 0))
                {
                    materialQuality = firstItem.materialQuality[0].ToUpper();
                }
            }

            if (!mainMaterial.Equals(""))
            {
                {
                    // The main value is passed to GetEtimDesc to get its description text.
                    var mainMaterialDesc = RALRETIAClassEtimDesc.GetEtimDesc(mainMaterial);
                    if (!materialQuality.Equals(""))
                    {
                        // A quality starting with "EV" is passed to GetEtimDesc as well; other
                        // values are used as they are.
                        if (materialQuality.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
                        {
                            materialQuality = RALRETIAClassEtimDesc.GetEtimDesc(materialQuality);
                        }
                        // A quality that already begins with the main description replaces it, so
                        // "Steel" with "Steel galvanized" gives "Steel galvanized", while "Steel"
                        // with "PN16" gives "Steel; PN16".
                        if (materialQuality.StartsWith(mainMaterialDesc, StringComparison.InvariantCultureIgnoreCase))
                        {
                            mainMaterialDesc = materialQuality;
                        }
                        else
                        {
                            mainMaterialDesc = mainMaterialDesc + "; " + materialQuality;
                        }
                    }

                    fman.Set(fpm, mainMaterialDesc);
                }
            }
        }

        /// <summary>
        /// Sets a connection material parameter either to a material element or to description
        /// text, depending on the parameter's name; unlike the two methods above, firstItem and
        /// firstItemD are used without null checks, so callers must pass both.
        /// </summary>
        private void SetParameterMain_material_connection(Document famDoc, FamilyManager fman, AlgoliaClassItem firstItem, AlgoliaClassItemMainD firstItemD, FamilyParameter fpm)
        {
            string material = "";
            string materialQuality = "";

            string etimmaincode = "";
            string etimqualitycode = "";
            // The name prefix picks the code pair for connections 01 to 03; other names leave both
            // codes empty and go straight to the general fallbacks.
            if (fpm.Definition.Name.StartsWith("Material_connection_01")) { etimmaincode = "EF025616"; etimqualitycode = "EF025618"; }
            else if (fpm.Definition.Name.StartsWith("Material_connection_02")) { etimmaincode = "EF025617"; etimqualitycode = "EF025619"; }
            else if (fpm.Definition.Name.StartsWith("Material_connection_03")) { etimmaincode = "EF010675"; etimqualitycode = "EF010676"; }

            // The connection-specific code is tried first, then EF002169, EF001596 and the item's
            // first material.
            if ((!etimmaincode.Equals("")) && (firstItemD.FindEtimByCode(etimmaincode, false, false, out string ETIMValue)))
            {
                material = ETIMValue;
            }
            else if (firstItemD.FindEtimByCode("EF002169", false, false, out ETIMValue))
            {
                material = ETIMValue;
            }
            else if (firstItemD.FindEtimByCode("EF001596", false, false, out ETIMValue))
            {
                material = ETIMValue;
            }
            else if ((firstItem.materials != null) && (firstItem.materials.Count() > 0))
            {
                material = firstItem.materials[0].ToUpper();
            }

            // Quality uses the connection's quality code, then EF001257, EF020758 and the item's
            // first quality entry.
            if ((!etimqualitycode.Equals("")) && (firstItemD.FindEtimByCode(etimqualitycode, false, false, out ETIMValue)))
            {
                materialQuality = ETIMValue;
            }
            else if (firstItemD.FindEtimByCode("EF001257", false, false, out ETIMValue))
            {
                materialQuality = ETIMValue;
            }
            else if (firstItemD.FindEtimByCode("EF020758", false, false, out ETIMValue))
            {
                materialQuality = ETIMValue;
            }
            else if ((firstItem.materialQuality != null) && (firstItem.materialQuality.Count() > 0))
            {
                materialQuality = firstItem.materialQuality[0].ToUpper();
            }

            if (!material.Equals(""))
            {
                // Names not ending in "_text" take a material element; "_text" names take the
                // description built below.
                if (!fpm.Definition.Name.EndsWith("_text"))
                {
                    // Element parameters are set only when MaterialColorMapping has an entry for
                    // the uppercased material; otherwise the parameter is left unchanged.
                    if (RALRETIAClassBrandSeriesMaterials.MaterialColorMapping.TryGetValue(material.ToUpper(), out string revitMaterialKey))
                    {
                        material = revitMaterialKey;

                        InitMaterialData(famDoc);
                        ElementId materialId = GetMaterialIdByName(material);
                        if (materialId != ElementId.InvalidElementId)
                        {
                            fman.Set(fpm, materialId);
                        }
                        Family mf = null;
                        if (materialId == ElementId.InvalidElementId)
                        {
                            // As in SetParameterMain_color, a missing material is obtained by
                            // loading a color family, which is unloaded again after the set.
                            var mat = LoadColorFamily(famDoc, material, out mf);
                            if (mat != null)
                            {
                                materialId = mat.Id;
                            }
                        }
                        if (materialId != ElementId.InvalidElementId)
                        {
                            fman.Set(fpm, materialId);
                        }
                        if (mf != null)
                        {
                            UnloadColorFamily(famDoc, mf);
                        }
                    }
                }
                else
                {
                    {
                        // Same description rules as SetParameterMain_material_text: "EV" qualities
                        // are translated, and a quality that begins with the main description
                        // replaces it instead of being appended after "; ".
                        var mainMaterialDesc = RALRETIAClassEtimDesc.GetEtimDesc(material);
                        if (!materialQuality.Equals(""))
                        {
                            if (materialQuality.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
                            {
                                materialQuality = RALRETIAClassEtimDesc.GetEtimDesc(materialQuality);
                            }
                            if (materialQuality.StartsWith(mainMaterialDesc, StringComparison.InvariantCultureIgnoreCase))
                            {
                                mainMaterialDesc = materialQuality;
                            }
                            else
                            {
                                mainMaterialDesc = mainMaterialDesc + "; " + materialQuality;
                            }
                        }

                        fman.Set(fpm, mainMaterialDesc);
                    }
                }
            }
        }
    }
}
