/*
 * Plain settings object for a 3D sheet: name, selection and system-type filters, system type,
 * scale and title block. Strings start empty and the scale starts at zero.
 */
using CalvoMex.GlobalClass;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System.Windows.Controls;

namespace CalvoMex.Data
{
    public class Sheet3DSettings
    {
        public string SheetName = "";
        public bool Filter_Selection;
        public bool Filter_SystemType;
        public string SystemType = "";
        public double SheetScale;
        public string TitleBlock = "";
    }

}
