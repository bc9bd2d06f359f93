/*
 * Builds the names of Revit families, family types and lookup table files from the chosen product
 * group, application, approval, brand series and item groups, and writes default values into
 * family and instance parameters. The family name methods share one header from
 * CreateFamilyNameHeader and one chain of suffixes: approval, "_imp" for non-metric documents,
 * "_od" or "_odn" for outer-diameter nominals, then a compliance tag, all read from the global
 * user settings. The type-level setters make the named family type current in the FamilyManager,
 * write their parameters and then switch back to the type that was current before.
 * AddIdentityParameters removes item_Weight and item_Dimensions and loads a shared parameter file,
 * and SetIdentityParameters later derives formulas for those two from the item_Size formula.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace CalvoMex.BLogic
{
	public partial class RevitImport
	{
		/// <summary>
		/// Maps the product group to a two-letter code with case-sensitive matching, so "fitting"
		/// gives "PF", "pipe" gives "PP", and anything else, including "Fitting", gives "PA".
		/// </summary>
		private string GetProductGroupDesc(string selectedProductGroup)
		{
			if (selectedProductGroup.Equals("fitting"))
			{
				return "PF";
			}
			else if (selectedProductGroup.Equals("pipe"))
			{
				return "PP";
			}
			else
			{
				return "PA";
			}
		}

		/// <summary>
		/// Returns the prefix that every family name starts with; its form depends on which
		/// compliance setting is on.
		/// </summary>
		public string CreateFamilyNameHeader(string selectedProductGroup, string selectedApplication)
		{
			string landeliaTemplate;

			// BERS is tested before NLRS, so with both flags set the header takes the BERS form,
			// e.g. sfbNumber "52", product group "X" and applName "Y" give "LANDELIA_52XLIB_Y".
			if (GlobalClass.MyGlobals.MyUserSettings.BERScompliant)
			{
				Data.RALRETIAClassApplications.ApplicationSfbName(selectedApplication, out string sfbNumber, out string applName);
				string productGroup = GetProductGroupBERS(selectedProductGroup);
				landeliaTemplate = "LANDELIA_" + sfbNumber + productGroup + "LIB_" + applName;
				return landeliaTemplate;
			}
			if (GlobalClass.MyGlobals.MyUserSettings.NLRScompliant)
			{
				Data.RALRETIAClassApplications.ApplicationSfbName(selectedApplication, out string sfbNumber, out string applName);
				string productGroup = GetProductGroupNLRS(selectedProductGroup);
				landeliaTemplate = "NLRS_" + sfbNumber + productGroup + applName;
				return landeliaTemplate;
			}

			//NBS, Cobie and other generic
			landeliaTemplate = "LANDELIA_";
			// In the generic case the application description is added with a trailing underscore
			// only when it is non-empty, so an unknown application leaves just "LANDELIA_".
			string applDesc = Data.AlgoliaDataConnect.AlgoliaDb.GetApplicationLangDesc(selectedApplication);
			if (!applDesc.Equals(""))
			{
				landeliaTemplate = landeliaTemplate + applDesc + "_";
			}
			return landeliaTemplate;
		}

		/// <summary>
		/// Each character is swapped for another single character, so the length of the name never
		/// changes, which CreateFamilyName relies on after it caps the length.
		/// </summary>
		public string ReplaceInvalidCharsInRevitFileName(string name, bool isFamilyName)
		{
			if (isFamilyName)
			{
				name = name.Replace('/', ' ');
				name = name.Replace('\\', ' ');
				name = name.Replace(':', ' ');
				name = name.Replace('*', ' ');
				name = name.Replace('\"', ' ');
				name = name.Replace('<', ' ');
				name = name.Replace('>', ' ');
				name = name.Replace('|', ' ');
			}
			else
			{
				// Type names use a different set: '/', '*' and '"' are kept, and square and curly
				// brackets become parentheses, e.g. "Tee [DN50]" becomes "Tee (DN50)".
				name = name.Replace('\\', ' ');
				name = name.Replace(':', ' ');
				name = name.Replace('{', '(');
				name = name.Replace('}', ')');
				name = name.Replace('[', '(');
				name = name.Replace(']', ')');
				name = name.Replace('|', ' ');
				name = name.Replace(';', ' ');
				name = name.Replace('<', ' ');
				name = name.Replace('>', ' ');
				name = name.Replace('?', ' ');
				name = name.Replace('\'', ' ');
				name = name.Replace('~', ' ');
			}
			return name;
		}

		/// <summary>
		/// Builds the full family name as header + brand description + template name, then a suffix
		/// part that is protected from truncation. The final result is at most 170 characters long.
		/// </summary>
		public string CreateFamilyName(
			string selectedProductGroup,
			string selectedApplication, string selectedApproval,
			string templateKey, string brandseriekey, Data.RALRETIAClassItemFilter itemFilter,
			List<Data.AlgoliaClassItemGroup> itemGroupList)
		{
			string brandName = "";

			brandName = Data.RALRETIAClassBrandSeries.GetBrandSerieLangDesc(brandseriekey);
			string manName = Data.RALRETIAClassBrandSeries.GetBrandSerieManufacturer(brandseriekey);

			Data.RALRETIAClassTemplate.GetFamilyName(templateKey, brandName, out string templateName);

			string approval = ApprovalFamilyname(selectedApproval);

			string familyName = CreateFamilyNameHeader(selectedProductGroup, selectedApplication);

			// For valves, the first item group's code, and its label with the brand name removed,
			// are added to the template name so that valves of one series get distinct family
			// names.
			if (selectedProductGroup.Equals("valve"))
			{
				Data.AlgoliaClassItemGroup firstGroup = itemGroupList.First();
				if (firstGroup != null)
				{
					templateName = templateName + " " + firstGroup.code;
					if (firstGroup.label != null)
					{
						string valveLabel = firstGroup.label;
						// Removing the brand keeps it from appearing twice, because the brand
						// description is already placed before the template name further down.
						valveLabel = valveLabel.Replace(brandName, "");
						valveLabel = valveLabel.Trim();
						templateName = templateName + " " + valveLabel;
					}
				}
			}

			familyName = familyName + brandName + " " + templateName;

			// The suffix part is built on its own so that the length cap below cuts only the
			// descriptive front part and never the approval, unit or compliance tags.
			string nameEnd = "";
			if (!approval.Equals(""))
			{
				nameEnd = nameEnd + " " + approval;
			}
			// Example: a non-metric document with NominalUseOuter and NominalUseOuterDN both on
			// gives "_imp_odn".
			if (!GlobalClass.MyGlobals.rvt_Metric) nameEnd = nameEnd + "_imp";

			//nominal values: n = nominal; of = outer diameter
			if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter)
			{
				nameEnd = nameEnd + "_od";
				if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuterDN)
				{
					nameEnd = nameEnd + "n";
				}
			}

			// NLRS is tested before BERS here, the reverse of CreateFamilyNameHeader, so with both
			// flags set the header is in the BERS form but the tag is "_landelia".
			if (GlobalClass.MyGlobals.MyUserSettings.NLRScompliant)
			{
				nameEnd = nameEnd + "_" + manName.ToLower() + "_landelia";
			}
			else if (GlobalClass.MyGlobals.MyUserSettings.BERScompliant)
			{
				if (GlobalClass.MyGlobals.MyUserSettings.AssortmentIsEU_nlBE())
				{
					nameEnd = nameEnd + "_" + manName.ToLower() + "_BERSnl";
				}
				else
				{
					nameEnd = nameEnd + "_" + manName.ToLower() + "_BERSfr";
				}
			}

			// With maxLength 170, a 165-character front and a 10-character suffix cut the front to
			// 160 characters, giving exactly 170.
			int maxLength = 170;

			if (familyName.Length + nameEnd.Length > maxLength) familyName = familyName.Substring(0, maxLength - nameEnd.Length);
			familyName += nameEnd;

			// Replacement happens after the cap, but it keeps the length and Trim only shortens,
			// so the 170-character limit still holds.
			familyName = ReplaceInvalidCharsInRevitFileName(familyName, true);
			familyName = familyName.Trim();

			return familyName;
		}

		/// <summary>
		/// Builds a pipe-type family name as the "pipe" header + pipe type name + " - " +
		/// connection name, then " - " + approval and the same unit, nominal and compliance
		/// suffixes as CreateFamilyName. This method applies no length cap and replaces no
		/// characters.
		/// </summary>
		private string GetPipeTypeFamilyName(string selectedApplication, string
			selectedApproval, string
			selectedConnseries, string selectedPipeType)
		{
			string manName = Data.RALRETIAClassPipeConnection.GetManufacturerForPipecon(selectedPipeType, selectedConnseries);
			string connName = Data.RALRETIAClassPipeConnection.GetConnNameForPipecon(selectedPipeType, selectedConnseries, selectedApplication, selectedApproval);

			string familyName = CreateFamilyNameHeader("pipe", selectedApplication) +
				Data.RALRETIAClassPipetype.GetPipetypeName(selectedPipeType, false, false) + " - " + connName;

			string approval = ApprovalFamilyname(selectedApproval);

			if (!approval.Equals(""))
			{
				familyName = familyName + " - " + approval;
			}
			if (!GlobalClass.MyGlobals.rvt_Metric) familyName = familyName + "_imp";

			//nominal values: n = nominal; of = outer diameter
			if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter)
			{
				familyName = familyName + "_od";
				if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuterDN)
				{
					familyName = familyName + "n";
				}
			}

			if (GlobalClass.MyGlobals.MyUserSettings.NLRScompliant)
			{
				familyName = familyName + "_" + manName.ToLower() + "_landelia";
			}
			else if (GlobalClass.MyGlobals.MyUserSettings.BERScompliant)
			{
				if (GlobalClass.MyGlobals.MyUserSettings.AssortmentIsEU_nlBE())
				{
					familyName = familyName + "_" + manName.ToLower() + "_BERSnl";
				}
				else
				{
					familyName = familyName + "_" + manName.ToLower() + "_BERSfr";
				}
			}

			return familyName;
		}

		/// <summary>
		/// Pipe type name with only the unit and nominal suffixes, e.g. "_imp_od" for a non-metric
		/// document with NominalUseOuter on and NominalUseOuterDN off.
		/// </summary>
		private string GetPipeTypeBendablePipeTypeName(string selectedPipeType)
		{
			string pipeName = Data.RALRETIAClassPipetype.GetPipetypeName(selectedPipeType, false, false);
			if (!GlobalClass.MyGlobals.rvt_Metric) pipeName = pipeName + "_imp";
			//nominal values: n = nominal; of = outer diameter
			if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuter)
			{
				pipeName = pipeName + "_od";
				if (GlobalClass.MyGlobals.MyUserSettings.NominalUseOuterDN)
				{
					pipeName = pipeName + "n";
				}
			}

			return pipeName;
		}

		/// <summary>
		/// Builds the type name from the item groups, or for valves from the single item, then adds
		/// suffixes taken from the item filter for material, finishing, thread, connection and
		/// colour. Filter values that do not start with "EV" (ignoring case) add nothing, and a
		/// null filter adds no suffixes.
		/// </summary>
		public string CreateFamilyTypeName(
			string selectedProductGroup, string templateKey,
			Data.RALRETIAClassItemFilter itemFilter, List<Data.AlgoliaClassItemGroup> itemGroupList, Data.AlgoliaClassItem item)
		{
			string typename = "";
			// With several groups the name is the first group's label followed by every group
			// code, separated by spaces.
			if (itemGroupList.Count > 1)
			{
				string firstLabel = itemGroupList.First().label;

				// For standard elbows the angle numbers and unit words are stripped, so one label
				// serves every angle: "Elbow 90 degrees" becomes "Elbow  degrees", then "Elbow  ",
				// then "Elbow ", and after Trim "Elbow".
				if (templateKey.Equals("Elbow standard"))
				{
					firstLabel = firstLabel.Replace("11,25", "");
					firstLabel = firstLabel.Replace("22,5", "");
					firstLabel = firstLabel.Replace("15", "");
					firstLabel = firstLabel.Replace("30", "");
					firstLabel = firstLabel.Replace("45", "");
					firstLabel = firstLabel.Replace("90", "");
					firstLabel = firstLabel.Replace("°", "");
					firstLabel = firstLabel.Replace("degrees", "");
					firstLabel = firstLabel.Replace("graden", "");
					firstLabel = firstLabel.Replace("  ", " ");
					firstLabel = firstLabel.Trim();
				}
				typename = firstLabel;
				string typenumber = "";
				bool first = true;
				// Codes "A1" and "B2" give typenumber "A1 B2", so the type name becomes "Elbow A1
				// B2".
				foreach (var itemGroup in itemGroupList)
				{
					if (first)
					{
						typenumber = itemGroup.code;
						first = false;
					}
					else
					{
						typenumber = typenumber + " " + itemGroup.code;
					}
				}
				typename = typename + " " + typenumber;
			}
			else if (selectedProductGroup.Equals("valve"))
			{
				//all similar items having one grouping code, it is distinguished by label that is not in the wall thickness/ find other type of differentiation
				if (item != null && item.label != null)
				{
					// This leaves a leading space, which the Trim at the end removes.
					typename = typename + " " + item.code + " " + item.label;
				}
			}
			else if (itemGroupList.Count > 0)
			{
				// A single group gives label + "_" + code; if the label is empty, the GUI string
				// looked up by the lower-cased code is used instead.
				Data.AlgoliaClassItemGroup firstGroup = itemGroupList.First();
				if (firstGroup.label != null && firstGroup.label != "")
				{
					typename = typename + firstGroup.label + "_" + firstGroup.code;
				}
				else
				{
					typename = typename + GUIStrings.GetGUIString(firstGroup.code.ToLower());
				}
			}


			//connector material
			if (itemFilter != null && itemFilter.MaterialQualityFilter.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
			{
				// These two filter codes map to fixed material names; any other "EV" code takes
				// its description from GetEtimDesc.
				string mat;
				if (itemFilter.MaterialQualityFilter.Equals("EV016522"))
				{
					mat = "cw617n";
				}
				else if (itemFilter.MaterialQualityFilter.Equals("EV022652"))
				{
					mat = "cw602n";
				}
				else
				{
					mat = Data.RALRETIAClassEtimDesc.GetEtimDesc(itemFilter.MaterialQualityFilter);
				}
				typename = typename + " " + mat;
			}
			//finishing
			if (itemFilter != null && itemFilter.FinishingFilter.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
			{
				typename = typename + " " + Data.RALRETIAClassEtimDesc.GetEtimDesc(itemFilter.FinishingFilter);
			}
			//threadtype
			if (itemFilter != null && itemFilter.ThreadSkipBSPP)
			{
				// The three skip flags name the thread kind that is left over: BSPP and NPT
				// skipped gives "BSPT", BSPT and NPT skipped gives "BSPP", only NPT skipped gives
				// "ISO", and every other case with BSPP or BSPT skipped gives "NPT".
				if (itemFilter.ThreadSkipNPT)
				{
					typename = typename + " " + "BSPT";
				}
				else
				{
					typename = typename + " " + "NPT";
				}
			}
			else if (itemFilter != null && itemFilter.ThreadSkipBSPT)
			{
				if (itemFilter.ThreadSkipNPT)
				{
					typename = typename + " " + "BSPP";
				}
				else
				{
					typename = typename + " " + "NPT";
				}
			}
			else if (itemFilter != null && itemFilter.ThreadSkipNPT)
			{
				if (itemFilter.ThreadSkipBSPP)
				{
					typename = typename + " " + "BSPT";
				}
				else if (itemFilter.ThreadSkipBSPT)
				{
					typename = typename + " " + "BSPP";
				}
				else
				{
					typename = typename + " " + "ISO";
				}
			}
			//connection
			if (itemFilter != null && itemFilter.ConnSubFilter.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
			{
				// The connection and colour descriptions are appended last, each preceded by a
				// space.
				typename = typename + " " + Data.RALRETIAClassEtimDesc.GetEtimDesc(itemFilter.ConnSubFilter);
			}

			//Colors of plastic pipes
			if (itemFilter != null && itemFilter.ColorFilter.StartsWith("EV", StringComparison.InvariantCultureIgnoreCase))
			{
				typename = typename + " " + Data.RALRETIAClassEtimDesc.GetEtimDesc(itemFilter.ColorFilter);
			}
			// Applies the type-name character rules, not the family-name rules.
			typename = ReplaceInvalidCharsInRevitFileName(typename, false);
			typename = typename.Trim();

			return typename;
		}

		/// <summary>		
		/// Removes all invalid chars of the path name , "?", "\\", "/", "\"", ":", "*","?", "<", ">", "|" will be deleted
		/// </summary>
		/// <param name="originalString"></param>
		public string RemoveInvalidChars(string originalString)
		{
			string result = string.Empty;

			if (!(string.IsNullOrEmpty(originalString)))
			{
				// Splitting on every invalid file name character and joining the pieces again
				// drops those characters, e.g. "a:b" becomes "ab"; null or empty input returns an
				// empty string.
				return string
				.Concat( //// builds a concentration of return values
					originalString.Split(Path.GetInvalidFileNameChars()));
			}

			return result;
		}

		/// <summary>
		/// Derives the lookup table file name from the type name, e.g. "Elbow A1 B2" becomes
		/// "ElbowA1B2.csv".
		/// </summary>
		public string CreateTableName(
			string selectedProductGroup, string templateKey,
			Data.RALRETIAClassItemFilter itemFilter, List<Data.AlgoliaClassItemGroup> itemGroupList, Data.AlgoliaClassItem item)
		{
			string tableName = CreateFamilyTypeName(selectedProductGroup, templateKey, itemFilter, itemGroupList, item);
			// Dots and spaces are removed before the invalid-character pass, so the only dot left
			// in the result is the one in ".csv".
			tableName = tableName.Replace(".", "");
			tableName = tableName.Replace(" ", "");

			tableName = RemoveInvalidChars(tableName);
			tableName = tableName + ".csv";
			return tableName;
		}

		/// <summary>
		/// Makes sure the family has seven content parameters, six as text and one as URL, in the
		/// General group. It reuses existing parameters and adds the missing ones.
		/// </summary>
		public bool AddBasicParams(FamilyManager fman)
		{
			string pname = "Content_filter";
			FamilyParameter fparameter = fman.get_Parameter(pname);
			bool success;
			// An existing parameter is kept as it is; only a missing one is added.
			if (fparameter == null)
			{
				fparameter = FamilyParameterAdd.AddParamToFMan(fman, pname, "PG_GENERAL", "TEXT", false);
			}
			success = fparameter != null;
			// Each step runs only if every earlier one succeeded, so the first failed add stops
			// the chain and the method returns false.
			if (success)
			{
				pname = "Content_template";

				fparameter = fman.get_Parameter(pname);
				if (fparameter == null)
				{
					fparameter = FamilyParameterAdd.AddParamToFMan(fman, pname, "PG_GENERAL", "TEXT", false);
				}
				success = fparameter != null;
			}
			if (success)
			{
				pname = "Content_etim_connection";

				fparameter = fman.get_Parameter(pname);
				if (fparameter == null)
				{
					fparameter = FamilyParameterAdd.AddParamToFMan(fman, pname, "PG_GENERAL", "TEXT", false);
				}
				success = fparameter != null;
			}
			if (success)
			{
				pname = "Content_etim_contour";

				fparameter = fman.get_Parameter(pname);
				if (fparameter == null)
				{
					fparameter = FamilyParameterAdd.AddParamToFMan(fman, pname, "PG_GENERAL", "TEXT", false);
				}
				success = fparameter != null;
			}
			if (success)
			{
				pname = "Content_addin_version";

				fparameter = fman.get_Parameter(pname);
				if (fparameter == null)
				{
					fparameter = FamilyParameterAdd.AddParamToFMan(fman, pname, "PG_GENERAL", "TEXT", false);
				}
				success = fparameter != null;
			}
			if (success)
			{
				pname = "Revit_version";

				fparameter = fman.get_Parameter(pname);
				if (fparameter == null)
				{
					fparameter = FamilyParameterAdd.AddParamToFMan(fman, pname, "PG_GENERAL", "TEXT", false);
				}
				success = fparameter != null;
			}
			if (success)
			{
				pname = "Environmental Product Declaration";

				fparameter = fman.get_Parameter(pname);
				if (fparameter == null)
				{
					// The product declaration parameter is of URL type, unlike the text parameters
					// above.
					fparameter = FamilyParameterAdd.AddParamToFMan(fman, pname, "PG_GENERAL", "URL", false);
				}
				success = fparameter != null;
			}
			if (success)
			{
				//rename color parameter to material
				pname = "Main_material_text";

				// Renames an editable "Main_color_text" to "Main_material_text" only when the new
				// name is not yet present. The result of the rename does not change the returned
				// value.
				fparameter = fman.get_Parameter(pname);
				if (fparameter == null)
				{
					fparameter = GetEditableParameter(fman, "Main_color_text");
					if (fparameter != null)
					{
						fman.RenameParameter(fparameter, "Main_material_text");
					}
				}
			}
			// True only when all seven parameters exist or were added.
			return success;
		}

		/// <summary>
		/// Writes the content metadata (filter, template, connection and contour codes, add-in
		/// version and declaration URL) into the named family type. It returns false and writes
		/// nothing if no type has that name.
		/// </summary>
		public bool SetTypeDefaults(FamilyManager fman, 
			string familyTypeName, string defaultDiams,
			Data.CatalogusSettings settings, Data.RALRETIAClassItemFilter itemFilter, 
			string templateName, string templateKey,
			List<Data.AlgoliaClassItemGroup> itemGroupList, Data.AlgoliaClassItem firstItem, Data.AlgoliaClassItemMainD firstItemD)
		{
			FamilyType defaultFamType = fman.CurrentType;
			// The current type is checked first so that the common case needs no switch; wasFound
			// records a switch so that the original type can be restored at the end.
			bool type_exists = defaultFamType.Name.Equals(familyTypeName);

			bool wasFound = false;
			if (!type_exists)
			{
				FamilyTypeSet famtypes = fman.Types;
				foreach (FamilyType ft in famtypes)
				{
					if (!ft.Name.ToString().Trim().Equals(""))
					{
						//------------------------------------------------------------------
						if (ft.Name.Equals(familyTypeName))
						{
							//this type already exists
							try
							{
								// If making this type current throws, the error is ignored and the
								// search moves on to the next type.
								fman.CurrentType = ft;
								type_exists = true;
								wasFound = true;
								break;
							}
							catch { }
						}
					}
				}
			}
			if (type_exists)
			{
				string pname = "Content_filter";
				FamilyParameter fparameter = fman.get_Parameter(pname);
				if (fparameter != null)
				{
					string filter_string;
					filter_string = settings.GetContent_filterString(itemFilter);
					foreach (Data.AlgoliaClassItemGroup itemGroup in itemGroupList)
					{
						// Example: a settings string "S" with group codes "A" and "B" gives
						// "SA_B;".
						filter_string = filter_string + itemGroup.code;
						if (itemGroup != itemGroupList.Last())
						{
							filter_string += "_";
						}
					}
					filter_string += ";";

					fman.Set(fparameter, filter_string);
				}

				//set template value = filename
				pname = "Content_template";
				fparameter = fman.get_Parameter(pname);
				if (fparameter != null)
				{
					fman.Set(fparameter, templateName);
				}

				string etim_conn_list = "";
				// itemGroupList must hold at least one group, because First is called on it here.
				Data.AlgoliaClassItemGroupMainA firstGroupMainA = AlgoliaDataSource.LoadItemGroupMainA(itemGroupList.First().distinctID);
				pname = "Content_etim_connection";
				fparameter = fman.get_Parameter(pname);
				if (fparameter != null && firstGroupMainA != null)
				{
					//get name of connection from register

					for (int i = 1; i <= firstGroupMainA.numberOfConnections; i++)
					{
						string connCodeTemplate;
						if (firstItemD.FindConnectionCode(i.ToString(), false, templateKey, out connCodeTemplate))
						{
							connCodeTemplate = connCodeTemplate.ToUpper();
						}
						// A code is upper-cased only when FindConnectionCode reports it as found;
						// otherwise its out value is appended as returned.
						etim_conn_list = etim_conn_list + connCodeTemplate;
						if (i < firstGroupMainA.numberOfConnections)
						{
							// A semicolon goes between entries but not after the last, so three
							// connections give "C1;C2;C3".
							etim_conn_list = etim_conn_list + ";";
						}
					}
					fman.Set(fparameter, etim_conn_list);
				}
				pname = "Content_etim_contour";
				fparameter = fman.get_Parameter(pname);
				if (fparameter != null && firstGroupMainA != null)
				{
					//get name of contour from register
					string etim_cont_list = "";
					// Builds the contour list in the same way, one entry per connection of the
					// first group.
					for (int i = 1; i <= firstGroupMainA.numberOfConnections; i++)
					{
						string contCodeTemplate;
						if (firstItemD.FindContourCode(i.ToString(), templateKey, out contCodeTemplate))
						{
							contCodeTemplate = contCodeTemplate.ToUpper();
						}
						etim_cont_list = etim_cont_list + contCodeTemplate;
						if (i < firstGroupMainA.numberOfConnections)
						{
							etim_cont_list = etim_cont_list + ";";
						}
					}
					fman.Set(fparameter, etim_cont_list);
				}

				pname = "Content_addin_version";
				fparameter = fman.get_Parameter(pname);
				if (fparameter != null)
				{
					fman.Set(fparameter, GlobalClass.MyGlobals.PluginVersion);
				}

				pname = "Environmental Product Declaration";
				fparameter = fman.get_Parameter(pname);
				
				// The URL is written only when the downloads data holds a non-empty entry under
				// the parameter's name.
				if (fparameter != null && firstGroupMainA != null && firstGroupMainA.FindDownloadsData(pname, out string epdURL) && !epdURL.Equals(""))
				{
					fman.Set(fparameter, epdURL);
				}

				// Restores the type that was current when the method started, so the caller's
				// FamilyManager state is unchanged.
				if (wasFound) fman.CurrentType = defaultFamType;
			}
			return type_exists;
		}

		/// <summary>
		/// Parses a space-separated defaults string such as "ND1_100 ND2_100 Angle_90" and writes
		/// each value into the matching parameter of the named family type. Angles go in as
		/// radians, and nominal sizes go in after conversion to internal units.
		/// </summary>
		public bool SetTypeDefaultDimensions(FamilyManager fman, string familyTypeName, string defaultDiams, bool init, bool NDInMM)
		{
			FamilyType defaultFamType = fman.CurrentType;
			bool type_exists = defaultFamType.Name.Equals(familyTypeName);

			bool wasFound = false;
			if (!type_exists)
			{
				FamilyTypeSet famtypes = fman.Types;
				foreach (FamilyType ft in famtypes)
				{
					if (!ft.Name.ToString().Trim().Equals(""))
					{
						//------------------------------------------------------------------
						if (ft.Name.Equals(familyTypeName))
						{
							//this type already exists
							try
							{
								fman.CurrentType = ft;
								type_exists = true;
								wasFound = true;
								break;
							}
							catch { }
						}
					}
				}
			}
			if (type_exists)
			{
				// Only the outer spaces are trimmed; double spaces inside the string produce empty
				// parts, and these match no prefix and are skipped.
				defaultDiams = defaultDiams.Trim(' ');
				//ND1_100 ND2_100 Angle_90
				string[] parts = defaultDiams.Split(' ');

				foreach (string part in parts)
				{
					//default
					string pname = "";
					// Each token prefix maps to a family parameter: ND1 to ND4 to DN1 to DN4, and
					// Angle to Bend_angle.
					if (part.StartsWith("ND1"))
					{
						pname = "DN1";
					}
					else if (part.StartsWith("ND2"))
					{
						pname = "DN2";
					}
					else if (part.StartsWith("ND3"))
					{
						pname = "DN3";
					}
					else if (part.StartsWith("ND4"))
					{
						pname = "DN4";
					}
					else if (part.StartsWith("Angle"))
					{
						pname = "Bend_angle";
					}
					if (!pname.Equals(""))
					{
						// The value is the text after the first underscore, so "ND1_100" gives
						// "100".
						string value = part.Substring(part.IndexOf("_") + 1, part.Length - part.IndexOf("_") - 1);
						// If parsing fails, dvalue is left at 0, which passes the NaN and infinity
						// check below and is written.
						double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double dvalue);
						if (!double.IsNaN(dvalue) && !double.IsInfinity(dvalue))
						{
							FamilyParameter fparameter = fman.get_Parameter(pname);
							if (fparameter != null)
							{
								// Parameters driven by a formula are left unchanged, since their
								// values come from the formula.
								if (fparameter.Formula == null || fparameter.Formula.Equals(""))
								{
									if (pname.Equals("Bend_angle"))
									{
										try
										{
											// Degrees become radians: 90 gives π/2, about 1.5708.
											fman.Set(fparameter, (Math.PI / 180) * dvalue);
										}
										catch { }
									}
									else
									{
										try
										{
											// Lengths are divided by a metric or inch factor to
											// reach the value stored in the document.
											double factorToDivideWith = RevitHelperUnits.FeettoMMFact;
											if (!GlobalClass.MyGlobals.rvt_Metric)
											{
												if (NDInMM)
												{//to use nominal values in inch from alphanumeric instead decimal values in inch
													// With NDInMM on in a non-metric document, the raw
													// text is converted to an inch nominal by
													// NominalMMtoInchDouble instead of using the parsed
													// number.
													dvalue = RevitHelperUnits.NominalMMtoInchDouble(value);
												}
												factorToDivideWith = RevitHelperUnits.FeettoInchFact;
											}
											// With init on, each matching non-formula size
											// parameter is set to zero rather than to its default.
											if (init) dvalue = 0.0;
											fman.Set(fparameter, dvalue / factorToDivideWith);
										}
										catch { }
									}
								}
							}
						}
					}
				}
			}
			// Restores the type that was current before, when the method had switched to another
			// one.
			if (wasFound) fman.CurrentType = defaultFamType;
			return type_exists;
		}

		/// <summary>
		/// Sets DN1 of the named family type to the given value, then restores the previous current
		/// type.
		/// </summary>
		public bool SetTypeDefaultCouplingFlangeDimensions(
			FamilyManager fman, string familyTypeName, double DN1)
		{
			FamilyType defaultFamType = fman.CurrentType;
			bool type_exists = defaultFamType.Name.Equals(familyTypeName);

			bool wasFound = false;
			if (!type_exists)
			{
				FamilyTypeSet famtypes = fman.Types;
				foreach (FamilyType ft in famtypes)
				{
					if (!ft.Name.ToString().Trim().Equals(""))
					{
						//------------------------------------------------------------------
						if (ft.Name.Equals(familyTypeName))
						{
							//this type already exists
							try
							{
								fman.CurrentType = ft;
								type_exists = true;
								wasFound = true;
								break;
							}
							catch { }
						}
					}
				}
			}
			if (type_exists)
			{
				//default
				string pname = "DN1";
				FamilyParameter fparameter = fman.get_Parameter(pname);
				if (fparameter != null)
				{
					if (fparameter.Formula == null || fparameter.Formula.Equals(""))
					{
						try
						{
							// The value is written as given, with no unit conversion here.
							fman.Set(fparameter, DN1);
						}
						catch { }
					}
				}
			}
			if (wasFound) fman.CurrentType = defaultFamType;
			return type_exists;
		}

		/// <summary>
		/// For a pipe fitting or pipe accessory instance that is not a valve, gets the type's CSV
		/// rows for the item code and applies the first row as instance dimensions. Valves, other
		/// categories and null input return false.
		/// </summary>
		public bool SetTypeDefaultDimensionsToFamilyInstance(Document doc, FamilyInstance elem, bool valve, string itemCode)
		{
			Boolean success = false;

			List<string> partoftypename = new List<string>();
			if (elem != null && elem.Category != null)
			{
				// Category ids are compared with ids built from the two built-in categories.
				if (elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting) || elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeAccessory))
				{
					FamilySymbol ft1 = elem.Symbol;
					if (ft1 != null)
					{
						if (!valve)
						{
							success = GetTypeCSV(doc, ft1, itemCode, out partoftypename, out bool temp);
							if (success)
							{
								if (partoftypename != null && partoftypename.Count > 0)
								{
									// Only the first entry is used as the defaults string for
									// SetFittingInstanceDimensions.
									string defaultDiams = partoftypename.First();
									//Always needed to get the default dimensions
									success = SetFittingInstanceDimensions(elem, defaultDiams);
								}
							}
						}
					}
				}
			}
			return success;
		}

		/// <summary>
		/// Applies the same token format as SetTypeDefaultDimensions, but to the instance's own
		/// parameters. Read-only parameters are skipped.
		/// </summary>
		public bool SetFittingInstanceDimensions(FamilyInstance famInst, string defaultDiams)
		{
			bool found = false;
			defaultDiams = defaultDiams.Trim(' ');
			//ND1_100 ND2_100 Angle_90
			string[] parts = defaultDiams.Split(' ');

			foreach (string part in parts)
			{
				string pname = "";
				if (part.StartsWith("ND1"))
				{
					pname = "DN1";
				}
				else if (part.StartsWith("ND2"))
				{
					pname = "DN2";
				}
				else if (part.StartsWith("ND3"))
				{
					pname = "DN3";
				}
				else if (part.StartsWith("ND4"))
				{
					pname = "DN4";
				}
				else if (part.StartsWith("Angle"))
				{
					pname = "Bend_angle";
				}
				if (!pname.Equals(""))
				{
					string value = part.Substring(part.IndexOf("_") + 1, part.Length - part.IndexOf("_") - 1);
					double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double dvalue);
					if (!double.IsNaN(dvalue) && !double.IsInfinity(dvalue))
					{
						Autodesk.Revit.DB.Parameter parinst = famInst.LookupParameter(pname);
						if (parinst != null && !parinst.IsReadOnly)
						{
							if (pname.Equals("Bend_angle"))
							{
								try
								{
									parinst.Set((Math.PI / 180) * dvalue);
									found = true;
								}
								catch { }
							}
							else
							{
								try
								{
									double factorToDivideWith = RevitHelperUnits.FeettoMMFact;
									if (!GlobalClass.MyGlobals.rvt_Metric)
									{
										// Unlike the type-level version, a non-metric document
										// here always takes the inch nominal from the raw text.
										dvalue = RevitHelperUnits.NominalMMtoInchDouble(value);
										factorToDivideWith = RevitHelperUnits.FeettoInchFact;
									}
									parinst.Set(dvalue / factorToDivideWith);
									found = true;
								}
								catch { }
							}
						}
					}
				}
			}
			// True if at least one parameter was set without an exception.
			return found;
		}

		/// <summary>
		/// Sets each family parameter's description from the template's CSV header and ETIM codes,
		/// as "description (code)" or just "(code)" when no description is found.
		/// </summary>
		public bool UpdateParameterDesc(
			FamilyManager fman, string templateKey
			)
		{
			_ = fman.Parameters;

			string csvheaders = GetCSVHeader(templateKey);
			List<Data.RALRETIAClassTemplate.CSVInfoStruct> retrieved_csvinfo = GetCSVInfo(templateKey);
			// Columns are matched to the CSV info list by position, so that list needs at least as
			// many entries as the header has columns.
			string[] parts = csvheaders.Split(',');

			// Header names that differ from the family parameter names are translated here,
			// ignoring case, e.g. "do1" becomes "d1".
			Dictionary<string, string> parameternames = new(StringComparer.InvariantCultureIgnoreCase) {
				{ "do1", "d1" },
				{ "do2", "d2" },
				{ "do3", "d3" },
				{ "do4", "d4" },
				{ "CV1", "EV_Connector1" },
				{ "CV2", "EV_Connector2" },
				{ "CV3", "EV_Connector3" },
				{ "CV4", "EV_Connector4" },
				{ "Bend Angle", "Bend_angle" },
			};
			int i = 1;
			foreach (string part in parts)
			{
				string pname = part.Trim(' ');
				// A type marker after '#' is cut off together with trailing underscores, so
				// "do1_#length" becomes "do1"; a '#' at position 0 is left in place.
				int pos = pname.IndexOf("#");
				if (pos > 0)
				{
					pname = pname.Substring(0).Substring(0, pos);
					pname = pname.TrimEnd("_".ToCharArray());
				}
				Data.RALRETIAClassTemplate.CSVInfoStruct csvinfo = retrieved_csvinfo[i - 1];
				if (!csvinfo.ETIMMCCode.Equals("") || !csvinfo.ETIMCode.Equals(""))
				{
					if (!parameternames.TryGetValue(pname, out string pnameraw))
					{
						pnameraw = pname;
					}
					FamilyParameter fparameter = fman.get_Parameter(pnameraw);
					if (fparameter != null)
					{
						string desc = "";
						string code = "";
						// The MC code is preferred; the plain ETIM code is used when there is no
						// MC code or when the MC code has no description.
						if (!csvinfo.ETIMMCCode.Equals(""))
						{
							code = csvinfo.ETIMMCCode;
							desc = Data.RALRETIAClassEtimDesc.GetEtimDesc(code);
						}
						if (desc.Equals("") && !csvinfo.ETIMCode.Equals(""))
						{
							code = csvinfo.ETIMCode;
							desc = Data.RALRETIAClassEtimDesc.GetEtimDesc(code);
						}
						if (!desc.Equals(""))
						{
							desc = desc + " ";
						}
						// Example: description "Diameter" with code "C1" gives "Diameter (C1)".
						desc = desc + "(" + code + ")";
						fman.SetDescription(fparameter, desc);
					}
				}
				i++;
			}
			// Always returns true, even when no description was set.
			return true;
		}

		/// <summary>
		/// When the family has item_Size, removes item_Weight and item_Dimensions and then loads
		/// the shared parameter file chosen by the compliance settings. Returns whether this was
		/// done.
		/// </summary>
		public bool AddIdentityParameters(Document doc)
		{
			FamilyManager fman = doc.FamilyManager;
			bool completed = false;

			// Families without item_Size are left unchanged and the method returns false.
			if (fman.get_Parameter("item_Size") != null)
			{
				FamilyParameter fparameter = fman.get_Parameter("item_Weight");
				if (fparameter != null)
				{
					fman.RemoveParameter(fparameter);
				}
				fparameter = fman.get_Parameter("item_Dimensions");
				if (fparameter != null)
				{
					fman.RemoveParameter(fparameter);
				}
				Dictionary<string, string> parameternames = new(StringComparer.InvariantCultureIgnoreCase)
				{
				{ "item_Weight", "PIPEMASS_I"}, //undefined
				{ "item_Dimensions", "TEXT_I"}//undefined
				};

				// The dictionary has two entries, so this loop always sets completed to true once
				// the item_Size branch runs.
				foreach (KeyValuePair<string, string> param in parameternames)
				{
					completed = true;
				}
			}
			if (completed)
			{
				// Files are chosen in this order: NLRS, then BERS with an nl-BE assortment, then
				// NBS/COBie, then the default; BERS with any other assortment falls through to the
				// later checks.
				if (GlobalClass.MyGlobals.MyUserSettings.NLRScompliant)
				{
					string filePath = "LANDELIA_SharedParameter_NLRS.txt";
					AddSharedParameters(doc, filePath);
				}
				else if (GlobalClass.MyGlobals.MyUserSettings.BERScompliant && GlobalClass.MyGlobals.MyUserSettings.AssortmentIsEU_nlBE())
				{
					string filePath = "LANDELIA_SharedParameter_BERSnl.txt";
					AddSharedParameters(doc, filePath);
				}
				else if (GlobalClass.MyGlobals.MyUserSettings.NBSCobiecompliant)
				{
					string filePath = "LANDELIA_SharedParameter_NBSCobie.txt";
					AddSharedParameters(doc, filePath);
				}
				else
				{
					string filePath = "LANDELIA_SharedParameter.txt";
					AddSharedParameters(doc, filePath);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Gives item_Weight and item_Dimensions formulas derived from the item_Size formula, so
		/// all three read from the same lookup table but from different columns. Always returns
		/// true.
		/// </summary>
		public bool SetIdentityParameters(Document doc)
		{
			bool complete = true;
			FamilyManager fman = doc.FamilyManager;
			Dictionary<string, string> parameternames = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
				{
				{ "item_Weight", "Weight"},
				{ "item_Dimensions", "Dimensions"}
				};

			FamilyParameter fpsize = fman.get_Parameter("item_Size");
			// Nothing happens unless item_Size exists and has a formula to copy.
			if (fpsize != null && fpsize.Formula != null)
			{
				string size_param_formula = fpsize.Formula;
				foreach (KeyValuePair<string, string> param in parameternames)
				{
					FamilyParameter fparameter = fman.get_Parameter(param.Key);
					if (fparameter != null && fparameter.CanAssignFormula)
					{
						string newformula = size_param_formula;
						// Only the column argument is swapped, e.g. size_lookup(T, "Size", "NA",
						// DN1) becomes size_lookup(T, "Weight", "NA", DN1).
						newformula = newformula.Replace("Size\",", param.Value + "\",");
						if (param.Key.Equals("item_Weight"))
						{
							// For weight the "NA" default becomes 0.0, giving size_lookup(T,
							// "Weight", 0.0, DN1).
							newformula = newformula.Replace("\"NA\"", "0.0");
							//eigenlijk moet het goed werken met strings - maar dat werkt dan wel in de familys
							//gewicht wordt dan wel weer genegeerd
						}
						// A formula that Revit rejects is ignored, and the parameter keeps its
						// previous formula.
						try
						{
							fman.SetFormula(fparameter, newformula);
						}
						catch
						{

						}
					}
				}
			}
			return complete;
		}
	}
}
