/*
 * Retypes pipes, pipe fittings and imported pipe shapes to a chosen pipe type, and supplies find
 * and find-or-create helpers for pipe types, schedule types, segments, materials and size
 * criteria. ChangePipeTypeofSelection opens one transaction and retypes every pipe through
 * ChangePipeTypeofPipe. That method either resizes a native Pipe through
 * PipeFindCorrespondingInnerDiameter or rebuilds an imported DirectShape or FamilyInstance as a
 * new Pipe through ChangePipeTypeofPipeFromIFC. Fittings are then swapped in two passes through
 * ReplacePartType, using the routing preferences of the chosen type, and fittings that cannot be
 * swapped are coloured red in the active view. The material lookups share the m_materials cache
 * that InitMaterialData fills, so it must run before them.
 */
#region Namespaces 

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Microsoft.Win32;
using System.Globalization;

#endregion

namespace CalvoMex.BLogic
{
    /// <summary>
    /// Internally it works with feet.
    /// </summary>
    public partial class RevitImport
    {
        /// <summary>
        /// Swaps a fitting's type for the part named by the routing-preference rule that matches
        /// its part type and size, inside a subtransaction, so an open transaction on doc is
        /// required. A fitting whose swap cannot be done or kept is painted red in the active view.
        /// Nothing happens when the part type has no rule group, no rule is found, or the fitting
        /// already has the rule's type.
        /// </summary>
        public void ReplacePartType(Document doc, RoutingPreferenceManager rpm, FamilyInstance fitting, double size_fit, PartType pipe_fitting )
        {
            bool ok = false;
            string templatename = "";
            RoutingPreferenceRuleGroupType groupType;
            // Maps the part type to a routing-preference rule group. Only tees get a template
            // name, chosen by TeeIsUp; every other group searches with the empty template name.
            // Part types with no case here fall to Undefined and leave the fitting untouched.
            switch (pipe_fitting)
            {
                case PartType.Tee:
                    groupType = RoutingPreferenceRuleGroupType.Junctions;
                    if (TeeIsUp(doc, fitting))
                    {
                        templatename = "Tee standard";
                    }
                    else
                    {
                        templatename = "Tee standard down";
                    }

                    break;

                case PartType.Elbow:
                    groupType = RoutingPreferenceRuleGroupType.Elbows;
                    break;

                case (PartType)32:
                    groupType = RoutingPreferenceRuleGroupType.MechanicalJoints;
                    break;

                case (PartType)60: //hack for roofdrain
                    groupType = RoutingPreferenceRuleGroupType.Junctions;
                    break;
                case PartType.Cross:
                    groupType = RoutingPreferenceRuleGroupType.Crosses;
                    break;
                case PartType.Union:
                    groupType = RoutingPreferenceRuleGroupType.Unions;
                    break;
                case PartType.Cap:
                    groupType = RoutingPreferenceRuleGroupType.Caps;
                    break;
                case PartType.Transition:
                    groupType = RoutingPreferenceRuleGroupType.Transitions;
                    break;
                default:
                    groupType = RoutingPreferenceRuleGroupType.Undefined;
                    break;
            }

            // Starts invalid and is replaced only by the MEPPartId of a rule found for a defined
            // group, so an invalid id below means no replacement part is available.
            ElementId rightPipeFittingId;
            if (groupType != RoutingPreferenceRuleGroupType.Undefined)
            {
                rightPipeFittingId = ElementId.InvalidElementId;
                RoutingPreferenceRule rule = FindRoutingRuleOfDiameterAndTemplatekey(doc, rpm, groupType, templatename, size_fit);
                if (rule != null)
                {
                    rightPipeFittingId = rule.MEPPartId;
                }
            }
            else
            {
                rightPipeFittingId = ElementId.InvalidElementId;
            }

            ElementId pipeFittingId = fitting.GetTypeId();

            // Both tests must pass, an available part and one that differs from the current type,
            // so a fitting that already has the right type is neither changed nor recoloured.
            if (rightPipeFittingId != ElementId.InvalidElementId && pipeFittingId != rightPipeFittingId)
            {
                double dn1, dn2, dn3;
                // If the diameters cannot be read, the type is never changed and the fitting is
                // only marked red in the else branch.
                if (GetValveFittingDiameters(fitting, out dn1, out dn2, out dn3))
                {
                    // The subtransaction lets a single fitting's type change be kept or dropped
                    // without touching the pipes and fittings already changed in the enclosing
                    // transaction.
                    using (SubTransaction subTrans = new SubTransaction(doc))
                    {
                        subTrans.Start();
                        ok = false;
                        bool bItemCodeIsNa = false;

                        try
                        {
                            // The type is changed before item_code is read, so the check below
                            // looks at the fitting's item code after the swap and decides from it
                            // whether the swap is kept.
                            fitting.ChangeTypeId(rightPipeFittingId);

                            // modifies also the associated pipe symbols of the fittings
                            // taken from the corresponding pipe type
                            Parameter dn1Param = fitting.LookupParameter("DN1");
                            if (dn1Param != null && !dn1Param.IsReadOnly)
                            {
                            }
                            Parameter dn2Param = fitting.LookupParameter("DN2");
                            if (dn2Param != null && !dn2Param.IsReadOnly)
                            {
                            }
                            Parameter dn3Param = fitting.LookupParameter("DN2");
                            if (dn3Param != null && !dn3Param.IsReadOnly)
                            {
                            }

                            Parameter itemCodeParam = fitting.LookupParameter("item_code");
                            // When the fitting has no item_code parameter, ok stays false and
                            // nothing is committed, so the subtransaction ends uncommitted with
                            // the using block and the fitting is marked red.
                            if (itemCodeParam != null)
                            {
                                string itemCode = itemCodeParam.AsString();
                                // An item code of exactly "NA" (case-sensitive) rejects the swap,
                                // while a null value counts as accepted. Example: "NA" gives ok =
                                // false and the change is dropped; "na" or "" give ok = true and
                                // it is committed.
                                bItemCodeIsNa = itemCode != null && itemCode.Equals("NA");
                                ok = !bItemCodeIsNa;
                                if (ok)
                                {
                                    subTrans.Commit();
                                }
                                else
                                {
                                    subTrans.Dispose(); // instead of commit
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception from the type change or the parameter reads ends the
                            // subtransaction without a commit, and the fitting is marked red.
                            subTrans.Dispose(); // instead of commit
                            ok = false;
                        }

                        if (!ok)
                        {
                            // The red projection lines and red surface background pattern are set
                            // only in the active view; other views keep their graphics.
                            Color color = new Color(255, 0, 0);
                            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                            ogs = ogs.SetProjectionLineColor(color);
                            ogs = ogs.SetSurfaceBackgroundPatternColor(color);
                            doc.ActiveView.SetElementOverrides(fitting.Id, ogs);
                        }
                    }
                }
                else
                {
                    Color color = new Color(255, 0, 0);
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    ogs = ogs.SetProjectionLineColor(color);
                    ogs = ogs.SetSurfaceBackgroundPatternColor(color);
                    doc.ActiveView.SetElementOverrides(fitting.Id, ogs);
                }
            }
        }

        /// <summary>
        /// Replaces an imported pipe shape by a new pipe
        /// of the given pipe type.
        /// </summary>
        public bool ChangePipeTypeofPipeFromIFC(Document doc, ElementId selectedPipeTypeId,
          PipeType selectedPipeType,
          Element pipe)
        {
            // Only DirectShape and FamilyInstance elements are handled; anything else, including
            // null, returns false.
            if ((pipe is DirectShape) || (pipe is FamilyInstance))
            {
                // When the active view has this parameter, its string names the level for the new
                // pipe; otherwise the level is derived from the pipe's height further below.
                Parameter LevelOfTheActiveView = doc.ActiveView.LookupParameter("Associated Level");
                List<GeometryObject> gobjs = CompatibilityMethods.GetGeometricObjects2(pipe);
                if (gobjs != null)
                {
                    // The element must yield exactly one geometry object, and that object is cast
                    // to GeometryInstance. Any other kind makes the cast null and the Transform
                    // access throw, which ChangePipeTypeofPipe turns into false.
                    if (gobjs.Count == 1)
                    {
                        GeometryObject gobj = gobjs.First<GeometryObject>();

                        if (gobj != null)
                        {
                            Autodesk.Revit.DB.XYZ pipeorigin = (gobj as GeometryInstance).Transform.Origin;
                            FilteredElementCollector pstypecollector = new FilteredElementCollector(doc);
                            pstypecollector.OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType));
                            // The first piping system type found in the document becomes the
                            // system of the new pipe, whatever system the imported shape had.
                            ElementId sampleid = pstypecollector.FirstElementId();
                            // get back two points
                            GeometryElement gelems = (gobj as GeometryInstance).GetSymbolGeometry();
                            Autodesk.Revit.DB.XYZ pointH = new Autodesk.Revit.DB.XYZ();
                            Autodesk.Revit.DB.XYZ pointL = new Autodesk.Revit.DB.XYZ();
                            // Arc edges of the first Solid are read as the pipe's end circles. The
                            // first arc centre becomes pointH, and each later centre more than
                            // 0.0001 ft away from it overwrites pointL, so pointL ends as the last
                            // distinct centre. Example: centres (0,0,0), (0,0,0), (5,0,0) give
                            // pointH (0,0,0) and pointL (5,0,0). If no distinct second centre
                            // exists, pointL stays at (0,0,0).
                            foreach (GeometryObject gob in gelems)
                            {
                                if ((gob != null) && (gob is Solid))
                                {
                                    bool bFirstPoint = true;
                                    foreach (var edge in (gob as Solid).Edges)
                                    {
                                        if ((edge as Edge).AsCurve() is Arc)
                                        {
                                            if (bFirstPoint)
                                            {
                                                pointH = ((edge as Edge).AsCurve() as Arc).Center;
                                                bFirstPoint = false;
                                            }
                                            else
                                            {
                                                Autodesk.Revit.DB.XYZ p = ((edge as Edge).AsCurve() as Arc).Center;
                                                if ((p - pointH).GetLength() > 0.0001)
                                                {
                                                    pointL = p;
                                                }
                                            }
                                        }
                                    }

                                    break;
                                }
                            }

                            // Symbol geometry is in the instance's own coordinates, and only the
                            // transform origin is added here, so the points are shifted but not
                            // rotated.
                            pointH = pointH + pipeorigin;
                            pointL = pointL + pipeorigin;

                            // rest vars
                            ElementId leveltoconstructon = null;
                            FilteredElementCollector levelcollector = new FilteredElementCollector(doc);
                            IList<Element> allObjects = levelcollector.OfClass(typeof(Level)).ToElements();

                            // Starts far above any level distance, so the first level at or below
                            // pointL is taken and then only beaten by a closer one.
                            double minDist = 1e12;

                            // make the pipe
                            foreach (Element element in allObjects)
                            {
                                Level level = element as Level;
                                // With the view level parameter, the level whose name equals its
                                // string is used and the search stops; if no name matches, no
                                // level is chosen. Without it, the level with the smallest
                                // non-negative drop below pointL.Z wins. Example: pointL.Z = 12
                                // and levels at 0, 10 and 15 give 12, 2 and -3; 15 is skipped and
                                // 10 is used.
                                if (LevelOfTheActiveView != null && level.Name == LevelOfTheActiveView.AsString())
                                {
                                    leveltoconstructon = level.Id;
                                    break;
                                }
                                else if (LevelOfTheActiveView == null)
                                {
                                    if (pointL.Z - level.Elevation >= 0 && pointL.Z - level.Elevation < minDist)
                                    {
                                        minDist = pointL.Z - level.Elevation;
                                        leveltoconstructon = level.Id;
                                    }
                                }
                            }

                            // With no level chosen, no pipe is created and the method returns
                            // false with the original element kept.
                            if (leveltoconstructon != null)
                            {
                                // The new pipe runs from pointH to pointL with the selected type.
                                // It is created before the diameter is set so that a failed
                                // diameter can be undone by deleting it.
                                Pipe newpipe = Pipe.Create(doc, sampleid, selectedPipeTypeId, leveltoconstructon, pointH, pointL);

                                // Parameter
                                string dn = null;

                                // DirectShapes carry the size on the element itself and family
                                // instances on their symbol, each under a different parameter
                                // name.
                                if (pipe is DirectShape)
                                {
                                    // get diameter
                                    Parameter diampara = pipe.LookupParameter("TRICAD-MS_Ausfuehrungsplanung.[d1] DN");
                                    if (diampara != null && diampara.HasValue)
                                    {
                                        dn = diampara.AsValueString();
                                    }
                                }
                                else
                                {
                                    // get diameter
                                    Parameter diampara = (pipe as FamilyInstance).Symbol.LookupParameter("[d1] DN");
                                    if (diampara != null && diampara.HasValue)
                                    {
                                        dn = diampara.AsValueString();
                                    }
                                }

                                // Without a DN value the new pipe keeps whatever diameter its type
                                // gave it and still replaces the original.
                                if (dn != null)
                                {
                                    // change pipe diameter
                                    double newdiameter = double.Parse(dn, CultureInfo.InvariantCulture);
                                    // The DN string was parsed with the invariant culture, so text
                                    // that is not a plain number makes Parse throw after the new
                                    // pipe exists. In metric mode the value is divided by
                                    // FeettoMMFact; otherwise it is remapped by
                                    // NominalMMtoInchDouble and divided by FeettoInchFact, giving
                                    // the diameter in feet that Set receives.
                                    double cmmfact = RevitHelperUnits.FeettoMMFact;
                                    if (!GlobalClass.MyGlobals.rvt_Metric)
                                    {
                                        newdiameter = RevitHelperUnits.NominalMMtoInchDouble(dn);
                                        cmmfact = RevitHelperUnits.FeettoInchFact;
                                    }

                                    try
                                    {
                                        // change pipe diameter
                                        newpipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(newdiameter / cmmfact);
                                    }
                                    catch (Exception)
                                    {
                                        // If the diameter cannot be set, the new pipe is removed
                                        // and the original element kept, so the model does not end
                                        // up with both.
                                        doc.Delete(newpipe.Id);
                                        return false;
                                    }
                                }

                                // The original element is deleted only after its replacement pipe
                                // exists.
                                if (newpipe != null)
                                {
                                    doc.Delete(pipe.Id);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Changes the type of a pipe to a given 
        /// pipe diameter.
        /// </summary>
        public bool PipeFindCorrespondingInnerDiameter(Document doc, PipeType selectedPipeType,
          CalvoMex.Data.MappingNominalMethod MappingNominal,
          double selectedDiameter, bool MappingDN60to66,
          Pipe pipe)
        {
            // SelectDiameter bypasses the segment tables: the type is set first and then
            // selectedDiameter, in Revit's internal feet, is written directly, so the later Set
            // decides the final diameter.
            if (MappingNominal == CalvoMex.Data.MappingNominalMethod.SelectDiameter)
            {
                // preset diameter
                pipe.ChangeTypeId(selectedPipeType.Id);
                // then change the diameter
                pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(selectedDiameter);

                return true;
            }
            else
            {
                // Keys of both tables are written as nominal diameters. Values of the inner table
                // are compared with the pipe's inner diameter, and values of the outer table with
                // fixed outer sizes below.
                Dictionary<double, double> innerSegmentSizes = GetAvailableSegmentSizes(selectedPipeType.RoutingPreferenceManager, doc, true);
                Dictionary<double, double> outerSegmentSizes = GetAvailableSegmentSizes(selectedPipeType.RoutingPreferenceManager, doc, false);

                double oldnominalsize = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble(); // size of element in feet
                double oldinnersize = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM).AsDouble(); // size of element in feet

                // overwrite nominal diameter:
                foreach (var item in innerSegmentSizes)
                {
                    // Nominal mode matches on nominal size; every other mode that reaches here
                    // matches on inner diameter. The loop stops at the first entry, in dictionary
                    // enumeration order, that passes.
                    if (CalvoMex.Data.MappingNominalMethod.Nominal == MappingNominal)
                    {
                        // select the first diameter that is not smaller than the current nominal diameter
                        if (item.Key + 0.0032808 >= oldnominalsize)
                        {
                            // 0.0032808 ft is about 1 mm, so a key up to 1 mm below the old
                            // nominal size still matches. Example: old 0.3281 ft and key 0.3260 ft
                            // give 0.3260 + 0.0033 = 0.3293 >= 0.3281, and the key is taken.
                            pipe.ChangeTypeId(selectedPipeType.Id);
                            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(item.Key);
                            return true;
                        }
                    }
                    else
                    {
                        // Marks a candidate that must be passed over in favour of a later entry
                        // even when its inner diameter fits.
                        bool bConvertingTakeNextLarger = false;
                        double dnval;
                        // Applies only in metric mode and when the outer table has the same key.
                        // With MappingDN60to66 the entry whose outer value lies within about 1 mm
                        // of 76.1 divided by FeettoMMFact is skipped; otherwise the entry near
                        // 66.7 divided by FeettoMMFact is skipped.
                        if (GlobalClass.MyGlobals.rvt_Metric && outerSegmentSizes.TryGetValue(item.Key, out dnval))
                        {
                            if (MappingDN60to66)
                            {
                                bConvertingTakeNextLarger = (System.Math.Abs(dnval - 76.1 / RevitHelperUnits.FeettoMMFact) < 0.0032808);
                            }
                            else
                            {
                                bConvertingTakeNextLarger = (System.Math.Abs(dnval - 66.7 / RevitHelperUnits.FeettoMMFact) < 0.0032808);
                            }
                        }

                        // The first entry that is not skipped and whose inner value is at most
                        // 0.0032808 ft below the pipe's current inner diameter is used, and its
                        // key becomes the new nominal diameter.
                        if (!bConvertingTakeNextLarger && (item.Value + 0.0032808 >= oldinnersize))
                        {
                            pipe.ChangeTypeId(selectedPipeType.Id); // change the type to have the right nominal diameter
                            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(item.Key);
                            return true;
                        }
                    }
                }

                // else just use the largest diameter

                pipe.ChangeTypeId(selectedPipeType.Id);
                // Reached when no entry passes: the last key in enumeration order is used and
                // false is returned. An empty table makes Last throw InvalidOperationException.
                pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(innerSegmentSizes.Last().Key);

                return false;
            }
        }

        /// <summary>
        /// Changes the type of a pipe to a given 
        /// pipe diameter.
        /// </summary>
        public bool ChangePipeTypeofPipe(Document doc, ElementId selectedPipeTypeId,
          PipeType selectedPipeType,
          CalvoMex.Data.MappingNominalMethod MappingNominal,
          double selectedDiameter, bool MappingDN60to66,
          Element pipe)
        {
            // rtn is overwritten by the type test before it is used; a null pipe is not a Pipe and
            // goes to ChangePipeTypeofPipeFromIFC, which returns false for it.
            bool rtn = (pipe != null);
            try
            {
                // checks for pipe of materialization process        
                rtn = pipe is Pipe;
                if (rtn)
                {
                    // The result of PipeFindCorrespondingInnerDiameter is not stored, so for a
                    // native Pipe rtn stays true unless an exception is thrown, even when the
                    // largest-size fallback was used.
                    PipeFindCorrespondingInnerDiameter(doc, selectedPipeType, MappingNominal, selectedDiameter, MappingDN60to66, (pipe as Pipe));
                }
                else
                {
                    // checks for pipes from the IFC import process 
                    rtn = ChangePipeTypeofPipeFromIFC(doc, selectedPipeTypeId, selectedPipeType, pipe);
                }
            }
            catch (Exception)
            {
                // Exceptions from either path, such as a failed cast or parse on the import path
                // or an empty size table, are reported as false. Edits made before the throw are
                // not undone here.
                rtn = false;
            }

            return rtn;
        }

        public void DisconnectElement(Element element)
        {
        }

        /// <summary>
        /// Changes the type of a pipe to a given
        /// pipe diameter.
        /// </summary>
        public void ChangePipeTypeofSelection(
          Document doc, ElementId selectedPipeTypeId,
          PipeType selectedPipeType,
          CalvoMex.Data.MappingNominalMethod MappingNominal,
          double selectedDiameter, bool MappingDN60to66,
          List<Element> PipeElements,
          List<Element> FittingsElements,
          List<Element> AccessoriesElements)
        {
            // The transaction is opened on GlobalClass.MyGlobals.rvt_Document while all edits go
            // to doc, so both must be the same document for the edits and ReplacePartType's
            // subtransactions to run.
            using (Transaction a_trans = new Transaction(GlobalClass.MyGlobals.rvt_Document))
            {
                a_trans.Start("Change Pipe Type");

                // change type of pipes:
                foreach (Element pipe in PipeElements)
                    ChangePipeTypeofPipe(doc, selectedPipeTypeId, selectedPipeType, MappingNominal, selectedDiameter, MappingDN60to66, pipe);

                // Every fitting is matched against the routing preferences of the selected type,
                // read once after all pipes have been retyped.
                RoutingPreferenceManager rpm = selectedPipeType.RoutingPreferenceManager;

                // first round ( Elbow, Tee, Cross )
                foreach (Element element in FittingsElements)
                {
                    try
                    {
                        // An element that is not a FamilyInstance, or whose MEPModel is not a
                        // MechanicalFitting, throws here and is skipped by the empty catch, as is
                        // any failure inside ReplacePartType.
                        FamilyInstance fitting = element as FamilyInstance;
                        MEPModel mepmodel = fitting.MEPModel;
                        PartType pipe_fitting = (mepmodel as MechanicalFitting).PartType;

                        // Elbows, tees and crosses are handled in a first full pass and every
                        // other part type in the second, so all of the first group are swapped
                        // before any other fitting.
                        if (pipe_fitting == PartType.Elbow || pipe_fitting == PartType.Tee || pipe_fitting == PartType.Cross)
                        {
                            ReplacePartType(doc, rpm, fitting, GetSizeOfPartType(mepmodel), pipe_fitting);
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // 2.round  ( all other )
                foreach (Element element in FittingsElements)
                {
                    try
                    {
                        FamilyInstance fitting = element as FamilyInstance;
                        MEPModel mepmodel = fitting.MEPModel;
                        PartType pipe_fitting = (mepmodel as MechanicalFitting).PartType;

                        if (pipe_fitting != PartType.Elbow && pipe_fitting != PartType.Tee && pipe_fitting != PartType.Cross)
                        {
                            ReplacePartType(doc, rpm, fitting, GetSizeOfPartType(mepmodel), pipe_fitting);
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // One commit keeps all pipe and fitting changes together, including the red
                // overrides set on rejected fittings.
                a_trans.Commit();
            }
        }

        /// <summary>
        /// tries to find a pipe type in 
        /// the revit default inst
        /// </summary>
        /// <param name="name">Name of the pipetype</param>
        /// <returns>PipeType</returns>
        private PipeType FindPipeType(string name)
        {
            // Searches the global document, not a parameter. The first element type in the pipe
            // curve category whose name equals name, ignoring case, is returned; no match, or a
            // match that is not a PipeType, gives null.
            FilteredElementCollector collector = new FilteredElementCollector(GlobalClass.MyGlobals.rvt_Document);
            collector.OfCategory(BuiltInCategory.OST_PipeCurves);
            collector.OfClass(typeof(ElementType));

            PipeType pipetype = null;
            PipeType pipeTypeRtn = null;
            foreach (Element e in collector)
            {
                // case insensitive string comparison
                if (string.Compare(e.Name, name, true) == 0)
                {
                    pipetype = e as PipeType;
                    break;
                }
            }

            if (pipetype != null)
            {
                pipeTypeRtn = pipetype;
            }

            return pipeTypeRtn;
        }


        /// <summary>
        /// tries to find a pipe type with the given name, or duplicates a pipe 
        /// type (startypename). a new object is realized on the fly.
        /// </summary>
        /// <param name="name">Name of the pipetype</param>
        /// <returns>PipeType</returns>
        private PipeType FindOrCreateInitPipeType(string name)
        {
            // Same case-insensitive search as FindPipeType; a match is returned as it is and
            // nothing is created.
            FilteredElementCollector collector = new FilteredElementCollector(GlobalClass.MyGlobals.rvt_Document);
            collector.OfCategory(BuiltInCategory.OST_PipeCurves);
            collector.OfClass(typeof(ElementType));

            PipeType pipetype = null;
            PipeType pipeTypeRtn = null;
            foreach (Element e in collector)
            {
                // case insensitive string comparison
                if (string.Compare(e.Name, name, true) == 0)
                {
                    pipetype = e as PipeType;
                    break;
                }
            }

            if (pipetype != null)
            {
                pipeTypeRtn = pipetype;
            }
            else
            {
                // potential fix for base types
                bool bFirst = true;
                // Base for the duplicate: the first type in the collector, replaced by the first
                // one named "standard" or "default" in any case, where the loop stops. Example:
                // types A, Default, Standard give Default.
                foreach (Element e in collector)
                {
                    if (bFirst)
                    {
                        pipetype = e as PipeType;
                        bFirst = false;
                    }

                    // case insensitive string comparison
                    if (string.Compare(e.Name, "standard", true) == 0)
                    {
                        pipetype = e as PipeType;
                        break;
                    }

                    // case insensitive string comparison
                    if (string.Compare(e.Name, "default", true) == 0)
                    {
                        pipetype = e as PipeType;
                        break;
                    }
                }

                if (pipetype != null)
                {
                    // Duplicate adds a new type to the document and so needs an open transaction.
                    // An empty collector leaves pipetype null, and null is returned.
                    pipeTypeRtn = (PipeType)pipetype.Duplicate(name);
                }
            }

            return pipeTypeRtn;
        }

        /// <summary>
        /// Builds a primary size criterion from two size strings. "All" or "None" in minSize, in
        /// any case, give the catch-all criteria and maxSize is ignored. Otherwise both strings
        /// must parse with the invariant culture and min must not exceed max, or null is returned.
        /// </summary>
        public PrimarySizeCriterion CreateCriterion(string minSize, string maxSize, bool inMM)
        {
            PrimarySizeCriterion rtnVal;
            if (string.Compare(minSize, "All", true) == 0)
            {
                rtnVal = PrimarySizeCriterion.All();
            }
            else if (string.Compare(minSize, "None", true) == 0)
            {
                rtnVal = PrimarySizeCriterion.None();
            }
            else
            {
                double minValue;
                double maxValue;
                bool ok = double.TryParse(minSize, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out minValue);
                bool okMax = double.TryParse(maxSize, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out maxValue);
                ok = ok && okMax && minValue <= maxValue;
                if (!ok)
                {
                    rtnVal = null;
                }
                else
                {
                    // With inMM the parsed numbers are discarded and both bounds are recomputed
                    // from the strings through RevitHelperUnits, using the mapping variant only
                    // when the document is not metric.
                    if (inMM)
                    {
                        if (GlobalClass.MyGlobals.rvt_Metric)
                        {
                            minValue = RevitHelperUnits.NominalMMtoInchDoubleNoMapping(minSize);
                            maxValue = RevitHelperUnits.NominalMMtoInchDoubleNoMapping(maxSize);
                        }
                        else
                        {
                            minValue = RevitHelperUnits.NominalMMtoInchDouble(minSize);
                            maxValue = RevitHelperUnits.NominalMMtoInchDouble(maxSize);
                        }
                    }

                    // Both bounds are divided by FeettoInchFact to give feet. Example with inMM
                    // false: "2" and "4" give 2 / FeettoInchFact and 4 / FeettoInchFact.
                    double cmmfact = RevitHelperUnits.FeettoInchFact;
                    rtnVal = new PrimarySizeCriterion(minValue / cmmfact, maxValue / cmmfact);
                }
            }

            return rtnVal;
        }


        /// <summary>
        /// Loads the materials of the given document.
        /// </summary>
        /// <param name="document"></param>
        private void InitMaterialData(Document document)
        {
            // The name lookups below search only m_materials, so they see the materials that
            // existed when this last ran; ToElements reads the collector at this point.
            m_materials = GetAllMaterials(document);
        }

        /// <summary>
        /// Returns all pipe segments from the given document.
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public IEnumerable<PipeSegment> GetAllPipeSegments(Document document)
        {
            // ToElements reads the document at call time, and Cast then yields each element as a
            // PipeSegment.
            FilteredElementCollector collector = new FilteredElementCollector(document);
            collector.OfClass(typeof(PipeSegment));
            return collector.ToElements().Cast<PipeSegment>();
        }
        public IEnumerable<PipeScheduleType> GetAllPipeScheduleTypes(Document document)
        {
            // Reads all schedule types at call time; the name lookups below go through this on
            // every call rather than a cache.
            FilteredElementCollector collector = new FilteredElementCollector(document);
            collector.OfClass(typeof(PipeScheduleType));
            return collector.ToElements().Cast<PipeScheduleType>();
        }

        /// <summary>
        /// Returns all materials from the given document.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <returns></returns>
        private IEnumerable<Material> GetAllMaterials(Document document)
        {
            FilteredElementCollector collector = new FilteredElementCollector(document);
            collector.OfClass(typeof(Material));
            return collector.ToElements().Cast<Material>();
        }

        /// <summary>
        /// Gets a material by its name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public ElementId GetMaterialIdByName(string name)
        {
            // The first name match, ignoring case with invariant culture rules, wins;
            // InvalidElementId signals that no material matched.
            foreach (Material material in m_materials)
            {
                if (material.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return material.Id;
                }
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Gets a material by its name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public Material GetMaterialByName(string name)
        {
            // Same search as GetMaterialIdByName, but it returns the material itself or null.
            foreach (Material material in m_materials)
            {
                if (material.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return material;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets a material by its name.
        /// </summary>
        /// <param name="name">The name of the material to search for.</param>
        /// <returns></returns>
        public Material GetMaterialDefByName(string name)
        {
            // Identical search to GetMaterialByName, returning the first match or null.
            foreach (Material material in m_materials)
            {
                if (material.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return material;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a pipe scheduletype by its name.
        /// </summary>
        /// <returns></returns>
        private PipeScheduleType GetPipeScheduleTypeByName(string name, Document document)
        {
            // Returns the first schedule type whose name matches, ignoring case, or null.
            foreach (PipeScheduleType o in GetAllPipeScheduleTypes(document))
            {
                if (o.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return o;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the first pipe scheduletype.
        /// </summary>
        /// <returns></returns>
        private PipeScheduleType GetFirstPipeScheduleType(Document document)
        {
            // Returns the first schedule type in collector order, or null when the document has
            // none.
            foreach (PipeScheduleType o in GetAllPipeScheduleTypes(document))
            {
                return o;
            }

            return null;
        }

        /// <summary>
        /// Gets a scheduletype by its name, or duplicates an existing one under that name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private PipeScheduleType FindOrCreateScheduleType(string name, Document document)
        {
            // Fallback chain: an existing type with the name, else a duplicate of "Schedule 40",
            // else a duplicate of the first schedule type, else null. Duplicating modifies the
            // document and needs an open transaction.
            PipeScheduleType foundSchedule = GetPipeScheduleTypeByName(name, document);

            PipeScheduleType retVal = null;
            if (foundSchedule != null)
            {
                retVal = foundSchedule;
            }
            else
            {
                string defaultScheduleName = "Schedule 40";
                foundSchedule = GetPipeScheduleTypeByName(defaultScheduleName, document);

                if (foundSchedule != null)
                {
                    retVal = (PipeScheduleType)foundSchedule.Duplicate(name);
                }
                else
                {
                    foundSchedule = GetFirstPipeScheduleType(document);
                    if (foundSchedule != null)
                    {
                        retVal = (PipeScheduleType)foundSchedule.Duplicate(name);
                    }
                }
            }

            return retVal;
        }

        private Segment GetSegmentByName(string name, Document document)
        {
            // Searches pipe segments, read as Segment, for a case-insensitive name match and
            // returns null when none matches.
            foreach (Segment o in GetAllPipeSegments(document))
            {
                if (o.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return o;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the segment named after the given material and schedule type.
        /// </summary>
        /// <param name="materialId"></param>
        /// <param name="pipeScheduleTypeId"></param>
        /// <returns></returns>
        private Segment GetSegmentByIds(ElementId materialId, ElementId pipeScheduleTypeId, Document document)
        {
            // An invalid id on either side gives null without querying the document.
            if (materialId == ElementId.InvalidElementId || pipeScheduleTypeId == ElementId.InvalidElementId)
            {
                return null;
            }

            // Elements are read from the global document, while the name search uses document. The
            // name is material, " - ", schedule type; for example "Copper" and "K" give "Copper -
            // K".
            Element material = GlobalClass.MyGlobals.rvt_Document.GetElement(materialId);
            Element type = GlobalClass.MyGlobals.rvt_Document.GetElement(pipeScheduleTypeId);
            string name = material.Name + " - " + type.Name;

            return GetSegmentByName(name, document);
        }

    }
}
