/*
 * Builds, finds, clones and reloads Revit families for catalogue item groups. LoadfamilyFromForm
 * maps a flag to a FamilyCreateMode. LoadfamilyFromFormInternal fetches the item group, aligns
 * settings.BrandserieKey with it and drives ExportBrandConnList, running it twice when creating:
 * once to count, once for real behind a progress bar. For one group list, CreateFamily writes a
 * size-table CSV and CreateRevitFamily edits an existing family or a template copy, saves it to
 * the temp folder and loads it back inside a transaction group. CloneRevitFamily uses the same
 * edit, save and reload path, and the myProgressBar field is shared with CreateFamily while it is
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using CalvoMex.GlobalClass;
using CalvoMex.WPF;
using CalvoMex.Data;
using static CalvoMex.Data.AlgoliaDataConnect;
using System.Windows.Interop;
using static CalvoMex.Data.RALRETIAClassItemFilter;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI.Events;
using System.Runtime.InteropServices;
using System.Xml.XPath;

using Autodesk.Revit.Creation;
using Document = Autodesk.Revit.DB.Document;

namespace CalvoMex.BLogic
{
	public partial class RevitImport
	{
		/// <summary>
		/// Returns true only when the item group is found, its brandseries maps to a key, the
		/// export for the mode succeeds and GetCompatibleSymbolFromList picks a symbol from the
		/// exported list. A mode other than the three handled leaves result false.
		/// diamAngleCombinations is filled only in CreateFamily and FamilyDiameters modes;
		/// FamilyExists discards them.
		/// </summary>
		public bool LoadfamilyFromFormInternal(CatalogusSettings settings, out FamilySymbol sym, FamilyCreateMode mode, out List<string> diamAngleCombinations)
		{
			bool result = false;
			List<FamilySymbol> symList = new List<FamilySymbol>();
			sym = null;
			diamAngleCombinations = new List<string>();
			string folder = "catalogue";
            // The object ID is passed as stored in settings, with no prefix added, unlike
            // ExportSingleItemGroup, which wraps it as "ig:<id>:main".
            AlgoliaClassItemGroup algoliaItemGroup = AlgoliaDb.GetAlgoliaItemGroup(settings.selectedItemGroupObjectID);
            if (algoliaItemGroup != null)
			{
                List<AlgoliaClassItemGroup> itemGroupList = new List<AlgoliaClassItemGroup>();
                itemGroupList.Add(algoliaItemGroup);

                string newBrandserieKey;
				if (RALRETIAClassBrandSeries.AlgoliaBrandSerieToBrandSerieKey(algoliaItemGroup.brandseries, out newBrandserieKey))
				{
					// The caller's settings object is changed in place. CreateFamilyName and
					// ExportItemGroupList read settings.BrandserieKey, so names and dictionary
					// keys follow the group's own series.
					if (!settings.BrandserieKey.Equals(newBrandserieKey))
					{
						settings.BrandserieKey = newBrandserieKey;
					}

					// Built after the key update so the filter sees the corrected brand series.
					RALRETIAClassItemFilter itemFilter = new RALRETIAClassItemFilter(settings);
					Dictionary<string, string> minDiamDict = new Dictionary<string, string>();
					Dictionary<string, string> maxDiamDict = new Dictionary<string, string>();
					List<string> minDiamList = new List<string>();
					List<string> maxDiamList = new List<string>();
                    int count = 0;
                    if (mode == FamilyCreateMode.CreateFamily)
                    {
                        List<string> diamAngleCombinationsCounted;
                        //Count the number of families to create
                        result = ExportBrandConnList(settings, folder, itemFilter, itemGroupList, out symList, ref minDiamDict, ref maxDiamDict, out diamAngleCombinationsCounted, ref count, count, FamilyCreateMode.CountNumber);
                        // Starts at 1 so progress text reads "1/N" for the first family.
                        int index = 1;
                        //Now create the families and show the progress bar
                        myProgressBar = new MyProgressBar(GUIStrings.GetGUIString("catalogue_generating"), count);
                        myProgressBar.Show();
                        // The finally block closes the bar and clears the field even if the export
                        // throws, so CreateFamily never updates a closed bar.
                        try
                        {
                            result = ExportBrandConnList(settings, folder, itemFilter, itemGroupList, out symList, ref minDiamDict, ref maxDiamDict, out diamAngleCombinations, ref index, count, mode);
                        }
                        finally
                        {
                            myProgressBar.Close();
                            myProgressBar = null;
                        }
                    }
  					else if (mode == FamilyCreateMode.FamilyDiameters)
                    {
                        // No progress bar in this mode, so the total passed on stays 0.
                        int index = 1;
                        result = ExportBrandConnList(settings, folder, itemFilter, itemGroupList, out symList, ref minDiamDict, ref maxDiamDict, out diamAngleCombinations, ref index, count, mode);
                    }
                    else if (mode == FamilyCreateMode.FamilyExists)
                    {
                        List<string> diamAngleCombinationsDummy;
                        // count (still 0) is passed here both as the ref index and as the total.
                        result = ExportBrandConnList(settings, folder, itemFilter, itemGroupList, out symList, ref minDiamDict, ref maxDiamDict, out diamAngleCombinationsDummy, ref count, count, FamilyCreateMode.FamilyExists);
                    }
                }
			}

			if (result)
			{
				// Runs only on a successful export; sym stays null otherwise.
				result = GetCompatibleSymbolFromList(settings, symList, out sym);
			}

			return result;
		}
		/// <summary>
		/// create=true builds families; false only checks that they exist. For a
		/// Special_LANDELIA_User license, exceptions from the internal call propagate to the
		/// caller. For all other users, any exception is turned into a false return.
		/// </summary>
		public bool LoadfamilyFromForm(CatalogusSettings settings, out FamilySymbol sym, bool create)
		{
			FamilyCreateMode mode;
			if (create)
			{
				mode = FamilyCreateMode.CreateFamily;
			}
			else
			{
				mode = FamilyCreateMode.FamilyExists;
			}
			sym = null;
			if (MyGlobals.MyLicense.Special_LANDELIA_User)
			{
				return LoadfamilyFromFormInternal(settings, out sym, mode, out List<string> diamAngleCombinations);
			}
			else
			{
				try
				{
					return LoadfamilyFromFormInternal(settings, out sym, mode, out List<string> diamAngleCombinations);
				}
				catch (Exception ex)
				{
					string msg = ex.Message;
					return false;
				}
			}
		}
		/// <summary>
		/// Makes a type named familyTypeName the current type of famDoc's FamilyManager, then fills
		/// it. An existing type of that name is reused. Otherwise the template's default type, or a
		/// type named after the family, is renamed. Failing both, a new type is added. Each later
		/// step (defaults, size table, type parameters, default dimensions) runs only if the
		/// previous one succeeded. The method must run inside an open transaction on famDoc, as
		/// CreateRevitFamily does.
		/// </summary>
		public bool AddTypeToEditFamily(Document famDoc, string familyName, string familyTypeName, string templateTypeName, string tablePathName, List<AlgoliaClassItemGroup> itemGroupList, AlgoliaClassItem firstItem, CatalogusSettings settings, RALRETIAClassItemFilter itemFilter, string templateKey, string tableName, string templateName, string defaultDiams)
		{
			FamilyManager familyManager = famDoc.FamilyManager;

			// FmanFindTypeName sets the matched type as CurrentType as a side effect.
			// RenameCurrentType below relies on that.
			bool result = FmanFindTypeName(familyManager, familyTypeName);

			if (!result)
			{
				result = FmanFindTypeName(familyManager, templateTypeName);
				if (!result)
				{
					result = FmanFindTypeName(familyManager, familyName);
				}
				if (result)
				{
					familyManager.RenameCurrentType(familyTypeName);
				}
				else
				{
					familyManager.NewType(familyTypeName);
				}
				// NewType makes the added type current, so success is judged by CurrentType being
				// set.
				result = familyManager.CurrentType != null;
			}
			if (result)
			{
				AlgoliaClassItemMainD firstItemMainD = null;
				if (firstItem != null)
				{
					// With no firstItem, SetTypeDefaults receives null for both item arguments.
					firstItemMainD = AlgoliaDataSource.LoadItemMainD(firstItem.distinctID);
				}
				result = SetTypeDefaults(familyManager, familyTypeName, defaultDiams, settings, itemFilter, templateName, templateKey, itemGroupList, firstItem, firstItemMainD);
				// An empty tableName skips the size-table import entirely.
				if (result && !tableName.Equals(""))
				{
					// tablePathName is tablePath plus tableName, joined in CreateRevitFamily, and
					// points at the CSV written by CreateCSV.
					FamilySizeTableManager tableMgr = FamilySizeTableManager.GetFamilySizeTableManager(famDoc, famDoc.OwnerFamily.Id);
					FamilySizeTableErrorInfo tableErrInfo = new FamilySizeTableErrorInfo();
					result = tableMgr.ImportSizeTable(famDoc, tablePathName, tableErrInfo);
				}
				if (result)
				{
					// The returned result comes from SetTypeDefaultDimensions, applied after the
					// type parameters.
					SetTypeParametersFman(famDoc, familyManager, itemGroupList, firstItem, tableName, templateKey);
					result = SetTypeDefaultDimensions(familyManager, familyTypeName, defaultDiams, false, true);
				}
			}
			return result;
		}
		/// <summary>
		/// Builds the family and type names, then either only looks up the symbol (FamilyExists) or
		/// edits the family, saves it to the temp folder and reloads it into the project. All steps
		/// run inside one TransactionGroup. On success it is assimilated into a single undo entry;
		/// on failure or any exception it is rolled back and false is returned.
		/// </summary>
		public bool CreateRevitFamily(List<AlgoliaClassItemGroup> itemGroupList, AlgoliaClassItem item, AlgoliaClassItem firstItem, CatalogusSettings settings, RALRETIAClassItemFilter itemFilter, string templateKey, string tablePath, string tableName, string templateName, string defaultDiams, out FamilySymbol sym, FamilyCreateMode mode)
		{
			bool result = false;
			sym = null;
			using (TransactionGroup transactionGroup = new TransactionGroup(MyGlobals.rvt_Document))
			{
				transactionGroup.Start("create a family");
				try
				{
					Document doc = MyGlobals.rvt_Document;
					string tablePathName = Path.Combine(tablePath, tableName);
					string familyName = CreateFamilyName(settings.selectedProductGroup, settings.selectedApplication, settings.selectedApproval, templateKey, settings.BrandserieKey, itemFilter, itemGroupList);
					string familyTypeName = CreateFamilyTypeName(settings.selectedProductGroup, templateKey, itemFilter, itemGroupList, item);
					string templateFileName = Path.Combine(MyGlobals.MyAssemblyResourcesPath, "Templates", templateName + ".rfa");

					// Uses the same temp path that EditRevitFamilyFromTemplate copies the template
					// to, so a leftover file from an earlier run is removed first. Delete failures
					// are ignored.
					string tmpFile = Path.Combine(new string[]
					{
					Path.Combine(MyGlobals.MyTempPath, familyName + ".rfa"),
					});
					try
					{
						if (File.Exists(tmpFile))
						{
							File.Delete(tmpFile);
						}
					}
					catch
					{
					}
					string templateTypeName;

					// Only the out value is used further on, as the fallback type name that
					// AddTypeToEditFamily renames.
					result = RALRETIAClassTemplate.GetDefaultTypeName(templateKey, out templateTypeName);

					Family family = FindFamily(doc, familyName);

					// Passed to AddFamilyParameters so it can tell a fresh template copy from an
					// existing family.
					bool isNewFamily = family == null;
					if (family != null)
					{
						// The symbol found here is what FamilyExists mode returns and what
						// AddFamilyParameters receives.
						sym = FindSymbol(doc, family, familyTypeName);
					}

					if (mode == FamilyCreateMode.FamilyExists)
					{
						//no need for editing a family to see if it excists
						result = sym != null;
					}
					else
					{
						Document famDoc = null;
						// Stays false when the family exists but is not editable, which ends in a
						// rollback.
						result = false;
						if (family == null)
						{
							result = EditRevitFamilyFromTemplate(doc, templateFileName, familyName, out famDoc);
						}
						else if (family.IsEditable)
						{
							try
							{
								// An exception leaves famDoc null, so result becomes false below.
								famDoc = doc.EditFamily(family);
							}
							catch (Exception ex)
							{
								string msg = ex.Message;
							}
							result = famDoc != null;
						}

						if (result)
						{
							// The edits run in the family document's own transaction. A rollback
							// leaves famDoc unchanged, and it is then closed without saving.
							using (Transaction transaction2 = new Transaction(famDoc))
							{
								transaction2.Start("Load Family2");

								FamilyManager fman = famDoc.FamilyManager;

								// create new family types and set default values
								result = AddFamilyParameters(famDoc, isNewFamily, templateKey, settings,  sym);
								

								// The && means the type is added only when the parameters were
								// added.
								result = result && AddTypeToEditFamily(famDoc, familyName, familyTypeName, templateTypeName, tablePathName, itemGroupList, firstItem, settings, itemFilter, templateKey, tableName, templateName, defaultDiams);

								if (result)
								{
									transaction2.Commit();
								}
								else
								{
									transaction2.RollBack();
								}
							}
						}
						// For a new family the temp file is the document that is open right now.
						// It and the numbered backup "<family>.0001.rfa" are removed before SaveAs
						// writes to the same name.
						if (result && famDoc != null)
						{
							try
							{
								tmpFile = System.IO.Path.Combine(new string[] { System.IO.Path.Combine( MyGlobals.MyTempPath, familyName + ".rfa"),});
                                if (System.IO.File.Exists(tmpFile))
                                {
                                    File.Delete(tmpFile);
                                }
                                string temp1File = System.IO.Path.Combine(new string[] { System.IO.Path.Combine(MyGlobals.MyTempPath, familyName + ".0001.rfa"), });
                                if (System.IO.File.Exists(temp1File))
                                {
                                    File.Delete(temp1File);
                                }
                            }
                            catch
							{
							}
							SaveAsOptions saveAsOptions = new SaveAsOptions();
							// Overwriting covers the case where the delete above failed silently.
							saveAsOptions.OverwriteExistingFile = true;

							famDoc.SaveAs(tmpFile, saveAsOptions);
							// Passing false closes without saving again; the saved file on disk is
							// what gets loaded.
							famDoc.Close(false);

							using (Transaction transaction = new Transaction(doc, "reload family."))
							{
								transaction.Start();
								result = LoadRevitFamilyFile(doc, tmpFile, out family);
								// The temp file is deleted whether or not the load succeeded.
								File.Delete(tmpFile);
								if (result)
								{
									// Looked up again on the reloaded family because the earlier
									// sym came from before the new type was added.
									sym = FindSymbol(doc, family, familyTypeName);
									transaction.Commit();
								}
								else
								{
									transaction.RollBack();
								}
							}
						}
						else if (famDoc != null)
						{
							// The failure path discards the family document's edits.
							famDoc.Close(false);
						}
					}
				}
				catch (Exception) { result = false; }
				if (result)
				{
					transactionGroup.Assimilate();
				}
				else
				{
					transactionGroup.RollBack();
				}
				return result;
			}
		}
		/// <summary>
		/// Makes a union or flange variant of a multiport family. It sets the family's
		/// OLET_CATEGORY_PARAM to the RTJ union or body value and replaces the multiport category
		/// text in each type's TYPE_DESCRIPTION. It then saves under a name with the category text
		/// replaced and loads that file into the project. Any failure or exception rolls the whole
		/// transaction group back and returns false.
		/// </summary>
		public bool CloneRevitFamily(string familyName, bool union)
		{
			string newCategory;
			if (union)
			{
				newCategory = GUIStrings.GetGUIString("revit_category_union");
			}
			else
			{
				newCategory = GUIStrings.GetGUIString("revit_category_flange");
			}
			bool result = false;
			using (TransactionGroup transactionGroup = new TransactionGroup(MyGlobals.rvt_Document))
			{
				transactionGroup.Start("create a family");
				try
				{
					Document doc = MyGlobals.rvt_Document;
					string currentCategory = GUIStrings.GetGUIString("revit_category_multiport");

                    // Plain text replacement: with multiport text M and union text U, "A M B"
                    // becomes "A U B". If familyName does not contain M, the new name equals the
                    // old one.
                    string newfamilyName = familyName.Replace(currentCategory, newCategory);

					Family family = FindFamily(doc, familyName);

					if (family != null)
					{
						Document famDoc = null;
						result = false;
						if (family.IsEditable)
						{
							try
							{
								famDoc = doc.EditFamily(family);
							}
							catch (Exception ex)
							{
								string msg = ex.Message;
							}
							result = famDoc != null;
						}
 						if (result)
						{
							using (Transaction transaction2 = new Transaction(famDoc))
							{
								transaction2.Start("Load Family2");

                                Parameter olet_category_param = famDoc.OwnerFamily.get_Parameter(BuiltInParameter.OLET_CATEGORY_PARAM);

								// A family without this parameter fails the clone and the
								// transaction is rolled back.
								result = olet_category_param != null;
								if (olet_category_param != null) 
								{
                                    try
                                    {
										if (union)
										{
                                            olet_category_param.Set((int)ConnectorFamily_properties.olet_category_RTJ_union);
                                        }
										else
										{
                                            olet_category_param.Set((int)ConnectorFamily_properties.olet_category_RTJ_body);
                                        }
									}
									catch 
									{ 
										// The per-type loop below still runs, but the false result
										// means the transaction is rolled back.
										result = false; 
									}

									FamilyManager fman = famDoc.FamilyManager;
                                    FamilyTypeSet allTypes = fman.Types;
									// Each type is made current in turn so its own description can
									// be read and set. Types whose description is null are left as
									// they are.
									foreach (FamilyType currType in allTypes)
									{
                                        try
                                        {
											fman.CurrentType = currType;
											// The editable FamilyParameter for the built-in type
											// description is obtained through
											// GetEditableBuiltInParameter.
											FamilyParameter editableCurrentParam = GetEditableBuiltInParameter(fman, BuiltInParameter.TYPE_DESCRIPTION);
                                            string newType_Description = currType.AsString(editableCurrentParam);

											if(newType_Description != null)
											{
												newType_Description = newType_Description.Replace(currentCategory, newCategory);
												fman.Set(editableCurrentParam, newType_Description);
											}

										}
										catch
										{
											result = false;
										}
									}
								}

								if (result)
								{
									transaction2.Commit();
								}
								else
								{
									transaction2.RollBack();
								}
							}
						}
						if (result && famDoc != null)
						{
							string tmpFile="";
							try
							{
								// Named after newfamilyName, so the saved file and the family
								// loaded from it carry the new category text.
								tmpFile = System.IO.Path.Combine(new string[] { System.IO.Path.Combine(MyGlobals.MyTempPath, newfamilyName + ".rfa"), });
								if (System.IO.File.Exists(tmpFile))
								{
									File.Delete(tmpFile);
								}
								string temp1File = System.IO.Path.Combine(new string[] { System.IO.Path.Combine(MyGlobals.MyTempPath, newfamilyName + ".0001.rfa"), });
								if (System.IO.File.Exists(temp1File))
								{
									File.Delete(temp1File);
								}
							}
							catch
							{
							}
							SaveAsOptions saveAsOptions = new SaveAsOptions();
							saveAsOptions.OverwriteExistingFile = true;

							famDoc.SaveAs(tmpFile, saveAsOptions);
							famDoc.Close(false);

							using (Transaction transaction = new Transaction(doc, "reload family."))
							{
								transaction.Start();
								// Only success matters here; no symbol is looked up for the clone.
								result = LoadRevitFamilyFile(doc, tmpFile, out family);
								File.Delete(tmpFile);
								if (result)
								{
									transaction.Commit();
								}
								else
								{
									transaction.RollBack();
								}
							}
						}
						else if (famDoc != null)
						{
							famDoc.Close(false);
						}
					}
				}
				catch (Exception) { result = false; }
				if (result)
				{
					transactionGroup.Assimilate();
				}
				else
				{
					transactionGroup.RollBack();
				}
				return result;
			}
		}
		/// <summary>
		/// Uses the same name builders as CreateRevitFamily but never edits anything. It returns
		/// true only when a family with that name exists and has a type whose name matches
		/// familyTypeName, ignoring case. If several types match, the last one wins.
		/// </summary>
		public bool ExistsRevitFamily(List<AlgoliaClassItemGroup> itemGroupList, AlgoliaClassItem item, CatalogusSettings settings, RALRETIAClassItemFilter itemFilter, string templateKey, out FamilySymbol sym)
		{
			bool result = false;
			sym = null;

			Document doc = MyGlobals.rvt_Document;
			string familyName = CreateFamilyName(settings.selectedProductGroup, settings.selectedApplication, settings.selectedApproval, templateKey, settings.BrandserieKey, itemFilter, itemGroupList);
			string familyTypeName = CreateFamilyTypeName(settings.selectedProductGroup, templateKey, itemFilter, itemGroupList, item);

			Family family = FindFamily(doc, familyName);

			result = family != null;
			if (result)
			{
                foreach (ElementId symId in family.GetFamilySymbolIds())
                {
                    ElementType currentType = (doc.GetElement(symId) as ElementType);
                    if (currentType.Name.Equals(familyTypeName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        sym = currentType as FamilySymbol;
                    }
                }
                //the family was loaded by Revit, fetch the symbol
                result = sym != null;
			}

			return result;
		}
		/// <summary>
		/// Runs the requested mode once per selected item-group item, using the first group's
		/// export check and template. Without a usable selection, one pass is made with an empty
		/// item code. The out values (sym, min/max diameters, combinations) come from the last
		/// pass. Once result turns false, later passes skip their work, and sym is cleared at the
		/// end.
		/// </summary>
		public bool CreateFamily(CatalogusSettings settings, CSVCreateMode CSVMode, RALRETIAClassItemFilter itemFilter, string templateKey, List<AlgoliaClassItemGroup> itemGroupList, bool nominalUseOuter, bool nominalUseOuterDN, out FamilySymbol sym, out string minDiam, out string maxDiam, out List<string> diamAngleCombinations, int index, int totlnumb, FamilyCreateMode mode)
		{
			minDiam = "";
			maxDiam = "";
			diamAngleCombinations = new List<string>();
			sym = null;

            AlgoliaClassItemGroup itemGroup = null;
            // First() throws on an empty list. ExportItemGroupList calls this only after checking
            // that Count > 0.
            itemGroup = itemGroupList.First();

            bool result = itemGroup != null;

            if (result)
			{
                //only continue when the item group can be exported to Revit
                result = AlgoliaDb.CanExportToRevit(itemGroup, out string error);

                if (result)
                {
                    List<string> itemGroupItems = new List<string>();
                    // Items are copied only when onlySelectedItemGroupItems is false.
                    if ((settings.selectedItemGroupItems != null) && !settings.onlySelectedItemGroupItems)
                    {
                        itemGroupItems = new List<string>(settings.selectedItemGroupItems);
                    }
                    if (itemGroupItems.Count == 0)
                    {
                        // The empty code yields a single pass that loads item "i:".
                        itemGroupItems.Add("");
                    }
                    foreach (var itemGroupItem in itemGroupItems)
                    {
                        string defaultDiams = "";
                        string tablePath = MyGlobals.MyTempPath; //any path will do

                        string templateName = "";
                        // The && makes every pass after a failure do nothing.
                        result = result && RALRETIAClassTemplate.GetTemplateName(templateKey, out templateName);

                        if (result)
                        {
                            //for EU & SE shorten item codes by removing " xxxx"
                            string itemGroupItemLoop = itemGroupItem;
                            if (MyGlobals.MyUserSettings.AssortmentIsEU_SE())
                            {
                                // For example, "12345 678" becomes "12345", which is then loaded
                                // as "i:12345".
                                string[] code = itemGroupItemLoop.Split(' ');
                                if (code.Count() > 1)
                                {
                                    itemGroupItemLoop = code[0];
                                }
                            }
                            AlgoliaClassItem item = AlgoliaDataSource.LoadItem("i:" + itemGroupItemLoop);


                            if (mode == FamilyCreateMode.CreateFamily)
                            {
                                // For example, index 3 and totlnumb 10 give "3/10 Creating family
                                // for", followed by each group's code and label.
                                string message = index.ToString() + "/" + totlnumb.ToString() + " Creating family for";
                                string logmessage = "";

                                string brandserieKey;
                                RALRETIAClassBrandSeries.AlgoliaBrandSerieToBrandSerieKey(itemGroupList.First().brandseries, out brandserieKey);

                                string brandserieDesc = RALRETIAClassBrandSeries.GetBrandSerieLangDesc(brandserieKey);
                                foreach (AlgoliaClassItemGroup groupInList in itemGroupList)
                                {
                                    logmessage = logmessage  + " " + groupInList.code + " " + groupInList.label;
                                    // The progress text is the brand series description, each
                                    // group code, then the template's Revit category if one is
                                    // found.
                                    brandserieDesc = brandserieDesc + " " + groupInList.code;
                                }

                                string catDescription;
                                if (RALRETIAClassTemplate.GetTemplateRevitCategory(templateKey, out catDescription)) {
                                    brandserieDesc = brandserieDesc + " " + catDescription;
                                }
                                StatusText.SetStatusText(message + logmessage);
                                result = true;
                                if (myProgressBar != null)
                                {
                                    // myProgressBar is set only during the second pass in
                                    // LoadfamilyFromFormInternal.
                                    myProgressBar.Update(index, brandserieDesc);
                                }
                            }

                            if (mode == FamilyCreateMode.FamilyExists)
                            {
                                result = ExistsRevitFamily(itemGroupList, item, settings, itemFilter, templateKey, out sym);
                            }
                            else if (mode == FamilyCreateMode.CreateFamily)
                            {
                                string tableName = CreateTableName(settings.selectedProductGroup, templateKey, itemFilter, itemGroupList, item);
                                // CreateCSV writes tableName in tablePath and returns the default
                                // diameters, the min/max diameters, the first item and the
                                // diameter/angle combinations used to build the family.
                                result = CreateCSV(mode, itemGroupList, item, settings, CSVMode, itemFilter, templateKey, templateName, nominalUseOuter, nominalUseOuterDN, tablePath, tableName, out defaultDiams, out minDiam, out maxDiam, out AlgoliaClassItem firstItem, out diamAngleCombinations);
                                if (result)
                                {
                                    result = CreateRevitFamily(itemGroupList, item, firstItem, settings, itemFilter, templateKey, tablePath, tableName, templateName, defaultDiams, out sym, mode);
                                    // Runs after CreateRevitFamily has imported the table, whether
                                    // or not the family was created.
                                    RenameCSV(tablePath, tableName);
                                }
                            }
                            else if (mode == FamilyCreateMode.FamilyDiameters)
                            {
                                string tableName = CreateTableName(settings.selectedProductGroup, templateKey, itemFilter, itemGroupList, item);
                                // Only the CSV and its diameter outputs are needed in this mode;
                                // no Revit family is touched.
                                result = CreateCSV(mode, itemGroupList, item, settings, CSVMode, itemFilter, templateKey, templateName, nominalUseOuter, nominalUseOuterDN, tablePath, tableName, out defaultDiams, out minDiam, out maxDiam, out AlgoliaClassItem dummy, out diamAngleCombinations);
                            }
                        }
                    }
                }
            }

            if (!result)
			{
				sym = null;
			}
            return result;
		}
		/// <summary>
		/// Picks FamilyExists or CreateFamily from the flag and runs CreateFamily once, as item 1
		/// of 1. Outer nominal diameters apply only when the user setting is on and the Revit
		/// document is metric; the DN variant also needs its own setting. On success the min and
		/// max diameters are stored under a shared key.
		/// </summary>
		public bool ExportItemGroupList(CatalogusSettings settings, CSVCreateMode CSVMode, RALRETIAClassItemFilter itemFilter, List<AlgoliaClassItemGroup> itemGroupList, string templateKey, out FamilySymbol sym, ref Dictionary<string, string> minDiamDict, ref Dictionary<string, string> maxDiamDict, bool exists)
		{
			bool result = false;
			sym = null;

			if (itemGroupList.Count > 0)
			{
                FamilyCreateMode mode;
                if (exists)
                {
                    mode = FamilyCreateMode.FamilyExists;
                }
                else
                {
                    mode = FamilyCreateMode.CreateFamily;
                }
                bool necessaryNominalUseOuter = MyGlobals.MyUserSettings.NominalUseOuter && MyGlobals.rvt_Metric;
				bool necessaryNominalUseOuterDN = necessaryNominalUseOuter && MyGlobals.MyUserSettings.NominalUseOuterDN;
				if (CreateFamily(settings, CSVMode, itemFilter, templateKey, itemGroupList, necessaryNominalUseOuter, necessaryNominalUseOuterDN, out sym, out string minDiam, out string maxDiam, out List<string> dummy, 1, 1, mode))
				{
					result = true;
					// For example, brand series "BS", template "T" and object ID 42 give
					// "BS_T_42". Dictionary.Add throws if that key is already present.
					string minMaxKey = settings.BrandserieKey + "_" + templateKey + "_" + settings.selectedItemGroupObjectID.ToString();
					minDiamDict.Add(minMaxKey, minDiam);
					maxDiamDict.Add(minMaxKey, maxDiam);
				}
			}
			return result;
		}
		public bool ExportSingleItemGroup(CatalogusSettings settings, RALRETIAClassItemFilter itemFilter, string templateKey, out FamilySymbol sym, ref Dictionary<string, string> minDiamDict, ref Dictionary<string, string> maxDiamDict, bool exists)
		{
			bool result = false;
			sym = null;

			List<AlgoliaClassItemGroup> itemGroupList = new List<AlgoliaClassItemGroup>();
			itemGroupList.Clear();
			// For example, object ID 42 is looked up as "ig:42:main". The single-group path always
			// builds its CSV from the resource.
			AlgoliaClassItemGroup algoliaItemGroup = AlgoliaDb.GetAlgoliaItemGroup("ig:" + settings.selectedItemGroupObjectID + ":main");
			if (algoliaItemGroup !=null)
			{
				itemGroupList.Add(algoliaItemGroup);
				if (itemGroupList.Count > 0)
				{
					result = ExportItemGroupList(settings, CSVCreateMode.CSVFromResource, itemFilter, itemGroupList, templateKey, out sym, ref minDiamDict, ref maxDiamDict, exists);
				}
			}

			return result;
		}
		/// <summary>
		/// In CSVFromPipeType mode, one group is built from selectedPipeType and the brand series,
		/// and itemGroupCodes is not used. Otherwise each code is looked up as
		/// "ig:&lt;code&gt;:main" and codes that are not found are skipped. With no groups at all,
		/// the result is false.
		/// </summary>
		public bool ExportMultipleItemGroups(CatalogusSettings settings, CSVCreateMode CSVMode, string selectedPipeType, RALRETIAClassItemFilter itemFilter, List<string> itemGroupCodes, string templateKey, out FamilySymbol sym, ref Dictionary<string, string> minDiamDict, ref Dictionary<string, string> maxDiamDict, bool exists)
		{
			bool result = false;
			sym = null;

			List<AlgoliaClassItemGroup> itemGroupList = new List<AlgoliaClassItemGroup>();
			itemGroupList.Clear();

			if (CSVMode == CSVCreateMode.CSVFromPipeType)
            {
                AlgoliaClassItemGroup pipetype = CreatePipeTypeItemGroup(selectedPipeType, settings.BrandserieKey);
                if (pipetype != null)
                {
                    itemGroupList.Add(pipetype);
                }
			}
			else
            {
                foreach (string targetitemGroupCode in itemGroupCodes)
                {
                    AlgoliaClassItemGroup algoliaItemGroup = AlgoliaDb.GetAlgoliaItemGroup("ig:" + targetitemGroupCode + ":main");
                    if (algoliaItemGroup != null)
                    {
                        itemGroupList.Add(algoliaItemGroup);
                    }
                }
            }
			if (itemGroupList.Count > 0)
			{
				result = ExportItemGroupList(settings, CSVMode, itemFilter, itemGroupList, templateKey, out sym, ref minDiamDict, ref maxDiamDict, exists);
			}

			return result;
		}
		/// <summary>
		/// Any exception from LoadFamily becomes false, and a null family also counts as failure.
		/// Revit needs an open transaction on doc for this, which every caller shown provides.
		/// </summary>
		public bool LoadRevitFamilyFile(Document doc, string tmpFile, out Family family)
		{
			family = null;
			try
			{
				FamilyLoadOptions familyLoadOptions = null;
				familyLoadOptions = new FamilyLoadOptions();
				doc.LoadFamily(tmpFile, familyLoadOptions, out family);
				return family != null;
			}
			catch (Exception) { return false; }
		}
		/// <summary>
		/// Copies the template to "&lt;familyName&gt;.rfa" in the temp folder so the loaded family
		/// takes that name. It starts its own Transaction on doc, so it cannot run while another
		/// transaction on doc is open. If the copy fails, the early return disposes the transaction
		/// uncommitted, which rolls it back.
		/// </summary>
		public bool LoadRevitFamilyFromTemplate(Document doc, string templateFileName, string familyName, out Family family)
		{
			bool result = false;
			using (Transaction transaction = new Transaction(doc))
			{
				transaction.Start("check load outlet family");
				family = null;
				string tmpFile = System.IO.Path.Combine(new string[]
				{
					System.IO.Path.Combine(MyGlobals.MyTempPath, familyName + ".rfa"),
				});
				try
				{
					if (File.Exists(tmpFile))
					{
						File.Delete(tmpFile);
					}
					File.Copy(templateFileName, tmpFile);
				}
				catch
				{
					return false;
				}
				result = LoadRevitFamilyFile(doc, tmpFile, out family);
				File.Delete(tmpFile);
				if (result)
				{
					transaction.Commit();
				}
				else
				{
					transaction.RollBack();
				}
			}
			return result;
		}
		/// <summary>
		/// Opens a copy of the template as a separate family document and returns it in famDoc. The
		/// caller owns the document and must close it. The temp file stays on disk;
		/// CreateRevitFamily deletes it before saving over the same path.
		/// </summary>
		public bool EditRevitFamilyFromTemplate(Document doc, string templateFileName, string familyName, out Document famDoc)
		{
			string tmpFile = System.IO.Path.Combine(new string[]
			{
			System.IO.Path.Combine(MyGlobals.MyTempPath, familyName + ".rfa"),
			});
			famDoc = null;
			try
			{
				if (File.Exists(tmpFile))
				{
					File.Delete(tmpFile);
				}
				File.Copy(templateFileName, tmpFile);
			}
			catch
			{
				return false;
			}
			famDoc = MyGlobals.rvt_Application.OpenDocumentFile(tmpFile);
			return famDoc != null;
		}
		/// <summary>
		/// Returns true and makes the matching type current on the first exact, case-sensitive name
		/// match; blank names are skipped. If setting CurrentType throws, the search goes on.
		/// Unlike FindSymbol, case matters here.
		/// </summary>
		public bool FmanFindTypeName(FamilyManager fman, string familyTypeName)
		{
			bool result = false;
			FamilyType familyTypeCurrent = fman.CurrentType;
			FamilyTypeSet allTypes = fman.Types;
			foreach (FamilyType currType in allTypes)
			{
				if (!(currType.Name.ToString().Trim() == ""))
				{
					if (currType.Name.Equals(familyTypeName))
					{
						try
						{
							fman.CurrentType = currType;
							result = true;
							break;
						}
						catch
						{
							//no need to check to see if type exists, if it does the try stops, so just ignore trap
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Returns the first Family whose name matches, ignoring case, or null if there is none.
		/// </summary>
		public Family FindFamily(Document doc, string familyName)
		{

            return new FilteredElementCollector(doc)
                .OfClass(typeof(Family)).FirstOrDefault(
                    e => e.Name.Equals(familyName, StringComparison.InvariantCultureIgnoreCase)) as Family;
        }
		/// <summary>
		/// Matches ignoring case. If several types match, the last one wins; if none do, the result
		/// is null.
		/// </summary>
		public FamilySymbol FindSymbol(Document doc, Family family, string familyTypeName)
		{
			FamilySymbol sym = null;
            foreach (ElementId symId in family.GetFamilySymbolIds())
            {
                ElementType currentType = (doc.GetElement(symId) as ElementType);
                if (currentType.Name.Equals(familyTypeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    sym = currentType as FamilySymbol;
                }
            }
			return sym;
		}
		/// <summary>
		/// Filters by element class and, when given, by category. It then requires an exact,
		/// case-sensitive type name and a matching ElementType.FamilyName, and returns the first
		/// hit or null.
		/// </summary>
		public static Element FindFamilyType(Document rvtDoc, Type targetType, string targetFamilyName, string targetTypeName, BuiltInCategory? targetCategory)
		{
			FilteredElementCollector collector = new FilteredElementCollector(rvtDoc).OfClass(targetType);

			if (targetCategory != null)
			{
				collector.OfCategory(targetCategory.Value);
			}
			var elems = (from element in collector where element.Name.Equals(targetTypeName) && (element as ElementType)?.FamilyName == targetFamilyName select element).ToList();

			if (elems.Count > 0)
			{
				return elems[0];

			}

			return null;
		}
		/// <summary>
		/// An empty approval gives an empty string; otherwise the approval's language description
		/// is returned.
		/// </summary>
		public string ApprovalFamilyname(string selectedApproval)
		{
			string approvalFamily = "";
			if (!selectedApproval.Equals(""))
			{
				approvalFamily = RALRETIAClassApprovals.GetApprovalLangDesc(selectedApproval);
			}
			return approvalFamily;
		}
		/// <summary>
		/// "pipe" gives "_PI_UN_" and "fitting" gives "_PIF_UN_"; any other value, including
		/// different casing, gives "_PIA_UN_".
		/// </summary>
		private string GetProductGroupNLRS(string selectedProductGroup)
        {
            if (selectedProductGroup.Equals("pipe"))
            {
                return "_PI_UN_";
            }
            if (selectedProductGroup.Equals("fitting"))
            {
                return "_PIF_UN_";
            }
            return "_PIA_UN_";
        }
		/// <summary>
		/// "pipe" gives "_PP_" and "fitting" gives "_PF_"; any other value gives "_PA_". The
		/// comparison is case-sensitive.
		/// </summary>
		private string GetProductGroupBERS(string selectedProductGroup)
		{
			if (selectedProductGroup.Equals("pipe"))
			{
				return "_PP_";
			}
			if (selectedProductGroup.Equals("fitting"))
			{
				return "_PF_";
			}
			return "_PA_";
		}
	}
}
