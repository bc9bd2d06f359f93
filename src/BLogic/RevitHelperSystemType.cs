/*
 * Reads assembly instances, assembly types and IFC predefined type values out of a Revit document
 * by scanning it with a FilteredElementCollector and returning plain lists. GetAssemblyTypeNames
 * builds on GetAssemblyTypesFromProject, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalvoMex.BLogic
{
    static class RevitHelperSystemType
    {
        public static List<AssemblyInstance> GetAssemblyInstancesFromProject(Document _doc) { return new FilteredElementCollector(_doc).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>().ToList(); }
        public static List<AssemblyType> GetAssemblyTypesFromProject(Document _doc) { return new FilteredElementCollector(_doc).OfClass(typeof(AssemblyType)).Cast<AssemblyType>().ToList(); }
        public static AssemblyInstance GetAssemblyInstanceFromProjectWithName(Document _doc, string name)
        {
            foreach (AssemblyInstance assemblyInstance in new FilteredElementCollector(_doc).OfClass(typeof(AssemblyInstance)))
            {
                // The comparison is ordinal and case-sensitive. The first match in collector order
                // wins, and null means no instance has that name.
                if (assemblyInstance.Name.Equals(name)) { return assemblyInstance; }
            }
            return null;
        }

        public static List<string> GetAssemblyTypeNames( Document doc)
        {
            List<AssemblyType> assemblyTypes = GetAssemblyTypesFromProject(doc);
            List<string> Typenames = new List<string>();

            foreach (AssemblyType assemblyType in assemblyTypes)
            {
                Typenames.Add(assemblyType.Name);
            }

            return Typenames;
        }
        public static List<string> GetSystemNameNames( Document doc)
        {

            FilteredElementCollector collector_IFC = new FilteredElementCollector(doc);
            // The filter works on the built-in parameter id, while the loop below reads each value
            // through LookupParameter with this display label, which returns the first parameter
            // carrying that name.
            ParameterValueProvider ifcElemType_provider = new ParameterValueProvider(new ElementId(BuiltInParameter.ELEM_TYPE_IFC_PREDEFINED_TYPE_DEFINE_BY_TYPE));
            string paramLabel = LabelUtils.GetLabelFor(BuiltInParameter.ELEM_TYPE_IFC_PREDEFINED_TYPE_DEFINE_BY_TYPE);
            FilterStringRuleEvaluator fsr_evaluator_IFC = new FilterStringEquals();
            string IFC_value = "";
            // FilterInverseRule negates the string-equals rule, so only elements whose value
            // differs from IFC_value pass the collector.
            ElementParameterFilter filter = new ElementParameterFilter(new FilterInverseRule(new FilterStringRule(ifcElemType_provider, fsr_evaluator_IFC, IFC_value)));

            FilteredElementCollector collector1 = collector_IFC.WherePasses(filter);

            List<string> SystemNames = new List<string>();
            foreach (Element elem in collector1)
            {
                Parameter param = elem.LookupParameter(paramLabel);
                if (param != null)
                {
                    string type_value = param.AsString();
                    // Null values are dropped, and the Contains check keeps each distinct value
                    // once; three elements sharing a value add one entry.
                    if (type_value != null)
                        if (!SystemNames.Contains(type_value))
                            SystemNames.Add(type_value);
                }
            }
            // Sorted with the default string comparer, so the order follows the current culture.
            SystemNames.Sort();

            return SystemNames;
        }
    }
}
