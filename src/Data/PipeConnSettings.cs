/*
 * Holds pipe-connection selections with defaults, and InitByContent_filter can overwrite the
 * application and approval from a semicolon-separated filter string.
 */
using Autodesk.Revit.Attributes;
using CalvoMex.BLogic;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using Newtonsoft.Json;
using System;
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
    public class PipeConnSettings
    {
        public string SelectedApplication = "Heating";
        public string SelectedApproval = "";
        public string SelectedMaterial = "";
        public string SelectedConnseries = "";
        public string SelectedPipeType = "";
        public bool OnlyStandardFittings = true;

        /// <summary>
        /// Splits on ';' and reads parts that start with "AL:" as the application and parts that
        /// start with "AP:" as the approval. Other parts are ignored, a later match overwrites an
        /// earlier one, and fields with no match keep their current value. Example:
        /// "AL:Heating;XX:1;AP:A1" gives application Heating and approval A1.
        /// </summary>
        public void InitByContent_filter(string content_filters)
        {
            var values = content_filters.Split(';');
            foreach (string value in values)
            {
                if (value.StartsWith("AL:"))
                {
                    // Replace removes every "AL:" in the part, not only the leading one.
                    SelectedApplication = value.Replace("AL:", "");
                }
                else if (value.StartsWith("AP:"))
                {
                    SelectedApproval = value.Replace("AP:", "");
                }
            }
        }
    }
}
