using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace CalvoMex.BLogic
{
    /// <summary>
    /// Selection filter that allows elements of the given categories; references (faces, edges) are not allowed.
    /// </summary>
    public abstract class CategorySelectionFilter : ISelectionFilter
    {
        private readonly BuiltInCategory[] categories;

        protected CategorySelectionFilter(params BuiltInCategory[] categories)
        {
            this.categories = categories;
        }

        public virtual bool AllowElement(Element elem)
        {
            return elem?.Category != null && categories.Any(c => elem.Category.Id == new ElementId(c));
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }

    public class PipeSelectionFilter : CategorySelectionFilter
    {
        public PipeSelectionFilter() : base(BuiltInCategory.OST_PipeCurves) { }
    }

    public class AccFittSelectionFilter : CategorySelectionFilter
    {
        public AccFittSelectionFilter() : base(BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting) { }
    }

    public class AccFittPipeSelectionFilter : CategorySelectionFilter
    {
        public AccFittPipeSelectionFilter() : base(BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeCurves) { }
    }

    /// <summary>
    /// Accessories, fittings and pipes that are (inSet) or are not (!inSet) in the selection set.
    /// </summary>
    public class AccFittPipeInSelectionSelectionFilter : AccFittPipeSelectionFilter
    {
        private readonly List<ElementId> selectionSet;
        private readonly bool inSet;

        public AccFittPipeInSelectionSelectionFilter(List<ElementId> selectionSet, bool inSet)
        {
            this.selectionSet = selectionSet;
            this.inSet = inSet;
        }

        public override bool AllowElement(Element elem)
        {
            return base.AllowElement(elem) && (selectionSet == null || selectionSet.Contains(elem.Id) == inSet);
        }
    }
}
