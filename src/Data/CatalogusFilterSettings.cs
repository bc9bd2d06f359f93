/*
 * Plain filter settings object. The constructor gives every string field an empty string and the
 * brand-series key list an empty list, so nothing reads null right after construction.
 */
using Autodesk.Revit.Attributes;
using CalvoMex.BLogic;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using Newtonsoft.Json;
using System.Collections.Generic;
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
    public class CatalogusFilterSettings
    {
        public string application;
        public string approval;
        public string finishing;
        public string threading;
        public string color;
        public string materialQuality;
        /// <summary>
        /// Can hold several brand series keys at once; it starts as an empty list, not null.
        /// </summary>
        public List<string> brandserieKey;

        /// <summary>
        /// Empty strings mean that a filter is not set.
        /// </summary>
        public CatalogusFilterSettings()
        {
            application = "";
            approval = "";
            finishing = "";
            threading = "";
            color = "";
            materialQuality = "";
            brandserieKey = new List<string>();
        }
    }
}
