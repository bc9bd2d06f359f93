using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CalvoMex.BLogic
{
    /// <summary>
    /// Strings of one size-table row while a family CSV is written:
    /// connection values (CV), nominal diameters (ND) and outer diameters (Do) per port 1..4.
    /// </summary>
    public struct CSVStringsStruct
    {
        /// <summary>
        /// Each quartet holds one string per port, so index n of CV, ND and Do refers to the same
        /// port n (1..4). Because this is a struct, assigning it copies every field, and changes
        /// made to a copy do not reach the original.
        /// </summary>
        public string CV1String, CV2String, CV3String, CV4String;
        public string ND1String, ND2String, ND3String, ND4String;
        public string Do1String, Do2String, Do3String, Do4String;
        public bool Do1NominalOuter, Do2NominalOuter, Do3NominalOuter, Do4NominalOuter;
        /// <summary>
        /// Only ports 1 and 2 have a ByDNtoInch flag, so code filling ports 3 and 4 has no such
        /// flag to set.
        /// </summary>
        public bool Do1NominalOuterByDNtoInch, Do2NominalOuterByDNtoInch;
    }

    /// <summary>
    /// Values written into the olet category parameter of a connector family.
    /// </summary>
    public enum ConnectorFamily_properties
    {
        olet_category_RTJ_body,
        olet_category_RTJ_union,
    }

    public partial class RevitImport
    {
        /// <summary>
        /// Chooses what a family pass produces. CreateNothing is a separate member, so a caller can
        /// run the mode without writing anything.
        /// </summary>
        public enum FamilyCreateMode
        {
            CreateFamily,
            CountNumber,
            FamilyDiameters,
            FamilyExists,
            CreateNothing,
        }

        /// <summary>
        /// Where the CSV rows come from: item groups, a resource, or an existing pipe type.
        /// </summary>
        public enum CSVCreateMode
        {
            CSVFromItemGroups,
            CSVFromResource,
            CSVFromPipeType,
        }

        /// <summary>
        /// Template key (templates.json) -> routing preference group of a pipe type.
        /// Valves are pipe accessories and have no routing preference group.
        /// </summary>
        public static Dictionary<string, RoutingPreferenceRuleGroupType> RALRETIA_ClasstoRALRETIA_RoutingPref = new Dictionary<string, RoutingPreferenceRuleGroupType>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "Elbow standard", RoutingPreferenceRuleGroupType.Elbows },
            { "Elbow reducing", RoutingPreferenceRuleGroupType.Elbows },
            { "Bendable pipe", RoutingPreferenceRuleGroupType.Elbows },
            { "Tee standard", RoutingPreferenceRuleGroupType.Junctions },
            { "Mechanical tee", RoutingPreferenceRuleGroupType.Junctions },
            { "Thread Olet generic", RoutingPreferenceRuleGroupType.Junctions },
            { "Weld Olet generic", RoutingPreferenceRuleGroupType.Junctions },
            { "Weld Pipe generic", RoutingPreferenceRuleGroupType.Junctions },
            { "Cross", RoutingPreferenceRuleGroupType.Crosses },
            { "Reducer standard", RoutingPreferenceRuleGroupType.Transitions },
            { "Eccentric Reducer standard", RoutingPreferenceRuleGroupType.Transitions },
            { "Coupling standard", RoutingPreferenceRuleGroupType.Unions },
            { "Coupling grooved flange Sh", RoutingPreferenceRuleGroupType.MechanicalJoints },
            { "Flange adapter standard", RoutingPreferenceRuleGroupType.MechanicalJoints },
            { "Flange adapter multiport", RoutingPreferenceRuleGroupType.MechanicalJoints },
            { "Multiport 2 connections", RoutingPreferenceRuleGroupType.MechanicalJoints },
            { "EndCap", RoutingPreferenceRuleGroupType.Caps },
        };
    }
}
