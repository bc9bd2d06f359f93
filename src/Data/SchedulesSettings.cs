/*
 * Plain settings object for a schedule: name, product group (default "fitting"), element mode,
 * assembly name, two filter flags and a system name.
 */
using CalvoMex.GlobalClass;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System.Windows.Controls;

namespace CalvoMex.Data
{
    public class SchedulesSettings
    {
        public string ScheduleName = "";
        public string ProductGroup = "fitting";
        public string ElementMode = "all"; // all, fittings, valves
        public string AssemblyName = "";
        public bool LANDELIA_only;
        public bool Filter_SystemType;
        public string SystemName = "";
    }
}
