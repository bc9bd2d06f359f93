using CalvoMex.BLogic;
using CalvoMex.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvoMex.BLogic
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Plumbing;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Selection;
    using ObjectType = Autodesk.Revit.UI.Selection.ObjectType;

    public partial class RevitImport
    {

        /// <summary>
        /// Finds the first rule in the group whose part family has the given content part type.
        /// index gets that rule's position, or -1 when nothing matches or pipeType is null.
        /// </summary>
        public FamilySymbol PipeTypeRoutingGroupContainsPartType(Document doc, PipeType pipeType, RoutingPreferenceRuleGroupType prefType, PartType partType, out int index)
        {
            index = -1;
            if (null != pipeType)
            {
                RoutingPreferenceManager routingPreferenceManager = pipeType.RoutingPreferenceManager;
                int numRules = routingPreferenceManager.GetNumberOfRules(prefType);                
                for (int ruleNumber = 0; (ruleNumber != numRules); ++ruleNumber)
                {
                    ElementId elementId = routingPreferenceManager.GetRule(prefType, ruleNumber).MEPPartId;
                    Element elem = doc.GetElement(elementId);
                    if (null != elem)
                    {
                        FamilySymbol familySymbol = elem as FamilySymbol;
                        if (null != familySymbol)
                        {
                            Family family = familySymbol.Family;
                            if (null != family)
                            {
                                if (family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE).AsInteger() == (int)partType)
                                {
                                    index = ruleNumber;
                                    return familySymbol;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the first rule in the group that uses this symbol's id with a fresh rule whose
        /// size criterion covers all sizes. Returns false and leaves the group unchanged if the
        /// criterion cannot be created or the rule is not valid.
        /// </summary>
        public bool PipeTypeRoutingGroupAddOrMoveSymbol(Document doc, PipeType pipeType, RoutingPreferenceRuleGroupType prefType, string templateKey, FamilySymbol familySymbol, int index)
        {
            //Create new rule
            RoutingPreferenceManager routingPreferenceManager = pipeType.RoutingPreferenceManager;
            int numRules = routingPreferenceManager.GetNumberOfRules(prefType);

            RoutingPreferenceRule routingPreferenceRule = new RoutingPreferenceRule(familySymbol.Id, templateKey);

            bool added = false;

            if (null != routingPreferenceRule)
            {
                bool criterionInMM = true;
                PrimarySizeCriterion primarySizeCriterion = CreateCriterion("All", "", criterionInMM);
                if (null != primarySizeCriterion) {
                    routingPreferenceRule.AddCriterion(primarySizeCriterion);
                    added = routingPreferenceRule.IsValidObject;
                    if (added) {
                        index = 0;
                        if (numRules == 0) {
                            routingPreferenceManager.AddRule(prefType, routingPreferenceRule, index);
                        } else {
                            for (int ruleNumber = 0; (ruleNumber != numRules); ++ruleNumber) {
                                ElementId elementId = routingPreferenceManager.GetRule(prefType, ruleNumber).MEPPartId;
                                Element elem = doc.GetElement(elementId);
                                if (null != elem) {
                                    FamilySymbol pipeFamilySymbol = elem as FamilySymbol;
                                    if (null != pipeFamilySymbol && (pipeFamilySymbol.Id == familySymbol.Id)) {
                                        // Stop after the first match: RemoveRule shifts later
                                        // rules down, and numRules no longer matches the group.
                                        routingPreferenceManager.RemoveRule(prefType, ruleNumber);
                                        break;
                                    }
                                }
                            }
                            // The new rule always goes in at position 0, ahead of every other rule
                            // in the group, so it becomes the first choice.
                            routingPreferenceManager.AddRule(prefType, routingPreferenceRule, index);
                        }
                    }
                }
            }
            return added;
        }

        /// <summary>
        /// Rules match by family name and type name, not by element id, so a symbol with the same
        /// names in another family load also matches.
        /// </summary>
        public bool PipeTypeRoutingGroupRemoveSymbol(Document doc, PipeType pipeType, RoutingPreferenceRuleGroupType prefType, FamilySymbol familySymbol)
        {
            RoutingPreferenceManager routingPreferenceManager = pipeType.RoutingPreferenceManager;
            int numRules = routingPreferenceManager.GetNumberOfRules(prefType);
            bool Changed = false;
            for (int ruleNumber = 0; (ruleNumber != numRules); ++ruleNumber)
            {
                ElementId elementId = routingPreferenceManager.GetRule(prefType, ruleNumber).MEPPartId;
                Element elem = doc.GetElement(elementId);
                if (null != elem)
                {
                    FamilySymbol pipeFamilySymbol = elem as FamilySymbol;
                    if (null != pipeFamilySymbol && (pipeFamilySymbol.Name.Equals(familySymbol.Name)) && (pipeFamilySymbol.FamilyName.Equals(familySymbol.FamilyName)))
                    {
                        routingPreferenceManager.RemoveRule(prefType, ruleNumber);
                        Changed = true;
                        // Only the first matching rule is removed; the rule indices shift after a
                        // removal.
                        break;
                    }
                }
            }
            return Changed;
        }

        /// <summary>
        /// With genericElbow, only the elbow, tee and reducer template keys name a family; any
        /// other key leaves familyName empty.
        /// </summary>
        private bool AddRoutingPreferencesGroup(string selectedProductGroup, string selectedApplication, string selectedApproval, string brandserieKey, RALRETIAClassItemFilter itemFilter, string templateKey, string selectedPipeType, PipeType newType, PrimarySizeCriterion sizeCriterion, List<AlgoliaClassItemGroup> itemGroupList, bool genericElbow = false) {
            bool ret = false;
            string familyName = "";
            string familyTypeName = "";
            if (genericElbow) {
                if (templateKey.Equals("Elbow standard")) {
                    familyName = "M_Elbow - Generic";
                }else if (templateKey.Equals("Tee standard")) {
                    familyName = "M_Tee - Generic";
                }else if(templateKey.Equals("Reducer standard")) {
                    familyName= "M_Transition - Generic";
                }
                familyTypeName = "Standard";
            } else {
                familyName = CreateFamilyName(selectedProductGroup, selectedApplication, selectedApproval, templateKey, brandserieKey, itemFilter, itemGroupList);
                familyTypeName = CreateFamilyTypeName(selectedProductGroup, templateKey, itemFilter, itemGroupList, null);
            }
            RoutingPreferenceRuleGroupType preferenceRuleGroupType;
            // A template key with no routing group mapping adds no rule and returns false.
            if (RALRETIA_ClasstoRALRETIA_RoutingPref.TryGetValue(templateKey, out preferenceRuleGroupType)) {
                RoutingPreferenceManager routingPreferenceManager = newType.RoutingPreferenceManager;
                // The junction type is set on every mapped call, even when no family type is
                // found.
                routingPreferenceManager.PreferredJunctionType = PreferredJunctionType.Tee;
                Element elem = FindFamilyType(GlobalClass.MyGlobals.rvt_Document, typeof(FamilySymbol), familyName, familyTypeName, BuiltInCategory.OST_PipeFitting);
                if (elem != null) {
                    //add routing preference 
                    RoutingPreferenceRule routingPreferenceRule = new RoutingPreferenceRule(elem.Id, templateKey);
                    if (sizeCriterion != null) {
                        routingPreferenceRule.AddCriterion(sizeCriterion);
                    }
                    ret = routingPreferenceRule.IsValidObject;
                    if (ret) {
                        // No position is given here, unlike the add-or-move routine, which inserts
                        // at 0.
                        routingPreferenceManager.AddRule(preferenceRuleGroupType, routingPreferenceRule);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Only sheets and schedules count as non-graphical; every other view type, plans included,
        /// returns true.
        /// </summary>
        public bool CheckCurrentViewIsGraphical() {
            View view = GlobalClass.MyGlobals.rvt_Document.ActiveView;
            if (view is View3D || view is ViewSection || view is ViewDrafting) {
                return true;
            } else if (view is ViewSheet || view is ViewSchedule) {
                return false;
            }
            return true;
        }

        public void SelectionClear() {
            ElementId id = ElementId.InvalidElementId;
            List<ElementId> idList = new List<ElementId>();
            idList.Add(id);
            GlobalClass.MyGlobals.rvt_UIDocument.Selection.SetElementIds(idList);
        }

        /// <summary>
        /// An existing selection takes priority. The first pipe in it is returned without a prompt,
        /// and userCoordinate stays at the origin. A selection holding no pipe returns null without
        /// a prompt. A cancelled pick also returns null.
        /// </summary>
        public Pipe PreselectionorSelectForEditSinglePipe(out XYZ userCoordinate, string hint) {
            userCoordinate = new XYZ(0.0, 0.0, 0.0);
            ICollection<ElementId> idsSelected = GlobalClass.MyGlobals.rvt_UIDocument.Selection.GetElementIds();
            PipeSelectionFilter pipeSelFilter = new PipeSelectionFilter();
            if (idsSelected.Count() > 0)
            {
                foreach (ElementId idSelected in idsSelected)
                {
                    Element elem = GlobalClass.MyGlobals.rvt_Document.GetElement(idSelected);
                    if (pipeSelFilter.AllowElement(elem))
                    {
                        return elem as Pipe;
                    }
                }
                return null;
            } else {
                try {
                    Reference selection = GlobalClass.MyGlobals.rvt_UIDocument.Selection.PickObject(ObjectType.Element, pipeSelFilter, hint);
                    Element elem = GlobalClass.MyGlobals.rvt_Document.GetElement(selection);
                    if (null != elem) {
                        userCoordinate = selection.GlobalPoint;
                        return elem as Pipe;
                    }
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException ex) {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Same flow as the pipe picker, using the accessory or fitting filter.
        /// </summary>
        public Autodesk.Revit.DB.Element PreselectionorSelectForEditSingleAccFitt(out XYZ userCoordinate, string hint) {
            userCoordinate = new XYZ(0.0, 0.0, 0.0);
            ICollection<ElementId> idsSelected = GlobalClass.MyGlobals.rvt_UIDocument.Selection.GetElementIds();
            AccFittSelectionFilter accfittSelFilter = new AccFittSelectionFilter();
            if (idsSelected.Count() > 0) {
                foreach (ElementId idSelected in idsSelected) {
                    Element elem = GlobalClass.MyGlobals.rvt_Document.GetElement(idSelected);
                    if (accfittSelFilter.AllowElement(elem)) {
                        return elem;
                    }
                }
            } else {
                try {
                    Reference selection = GlobalClass.MyGlobals.rvt_UIDocument.Selection.PickObject(ObjectType.Element, accfittSelFilter, hint);
                    Element elem = GlobalClass.MyGlobals.rvt_Document.GetElement(selection);
                    if (null != elem) {
                        userCoordinate = selection.GlobalPoint;
                        return elem;
                    }
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException ex) {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Always prompts, ignoring any existing selection; the filter decides which elements count
        /// with respect to selectionSet and inSet.
        /// </summary>
        public Autodesk.Revit.DB.Element PreselectionorSelectForEditSingleAccFittPipe(out XYZ userCoordinate, List<ElementId> selectionSet, bool inSet, string hint) {
            userCoordinate = new XYZ(0.0, 0.0, 0.0);
            try {
                AccFittPipeInSelectionSelectionFilter accFittPipeSelFilter = new AccFittPipeInSelectionSelectionFilter(selectionSet, inSet);
                Reference selection = GlobalClass.MyGlobals.rvt_UIDocument.Selection.PickObject(ObjectType.Element, accFittPipeSelFilter, hint);
                Element elem = GlobalClass.MyGlobals.rvt_Document.GetElement(selection);
                if (null != elem) {
                    userCoordinate = selection.GlobalPoint;
                    return elem;
                }
                return null;
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException ex) {
                return null;
            }
        }

        /// <summary>
        /// A cancelled pick returns null, while a selection with no matching elements returns an
        /// empty list. Callers have to tell these apart.
        /// </summary>
        public List<ElementId> PreselectionorRectSelectMultipleAccFittPipe(string hint, bool pipe) {
            List<ElementId> selectedIds = new List<ElementId>();
            ICollection<ElementId> idsSelected = GlobalClass.MyGlobals.rvt_UIDocument.Selection.GetElementIds();
            AccFittPipeSelectionFilter accFittPipeSelFilter = new AccFittPipeSelectionFilter();
            if (idsSelected.Count() > 0) {
                foreach (ElementId idSelected in idsSelected) {
                    Element elem = GlobalClass.MyGlobals.rvt_Document.GetElement(idSelected);
                    if (accFittPipeSelFilter.AllowElement(elem)) {
                        selectedIds.Add(idSelected);
                    }
                }
                return selectedIds;
            } else {
                try {
                    // The rectangle pick has no filter, so elements that fail the filter are
                    // dropped afterwards.
                    IList<Reference> selections = GlobalClass.MyGlobals.rvt_UIDocument.Selection.PickObjects(ObjectType.Element, hint);
                    
                    foreach (Reference selection in selections) {
                        Element elem = GlobalClass.MyGlobals.rvt_Document.GetElement(selection);
                        if (accFittPipeSelFilter.AllowElement(elem)) {
                            selectedIds.Add(selection.ElementId);
                        }
                    }
                    return selectedIds;
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException ex) {
                    return null;
                }
            }            
        }

        /// <summary>
        /// No filtering is done. A cancelled pick returns null, not an empty list.
        /// </summary>
        public IList<ElementId> PreselectionorSelectMultipleElements(string hint) {
            List<ElementId> selectedIds = new List<ElementId>();
            ICollection<ElementId> idsSelected = GlobalClass.MyGlobals.rvt_UIDocument.Selection.GetElementIds();
            if (idsSelected.Count() > 0) {
                foreach (ElementId idSelected in idsSelected) {
                    selectedIds.Add(idSelected);
                }
                return selectedIds;
            } else {
                try {
                    IList<Reference> selections = GlobalClass.MyGlobals.rvt_UIDocument.Selection.PickObjects(ObjectType.Element, hint);

                    foreach (Reference selection in selections) {
                        selectedIds.Add(selection.ElementId);
                    }
                    return selectedIds;
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException ex) {
                    return null;
                }
            }
        }

        /// <summary>
        /// valve selects the category checked: pipe accessory when true, pipe fitting when false.
        /// For a pipe, the settings come from its pipe type's routing preferences, and valve plays
        /// no part.
        /// </summary>
        public bool GetCatalogusSettingsFromElement(Element e, bool valve, ref CatalogusSettings settings) {
            if(e != null && e is Pipe) {
                Pipe pipe = e as Pipe;
                PipeType type = pipe.PipeType;
                if (type != null) {
                    if (PipeTypeRoutingCatalogusSettings(GlobalClass.MyGlobals.rvt_Document, type, ref settings)) {
                        return true;
                    }
                }
            } else if (e != null && e is FamilyInstance) {
                FamilyInstance pipeFitting = e as FamilyInstance;
                Family fam = pipeFitting.Symbol.Family;
                string label = LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_MANUFACTURER);
                if ((!valve && fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeFitting)) ||
                    (valve && fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeAccessory))) { 
                    bool found = false;
                    Parameter p = pipeFitting.Symbol.LookupParameter(label);
                    // The manufacturer parameter is looked up by its display label from
                    // LabelUtils, so the lookup follows the label text Revit reports.
                    if (p != null && p.HasValue && p.AsString().StartsWith("Lorbevia integrated piping systems", StringComparison.InvariantCultureIgnoreCase)) {
                        Parameter p1 = pipeFitting.Symbol.LookupParameter("Content_filter");
                        if (p1 != null && p1.HasValue) {
                            string content = p1.AsString();
                            // A Content_filter of 20 characters or fewer skips the item data. The
                            // template key is still read, and the element still counts as found.
                            if (content != null && content.Length > 20) {
                                settings.InitByContent_filter(content);
                                // Items start as null, so they stay null when item_code is missing
                                // or "NA". The object id keeps whatever InitByContent_filter left
                                // in it when product_type is missing or "NA".
                                settings.selectedItemGroupItems = null;
                                Parameter p2 = pipeFitting.LookupParameter("product_type");
                                if (p2 != null) {
                                    string val = p2.AsString();
                                    if (val != null && !val.Equals("NA"))
                                        settings.selectedItemGroupObjectID = "ig:" + val + ":main";
                                }
                                p2 = pipeFitting.LookupParameter("item_code");
                                if (p2 != null) {
                                    string val = p2.AsString();
                                    if (val != null && !val.Equals("NA")) {
                                        settings.selectedItemGroupItems = new List<string>();
                                        settings.selectedItemGroupItems.Add(val);
                                    }
                                }
                            }
                            string templateKey = "";
                            Parameter p3 = pipeFitting.Symbol.LookupParameter("Content_template");
                            if (p3 != null && p3.HasValue) {
                                RALRETIAClassTemplate.FindTemplateKeybyName(p3.AsString(), out templateKey);
                            }
                            settings.filterTemplateKey = templateKey;
                            settings.selectedPipeType = "";
                            found = true;
                        }
                    }
                    // Any family in the right category that does not carry the manufacturer data
                    // falls back to a template derived from the element itself. Such an element
                    // still returns true.
                    if (!found) {
                        settings.selectedItemGroupItems = new List<string>();
                        settings.selectedItemGroupObjectID = "";
                        settings.filterTemplateKey = RALRETIAClassTemplate.GetTemplateNameOfElem(e, valve);
                        found = true;
                    }
                    return found;
                }
            }
            // False for null, other element kinds, a family in the other category, or a pipe whose
            // type yields no settings.
            return false;
        }

        /// <summary>
        /// Item lists for both modes are reset, whatever valve is. Family instances are tried
        /// first. Pipes are tried only for fittings, and only when no instance matched, so a
        /// selected fitting wins over a selected pipe regardless of selection order.
        /// </summary>
        public void CheckPreselectionforCatalogus(bool valve) {
            GlobalClass.MyGlobals.MyCatalogusSettingsValve.selectedItemGroupItems = new List<string>();
            GlobalClass.MyGlobals.MyCatalogusSettingsFittings.selectedItemGroupItems = new List<string>();
            ICollection<ElementId> idsSelected = GlobalClass.MyGlobals.rvt_UIDocument.Selection.GetElementIds();
            if (idsSelected.Count() > 0) {
                foreach (ElementId idSelected in idsSelected) {
                    Element e = GlobalClass.MyGlobals.rvt_Document.GetElement(idSelected);
                    if (e is FamilyInstance) {
                        if (valve) {
                            if (GetCatalogusSettingsFromElement(e, true, ref GlobalClass.MyGlobals.MyCatalogusSettingsValve)) {
                                return;
                            }
                        } else {
                            if (GetCatalogusSettingsFromElement(e, false, ref GlobalClass.MyGlobals.MyCatalogusSettingsFittings)) {
                                return;
                            }
                        }
                    }
                }
                if (!valve) {
                    foreach (ElementId idSelected in idsSelected) {
                        Element e = GlobalClass.MyGlobals.rvt_Document.GetElement(idSelected);
                        if (e is Pipe) {
                            if (GetCatalogusSettingsFromElement(e, false, ref GlobalClass.MyGlobals.MyCatalogusSettingsFittings)) {
                                break;
                            }
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// The valve check runs first, since each family belongs to one category only. The settings
        /// then carry a product group of "valve" or "fitting".
        /// </summary>
        public bool CheckPreselectionforEditDiameter(Element element, out bool valve, out CatalogusSettings catSettings) {
            GlobalClass.MyGlobals.MyCatalogusSettingsValve.selectedItemGroupItems = new List<string>();
            GlobalClass.MyGlobals.MyCatalogusSettingsFittings.selectedItemGroupItems = new List<string>();
            catSettings = new CatalogusSettings(CatalogusMode.CatalogusReplace);
            if (element is FamilyInstance) {
                if (GetCatalogusSettingsFromElement(element, true, ref catSettings)) {
                    catSettings.selectedProductGroup = "valve";
                    valve = true;
                    return true;
                } else if (GetCatalogusSettingsFromElement(element, false, ref catSettings)) {
                    catSettings.selectedProductGroup = "fitting";
                    valve = false;
                    return true;
                }
            }
            valve = false;
            return false;
        }


        public bool CheckPreselectionforEditDiameterOld(out EditDiameterSettings settings, Element element) {
            GlobalClass.MyGlobals.MyCatalogusSettingsValve.selectedItemGroupItems = new List<string>();
            GlobalClass.MyGlobals.MyCatalogusSettingsFittings.selectedItemGroupItems = new List<string>();
            settings = new EditDiameterSettings();
            CatalogusSettings catsettings = new CatalogusSettings(CatalogusMode.CatalogusReplace);
            bool valve = false;
            bool fetched = false;
            if (element is FamilyInstance) {
                if (GetCatalogusSettingsFromElement(element, true, ref catsettings)) {
                    valve = true;
                    fetched = true;
                } else if (GetCatalogusSettingsFromElement(element, false, ref catsettings)) {
                    valve = false;
                    fetched = true;
                }
            }
            if (fetched) {
                if (catsettings.selectedItemGroupItems == null) {
                    settings.selectedItemGroupItem = "";
                } else {
                    // Only the first item is kept. A null list maps to "", while an empty list
                    // gives null through FirstOrDefault.
                    settings.selectedItemGroupItem = catsettings.selectedItemGroupItems.FirstOrDefault();
                }                
                settings.selectedGroupCode = catsettings.selectedItemGroupObjectID;
                settings.valve = valve;                
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first manufacturer fitting with a Content_filter ends the scan, even when the
        /// content is too short to apply.
        /// </summary>
        public void CheckPreselectionforPipeWizard() {
            ICollection<ElementId> idsSelected = GlobalClass.MyGlobals.rvt_UIDocument.Selection.GetElementIds();
            if (idsSelected.Count() > 0) {
                foreach (ElementId idSelected in idsSelected) {
                    Element e = GlobalClass.MyGlobals.rvt_Document.GetElement(idSelected);
                    if (e is FamilyInstance) {
                        FamilyInstance pipeFitting = e as FamilyInstance;
                        Family fam = pipeFitting.Symbol.Family;
                        string label = LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_MANUFACTURER);
                        Parameter p = pipeFitting.Symbol.LookupParameter(label);
                        if (p != null && p.HasValue && 
                            p.AsString().StartsWith("Lorbevia integrated piping systems", StringComparison.InvariantCultureIgnoreCase) &&
                            fam.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_PipeFitting)) {
                            Parameter p1 = pipeFitting.Symbol.LookupParameter("Content_filter");
                            if (p1 != null && p1.HasValue) {
                                string content = p1.AsString();
                                if (content != null && content.Length > 20) {
                                    GlobalClass.MyGlobals.MyPipeConnSettings.InitByContent_filter(content);
                                }
                                return;                                
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Returns null when the user cancels the pick. vert reports whether the pipe runs along Z.
        /// The view orientation is saved here so it can be restored after the pick.
        /// </summary>
        public XYZ PickPointBesidePipeFromTop(Pipe pipe, string guistring, out bool vert) {
            Document doc = GlobalClass.MyGlobals.rvt_Document;
            UIDocument uidoc = GlobalClass.MyGlobals.rvt_UIDocument;
            bool changedView = false;
            ViewOrientation3D orientation = new ViewOrientation3D(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
            LocationCurve lc = pipe.Location as LocationCurve;
            XYZ ep1 = lc.Curve.GetEndPoint(0);
            XYZ ep2 = lc.Curve.GetEndPoint(1);
            // Vertical means both ends share X and Y within 0.0001 internal units but differ in Z.
            // For example, (1,2,0) to (1,2,3) is vertical, while (1,2,0) to (1,2.5,0) is not.
            vert = (Math.Abs(ep1.X - ep2.X) < 0.0001 && Math.Abs(ep1.Y - ep2.Y) < 0.0001 && Math.Abs(ep1.Z - ep2.Z) > 0.0001);
            if (doc.ActiveView is View3D) {
                View3D view3D = doc.ActiveView as View3D;
                orientation = view3D.GetOrientation();
                 // A 3D view already looking straight down is left untouched, and changedView
                 // stays false.
                 if (!orientation.ForwardDirection.Z.Equals(-1)) {
                     XYZ newOrigin = 0.5 * (ep1 + ep2);
                     if (vert) {
                         newOrigin = new XYZ((newOrigin.X+newOrigin.X)/2, (newOrigin.Y + newOrigin.Y)/2, (newOrigin.Z + newOrigin.Z) / 2);
                         XYZ newViewDir = XYZ.BasisZ;
                         XYZ newUp = XYZ.BasisX;
                         changedView = true;
                         // ViewOrientation3D takes eye, up and forward in that order. So here up
                         // is +Z and forward is +X: a side view along X, where a vertical pipe
                         // shows its full length.
                         view3D.SetOrientation(new ViewOrientation3D(newOrigin, newViewDir, newUp));
                     } else {
                         // The eye sits one internal unit above the pipe midpoint.
                         newOrigin = new XYZ((newOrigin.X+newOrigin.X)/2, (newOrigin.Y + newOrigin.Y)/2, newOrigin.Z+1);
                         XYZ newViewDir = XYZ.BasisY;
                         XYZ newUp = XYZ.BasisZ;
                         changedView = true;
                         // Same argument order: up is +Y and forward is +Z, which faces upward
                         // until the check below turns it.
                         view3D.SetOrientation(new ViewOrientation3D(newOrigin, newViewDir, newUp));
                         // The call above leaves the forward direction at +Z, so this sets forward
                         // to -Z. The result is a view from above with +Y up, which is the "from
                         // top" view the picker needs.
                         if (!view3D.GetOrientation().ForwardDirection.Z.Equals(-1)) {
                             newUp = new XYZ(0, 0, -1);
                             view3D.SetOrientation(new ViewOrientation3D(newOrigin, newViewDir, newUp));
                         }
                     }
                 }
            }
            XYZ ip = null;
            try {
                ICollection<ElementId> selection = new List<ElementId>();
                selection.Add(pipe.Id);
                // Selecting the pipe keeps it highlighted while the user picks.
                uidoc.Selection.SetElementIds(selection);
                if (changedView) {
                    uidoc.ShowElements(pipe);
                }
                if (vert || uidoc.ActiveGraphicalView!=null) {
                    // PickPoint needs a work plane in the active view. The sketch plane is built
                    // from the view's own direction and origin, so picked points lie in the view
                    // plane. Rolling back discards both the new plane and the view's sketch plane
                    // assignment.
                    using (Transaction t = new Transaction(doc)) {
                        t.Start("Test Transaction");
                        SketchPlane newPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(uidoc.ActiveView.ViewDirection, uidoc.ActiveView.Origin));
                        uidoc.ActiveView.SketchPlane = newPlane;
                        ip = uidoc.Selection.PickPoint(ObjectSnapTypes.None, GUIStrings.GetGUIString(guistring));
                        t.RollBack();
                    }
                } else {
                    ip = uidoc.Selection.PickPoint(ObjectSnapTypes.None, GUIStrings.GetGUIString(guistring));
                }
            } catch(Autodesk.Revit.Exceptions.OperationCanceledException ex) {
            }
            // Only a view this method turned gets its saved orientation back. The view is then
            // zoomed to the pipe again; a cancelled pick still reaches this point.
            if(changedView && doc.ActiveView is View3D) {
                (doc.ActiveView as View3D).SetOrientation(orientation);
                uidoc.RefreshActiveView();
                uidoc.ShowElements(pipe);
            }            
            return ip;
        }

    }
}
