using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalvoMex.BLogic
{
    /// <summary>
    /// Helpers after The Building Coder (Jeremy Tammik).
    /// </summary>
    public static class RevitHelperBuildingCoder
    {
        public static Family FindFamily(Document doc, string name)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).FirstOrDefault(e => e.Name.Equals(name)) as Family;
        }

        public static FamilySymbol FindFamilySymbol(Document doc, string familyName, string symbolName)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName.Equals(familyName) && s.Name.Equals(symbolName));
        }

        /// <summary>
        /// Location point of an element; for a curve-based element the start point of its curve.
        /// </summary>
        public static bool GetElementLocation(out XYZ p, Element e)
        {
            p = XYZ.Zero;
            if (e.Location is LocationPoint lp)
            {
                p = lp.Point;
                return true;
            }
            if (e.Location is LocationCurve lc)
            {
                p = lc.Curve.GetEndPoint(0);
                return true;
            }
            return false;
        }
    }

    public static class CompatibilityMethods
    {
        /// <summary>
        /// The top-level geometry objects of an element; null when it has no geometry.
        /// </summary>
        public static List<GeometryObject> GetGeometricObjects2(Element element)
        {
            return element.get_Geometry(new Options())?.ToList();
        }
    }
}
