/*
 * Plain settings object for an outlet or tee action: outlet mode, group code, direction, typed
 * length, diameter and coupling flags. Strings start empty, and enums, numbers and flags keep
 * their type defaults.
 */
using Autodesk.Revit.Attributes;
using CalvoMex.BLogic;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using Newtonsoft.Json;
using Autodesk.Revit.DB;
using System.Xml;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using Formatting = Newtonsoft.Json.Formatting;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using System.Windows.Interop;
using Autodesk.Revit.DB.Plumbing;
using System.Net.Mime;

namespace CalvoMex.Data
{
    public class OutletTeeSettings
    {
        public OutletTeeMode OutletType;
        public string GroupCode = "";
        public OutletDirection Direction;
        /// <summary>
        /// Raw text as typed; nothing here parses it.
        /// </summary>
        public string EnteredLength = "";
        public double SelectedDiameter;
        public bool FixedLength;
        public bool AddCoupling;
        public bool AddCouplingAllowed;
    }
}
