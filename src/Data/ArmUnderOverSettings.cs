/*
 * Plain settings object of public fields; ArmOver starts true and every other field keeps its type
 * default (0 or false).
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System.Windows.Controls;

namespace CalvoMex.Data
{
    public class ArmUnderOverSettings
    {
        public bool ArmOver = true;
        public double SelectedDiameter;
        public bool Angle45;
        public bool AddCoupling;
        public bool AddCouplingAllowed;
    }
}
