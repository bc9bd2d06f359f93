/*
 * Builds Revit schedule views for pipes, valves or fittings from a settings object and makes them
 * the active view. CreateAndAddSchedule picks the category from the product group and reuses a
 * schedule that FindSchedule finds by name, and by assembly where one applies. Otherwise it runs
 * CreateSchedule inside a transaction group, so the creation undoes as one step. CreateSchedule
 * makes either an assembly-bound or a plain category schedule, names it and passes it to
 * AdjustSchedule. AdjustSchedule adds columns through AddField, then filters and itemization and,
 * in selection mode, permanently isolates the chosen elements after flattening their groups. Mode
 * and product group strings are compared case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using Level = Autodesk.Revit.DB.Level;
using CalvoMex.Data;

namespace CalvoMex.BLogic
{
    /// <summary>
    /// Stateless helpers: every method takes the UIDocument or Document it works on, and the only
    /// shared state is the read-only skip list.
    /// </summary>
    internal static class RevitSchedules
    {        
        
        /// <summary>
        /// Returns the first schedule whose name matches, ignoring case. When assemblyName is
        /// non-empty and names an existing assembly instance, the schedule must also be associated
        /// with that instance. If assemblyName is empty or no instance has that name, the assembly
        /// test is dropped and any schedule with that name is returned. With no match the result is
        /// null.
        /// </summary>
        public static ViewSchedule? FindSchedule(UIDocument uiDocument, string scheduleName, string assemblyName)
        {
            var viewCollector = new FilteredElementCollector(uiDocument.Document);
            viewCollector.OfClass(typeof(ViewSchedule));
            
            // ToElements materialises every schedule in the document, so the search below is a
            // linear scan in collector order.
            var viewSchedules = viewCollector.ToElements().Cast<ViewSchedule>();
            ElementId? assemblyId = null;
            if (!assemblyName.Equals(""))
            {
                AssemblyInstance? foundAssembly = null;
                
                foundAssembly = RevitHelperSystemType.GetAssemblyInstanceFromProjectWithName(uiDocument.Document, assemblyName);

                if (foundAssembly != null)
                {
                    assemblyId = foundAssembly.Id;
                }
            }
            
            
            foreach (var viewSchedule in viewSchedules)
            {
                // Two schedules can share a name, such as one per assembly, and only the assembly
                // check below tells them apart; without it the first one found would be returned.
                if (viewSchedule.Name.Equals(scheduleName, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (assemblyId != null)
                    {
                        // Same name but bound to another assembly or to none: keep scanning for a
                        // later match.
                        if (viewSchedule.AssociatedAssemblyInstanceId != assemblyId)
                        {
                            continue;
                        }
                        
                        // This is it
                        return viewSchedule;
                    }

                    return viewSchedule;
                }
            }

            // Null tells the caller that the schedule still has to be created.
            return null;
        }
        
        /// <summary>
        /// Finds the schedule with the given scheduleName, creates it when it does not exist yet and makes it the active view
        /// </summary>
        public static void CreateAndAddSchedule(UIDocument uiDocument, SchedulesSettings schedulesSettings, List<ElementId> ids)
        {
            var scheduleName = schedulesSettings.ScheduleName;
            ElementId categoryId;
            // Maps the product group to the schedule category: "pipe" gives pipe curves, "valve"
            // gives pipe accessories, and "fitting" or any other value, such as "bendable_pipe",
            // gives pipe fittings. Matching is exact, so "Pipe" also ends up as fittings.
            if (schedulesSettings.ProductGroup.Equals("pipe"))
            {
                categoryId = new ElementId(BuiltInCategory.OST_PipeCurves); // pipe schedule;
            }
            else
            {
                if (schedulesSettings.ProductGroup.Equals("valve"))
                {
                    categoryId = new ElementId(BuiltInCategory.OST_PipeAccessory); //valve schedule;
                }
                else
                {
                    if (schedulesSettings.ProductGroup.Equals("fitting"))
                    {
                        categoryId = new ElementId(BuiltInCategory.OST_PipeFitting); //fitting schedule;
                    }
                    else
                    {
                        categoryId = new ElementId(BuiltInCategory.OST_PipeFitting); //fitting schedule;
                    }
                }
            }
            
            // The assembly name stays empty unless the mode is "assembly", so in other modes
            // FindSchedule matches by name alone.
            var assemblyName = "";
            if (schedulesSettings.ElementMode.Equals("assembly"))
            {
                assemblyName = schedulesSettings.AssemblyName;
            }
            
            // An existing schedule is only activated, not adjusted, so changed settings do not
            // alter a schedule that already has this name.
            var viewSchedule = FindSchedule(uiDocument, scheduleName, assemblyName);
            if (viewSchedule == null)
            {
                using TransactionGroup transGroup = new TransactionGroup(uiDocument.Document);
                // The group wraps the transaction opened in CreateSchedule. Assimilate merges it
                // into one undo entry. On an exception the group is rolled back and the exception
                // is rethrown to the caller.
                transGroup.Start("Create Schedule group");

                try
                {
                    viewSchedule = CreateSchedule(
                        uiDocument,
                        schedulesSettings,
                        scheduleName,
                        categoryId,
                        ids);
                }
                catch (Exception generalEx)
                {
                    transGroup.RollBack();
                    throw;
                }

                transGroup.Assimilate();
            }
        
            // CreateSchedule returns null when assembly mode names no existing instance; the
            // active view then stays as it was.
            if (viewSchedule != null)
            {
                uiDocument.ActiveView = viewSchedule;
            }
        }


        /// <summary>
        /// Adds the first schedulable field whose display name equals findName and, when findID is
        /// non-empty, whose ParameterId string equals findID. Returns its field id, or null with
        /// nothing added if no field matches. With isInstance true only instance fields are
        /// considered; with false every field type is, so type parameters can match. Fields are
        /// appended, so the call order sets the column order, and sorted fields join the sort/group
        /// list in that same order.
        /// </summary>
        private static Autodesk.Revit.DB.ScheduleFieldId? AddField(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewSchedule schedule, bool isInstance, string findName, string findID, bool showHeader, bool hidden, bool sorted, double columnWidth)
        {
            var schedulableFields = schedule.Definition.GetSchedulableFields();
            foreach (var sfield in schedulableFields)
            {
                if ((isInstance && sfield.FieldType == ScheduleFieldType.Instance) || (!isInstance))
                {
                    var testName = sfield.GetName(doc);
                    var testID = sfield.ParameterId.ToString();
                    // GetName gives the document's display name, so callers must pass labels built
                    // the same way, which is why built-in parameters go through LabelUtils. A
                    // mismatched name means the field is silently skipped.
                    if (testName == findName)
                    {
                        if (testID == findID || findID == "")
                        {
                            var scheduleField = schedule.Definition.AddField(sfield);
                            scheduleField.HorizontalAlignment = ScheduleHorizontalAlignment.Left;
                            scheduleField.SheetColumnWidth = columnWidth;
                            scheduleField.IsHidden = hidden;
                            if (sorted)
                            {
                                // With showHeader true, each block of equal values gets a header
                                // row; the hidden System Type field uses this to group rows by
                                // system.
                                var sortGroupField = new ScheduleSortGroupField(scheduleField.FieldId);
                                sortGroupField.ShowHeader = showHeader;
                                schedule.Definition.AddSortGroupField(sortGroupField);
                            }
                            return scheduleField.FieldId;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Flattens a group into its non-group members, depth first, appending to r. The list is
        /// created on the first call and passed down, so every level shares it. Example: group A
        /// holding wall W and group B, which holds pipe P, yields [W, P]; the groups themselves are
        /// left out. Only elements whose runtime type is exactly Group are expanded.
        /// </summary>
        public static List<Element> GetMembersRecursive(Document d, Group g, List<Element>? r = null)
        {
            if (r == null)
            {
                r = new List<Element>();
            }
            foreach (var member in g.GetMemberIds().Select(q => d.GetElement(q)).ToList())
            {
                if (member.GetType() == typeof(Group))
                {
                    GetMembersRecursive(d, member as Group, r);
                }
                else
                {
                    r.Add(member);
                }
            }
            return r;
        }

        /// <summary>
        /// Applies the same flattening to a selection: each id is either expanded through
        /// GetMembersRecursive or kept as is, then the elements are mapped back to ids. Order
        /// follows the input, and an element reached twice appears twice.
        /// </summary>
        public static List<ElementId> GetMembersRecursiveList(Document doc, List<ElementId> ids)
        {
            var allMembers = new List<Element>();
            foreach (var id in ids)
            {
                var memElem = doc.GetElement(id);
                if (memElem.GetType() == typeof(Group))
                {
                    GetMembersRecursive(doc, memElem as Group, allMembers);
                }
                else
                {
                    allMembers.Add(memElem); 
                }
            }

            var newIds = new List<ElementId>();
            foreach (var member in allMembers)
            {
                newIds.Add(member.Id);
            }

            return newIds;
        }
        
        /// <summary>
        /// Adds the columns, filters and sorting to the schedule for the chosen product group
        /// </summary>
        private static bool AdjustSchedule(ViewSchedule schedule, UIDocument uiDocument, SchedulesSettings scheduleSettings, List<ElementId> ids)
        {
            // Returns true on every path; CreateSchedule's failure branch is therefore reached
            // only through a null schedule.
            var doc = uiDocument.Document;
            // In assembly mode the definition is emptied first, so the assembly schedule keeps
            // only the columns, filters and sorting added below.
            if (scheduleSettings.ElementMode.Equals("assembly"))
            {
                schedule.Definition.ClearFields();
                schedule.Definition.ClearFilters();
                schedule.Definition.ClearSortGroupFields();
            }

            // Add columns
            schedule.Definition.AddField(ScheduleFieldType.Count);
            // Count is added before any other field here; for non-itemized schedules it shows how
            // many elements were merged into each row.
            if (scheduleSettings.ProductGroup.Equals("pipe"))
            {
                // LabelUtils returns built-in parameter names in the current language, so they
                // match the names AddField compares against.
                var pipeLengthLabel = LabelUtils.GetLabelFor(BuiltInParameter.CURVE_ELEM_LENGTH);
                var pipeMatLabel = LabelUtils.GetLabelFor(BuiltInParameter.MATERIAL_ID_PARAM);
                var pipeFabrikantLabel = LabelUtils.GetLabelFor(BuiltInParameter.RBS_PIPE_SEGMENT_PARAM);
                var pipeFullDescriptionLabel = LabelUtils.GetLabelFor(BuiltInParameter.RBS_CALCULATED_SIZE);
                var pipeSystemLabel = LabelUtils.GetLabelFor(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM);
                
                // The fixed id string limits the match to one parameter of this name. Hidden but
                // sorted with a header, it groups rows by system type without showing a column.
                AddField(doc, schedule, true, "System Type", "-1140334", showHeader: true, hidden: true, sorted:true, 0.1);
                AddField(doc, schedule, true, pipeLengthLabel, "", showHeader: false, hidden: false, sorted: false, 0.1);
                AddField(doc, schedule, true, pipeMatLabel, "", showHeader: false, hidden: false, sorted: true, 0.3);
                AddField(doc, schedule, true, pipeFabrikantLabel, "", showHeader: false, hidden: false, sorted: true, 0.1);
                AddField(doc, schedule, true, pipeFullDescriptionLabel, "", showHeader: false, hidden: false, sorted: false , 0.1);
                
                // Itemized, so every pipe segment gets its own row instead of being merged with
                // equal rows.
                schedule.Definition.IsItemized = true;

                // With LANDELIA_only, an extra column holds the system abbreviation and a Contains
                // filter on it keeps only matching rows. If that field is not found, no filter is
                // added and all pipes remain.
                if (scheduleSettings.LANDELIA_only)
                {
                    var systemTypeFieldId = AddField(doc, schedule, true, pipeSystemLabel, "", showHeader: false, hidden: false, sorted: false, 0.1);
                    if (systemTypeFieldId != null)
                    {
                        var systemTypeFilter = new ScheduleFilter(systemTypeFieldId, ScheduleFilterType.Contains, "OBNENIA");
                        schedule.Definition.AddFilter(systemTypeFilter);
                    }
                }
            }
            else
            {
                if (scheduleSettings.ProductGroup.Equals("fitting"))
                {
                    // The Length column is hidden and filtered to at most 0.0, so fitting rows
                    // with a length above zero are left out. Without the field, no filter applies.
                    var lengthFieldId = AddField(doc, schedule, true, "Length", "", showHeader: false, hidden: true, sorted: false, 0.1);
                    if (lengthFieldId != null)
                    {
                        var lengthFilter = new ScheduleFilter(lengthFieldId, ScheduleFilterType.LessThanOrEqual, 0.0);
                        schedule.Definition.AddFilter(lengthFilter);
                    }

                    // Not itemized, so elements with equal values in every column collapse into
                    // one row, counted by the Count column.
                    schedule.Definition.IsItemized = false;
                }
                else if (scheduleSettings.ProductGroup.Equals("bendable_pipe"))
                {
                    // For bendable pipe, Length is shown and filtered to above 0.0, the reverse of
                    // the fitting case, and rows stay itemized so each length is listed.
                    var lengthFieldId = AddField(doc, schedule, true, "Length", "", showHeader: false, hidden: false, sorted: false, 0.1);
                    if (lengthFieldId != null)
                    {
                        var lengthFilter = new ScheduleFilter(lengthFieldId, ScheduleFilterType.GreaterThan, 0.0);
                        schedule.Definition.AddFilter(lengthFilter);
                    }

                    schedule.Definition.IsItemized = true;
                }
                else
                {
                    // Any other product group, such as "valve", gets no length filter and is
                    // grouped like fittings.
                    schedule.Definition.IsItemized = false;
                }
                
                var manufacturerLabel = LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_MANUFACTURER);
                var descriptionLabel = LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                var productTypeDescriptionLabel = LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_TYPE_NAME);
                
                ScheduleFieldId? manufacturerFieldId;
                // Both branches add the same columns in the same order. They differ only in the
                // product code, GTIN and description parameter names, chosen by the global
                // NLRScompliant user setting.
                if (GlobalClass.MyGlobals.MyUserSettings.NLRScompliant)
                {
                    AddField(doc, schedule, true, "System Type", "-1140334", showHeader: true, hidden: true, sorted: true, columnWidth: 0.1);
                    // Manufacturer and the model description are matched with isInstance false, so
                    // type parameters can fill these columns. The manufacturer field id is kept
                    // for the LANDELIA_only filter below.
                    manufacturerFieldId = AddField(doc, schedule, false, manufacturerLabel, "", showHeader: false, hidden: false, sorted: true, 0.1);

                    AddField(doc, schedule, true, "product_series", "", showHeader: false, hidden: false, sorted: true, 0.1);
                    AddField(doc, schedule, true, "product_type", "", showHeader: false, hidden: false, sorted: false, 0.1);
                    AddField(doc, schedule, true, "NLRS_C_fabrikant_product_code", "", showHeader: false, hidden: false, sorted: true, columnWidth: 0.1);
                    AddField(doc, schedule, true, "NLRS_C_gtin_code", "", showHeader: false, hidden: false, sorted: false, columnWidth: 0.1);
                    AddField(doc, schedule, true, productTypeDescriptionLabel, "", showHeader: false, hidden: false, sorted: false, 0.15);
                    AddField(doc, schedule, true, "item_Size", "", showHeader: false, hidden: false, sorted: false, 0.2);
                    AddField(doc, schedule, true, "item_Weight", "", showHeader: false, hidden: false, sorted: false, 0.2);
                    AddField(doc, schedule, true, "NLRS_C_omschrijving", "", showHeader: false, hidden: false, sorted: false, columnWidth: 0.4);
                    AddField(doc, schedule, false, descriptionLabel, "", showHeader: false, hidden: false, sorted: false, 0.4);
                }
                else
                {
                    AddField(doc, schedule, true, "System Type", "-1140334", showHeader: true, hidden: true, sorted: true, columnWidth: 0.1);
                    manufacturerFieldId = AddField(doc, schedule, false, manufacturerLabel, "", showHeader: false, hidden: false, sorted: true, 0.1);

                    AddField(doc, schedule, true, "product_series", "", showHeader: false, hidden: false, sorted: true, 0.1);
                    AddField(doc, schedule, true, "product_type", "", showHeader: false, hidden: false, sorted: false, 0.1);
                    AddField(doc, schedule, true, "item_code", "", showHeader: false, hidden: false, sorted: true, columnWidth: 0.1);
                    AddField(doc, schedule, true, "GTIN_UPC", "", showHeader: false, hidden: false, sorted: false, columnWidth: 0.1);
                    AddField(doc, schedule, true, productTypeDescriptionLabel, "", showHeader: false, hidden: false, sorted: false, 0.15);
                    AddField(doc, schedule, true, "item_Size", "", showHeader: false, hidden: false, sorted: false, 0.2);
                    AddField(doc, schedule, true, "item_Weight", "", showHeader: false, hidden: false, sorted: false, 0.2);
                    AddField(doc, schedule, true, "item_Description", "", showHeader: false, hidden: false, sorted: false, columnWidth: 0.4);
                    AddField(doc, schedule, false, descriptionLabel, "", showHeader: false, hidden: false, sorted: false, 0.4);
                }

                if (scheduleSettings.LANDELIA_only)
                {
                    // Keeps only rows whose manufacturer value begins with the given text.
                    var manufacturerFilter = new ScheduleFilter(manufacturerFieldId, ScheduleFilterType.BeginsWith, "Lorbevia integrated piping systems");
                    schedule.Definition.AddFilter(manufacturerFilter);
                }
            }

            // Show only selected elements if we accepted on a selection 
            if (scheduleSettings.ElementMode.Equals("selection"))
            {
                // Groups in the selection are expanded to their member elements before isolating,
                // so the schedule lists the members themselves.
                var idsList = new List<ElementId>(GetMembersRecursiveList(doc, ids));

                // First isolate the elements
                schedule.IsolateElementsTemporary(idsList);
                // The isolation is applied as temporary first and then made permanent, so the
                // schedule keeps showing only these elements. The conversion depends on the
                // temporary isolation set just before it.
                schedule.ConvertTemporaryHideIsolateToPermanent();
            }
            
            return true;
        }

        /// <summary>
        /// Runs in its own transaction, nested in the caller's transaction group. It searches again
        /// by name and creates, names and adjusts a schedule only if none is found. Returns the
        /// found or created schedule, or null after a rollback when none could be made, as in
        /// assembly mode with no instance of that name. Any exception rolls back the transaction
        /// and is rethrown.
        /// </summary>
        private static ViewSchedule? CreateSchedule(
            UIDocument uiDocument,
            SchedulesSettings schedulesSettings, 
            string scheduleName, 
            ElementId categoryId,
            List<ElementId> ids)
        {
            var doc = uiDocument.Document;
            ViewSchedule? viewSchedule;
            using (Transaction t = new Transaction(doc))
            {
                t.Start("Create Schedule");

                try
                {
                    // This lookup passes the configured assembly name in every mode, unlike the
                    // caller's search.
                    viewSchedule = FindSchedule(uiDocument, scheduleName, schedulesSettings.AssemblyName);
                    if (viewSchedule == null)
                    {
                        if (schedulesSettings.ElementMode.Equals("assembly"))
                        {
                            var assemblyInstance =
                                RevitHelperSystemType.GetAssemblyInstanceFromProjectWithName(uiDocument.Document,
                                    schedulesSettings.AssemblyName);
                            // The assembly schedule is bound to the instance, which FindSchedule
                            // later compares through AssociatedAssemblyInstanceId.
                            if (assemblyInstance != null)
                                viewSchedule =
                                    AssemblyViewUtils.CreateSingleCategorySchedule(uiDocument.Document,
                                        assemblyInstance.Id, categoryId);
                        }
                        else
                        {
                            viewSchedule = ViewSchedule.CreateSchedule(doc, categoryId);
                        }

                        if (viewSchedule != null)
                        {
                            // This name is what FindSchedule matches on later calls, so a repeat
                            // call finds this schedule instead of creating another.
                            viewSchedule.Name = scheduleName;
                        }

                        var success = viewSchedule != null;
                        if (success)
                        {
                            success = AdjustSchedule(viewSchedule, uiDocument, schedulesSettings, ids);
                        }

                        if (!success)
                        {
                            t.RollBack();
                            return null;
                        }
                    }
                }
                catch
                {
                    t.RollBack();
                    throw;
                }

                // Also commits when an existing schedule was found and nothing was changed.
                t.Commit();

                return viewSchedule;
            }
        }

        /// <summary>
        /// Built-in parameters that ShouldSkip reports; it holds only the mark parameter.
        /// </summary>
        static BuiltInParameter[] s_skipParameters = new BuiltInParameter[]
        {
            BuiltInParameter.ALL_MODEL_MARK
        };

        /// <summary>
        /// Returns true when parameterId equals the ElementId of any entry in s_skipParameters,
        /// compared by value. For example, the mark parameter's id gives true and any other id
        /// gives false.
        /// </summary>
        static bool ShouldSkip(ElementId parameterId)
        {
            foreach (BuiltInParameter biParameter in s_skipParameters)
            {
                if (new ElementId(biParameter) == parameterId)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
