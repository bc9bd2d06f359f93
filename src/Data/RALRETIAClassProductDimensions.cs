/*
 * Loads a table from an embedded JSON resource when the class is first used; the resource name
 * includes the current assortment. The table maps each key to three lists named etim, etimmc and
 * dimensions.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using CalvoMex.GlobalClass;
using Autodesk.Revit.DB.Plumbing;

namespace CalvoMex.Data
{
    public static class RALRETIAClassProductDimensions
    {
        public struct RALRETIAProductDimension
        {
            public List<ItemMainD_Etim> etim;
            public List<ItemMainD_EtimMC> etimmc;
            public List<ItemMainB_Dimension> dimensions;
        }

        public static Dictionary<string, RALRETIAProductDimension> RALRETIA_ClassProductDimensions = new Dictionary<string, RALRETIAProductDimension>(StringComparer.InvariantCultureIgnoreCase);

        public static void LoadRALRETIAClassProductDimensions()
        {
            JSonTools jt = new JSonTools();
            // The assortment is read when this runs, so calling it again after the setting changes
            // loads that assortment's file instead.
            jt.LoadFromResource($"productdimensions_{GlobalClass.MyGlobals.MyUserSettings.Assortment}.json", out RALRETIA_ClassProductDimensions);
        }

        static RALRETIAClassProductDimensions()
        {
            LoadRALRETIAClassProductDimensions();
        }
    }
}
