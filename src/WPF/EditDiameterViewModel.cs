/*
 * Plain data holders for diameter editing: each item carries three strings (ItemCode, ItemSize,
 * ItemNDia), and the container groups such items in a dictionary keyed by string.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CalvoMex.Data;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;

namespace CalvoMex.WPF
{
    public class EditDiameterViewModelItem
    {
        public string ItemCode
        {
            get; set;
        }

        public string ItemSize
        {
            get; set;
        }

        public string ItemNDia
        {
            get; set;
        }

        public EditDiameterViewModelItem()
        {
        }
    }

    public class EditDiameterViewModelClass
    {
        public Dictionary<string, EditDiameterViewModelItem> ItemGroupDict
        {
            get; set;
        }

        public EditDiameterViewModelClass()
        {
            // Created here so ItemGroupDict is never null after construction; calling Add with a
            // key already present throws, while assigning through the indexer replaces the item.
            ItemGroupDict = new Dictionary<string, EditDiameterViewModelItem>();
        }
    }
}
