/*
 * Plain settings object for choosing a pipe type: diameter, a DN60-to-66 mapping flag, the nominal
 * mapping method (Nominal by default), the chosen type name, and a DN60 selection flag that starts
 * true.
 */
using Autodesk.Revit.Attributes;
using CalvoMex.BLogic;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml;
using Formatting = Newtonsoft.Json.Formatting;

namespace CalvoMex.Data
{
    public class PipeTypesSettings
    {
        public double SelectedDiameter;
        public bool MappingDN60to66;
        public MappingNominalMethod MappingNominal = MappingNominalMethod.Nominal;
        public string selectedPipeType = "";
        public bool SelectionDN60 = true;
    }
}
