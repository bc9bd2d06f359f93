// Stand-in for Autodesk Revit's API: element collection and filtering over the document's store, and moving/rotating/copying elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : APIObject
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        internal override bool Passes(Element e) => type.IsInstanceOfType(e);
    }

    public abstract class FilterableValueProvider : APIObject
    {
        internal abstract Parameter Get(Element e);
    }

    public class ParameterValueProvider : FilterableValueProvider
    {
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }
        public ElementId Parameter { get; }
        internal override DB.Parameter Get(Element e) => e.Parameters.Cast<DB.Parameter>().FirstOrDefault(p => p.Id == Parameter);
    }

    public abstract class FilterRule : APIObject
    {
        internal abstract bool Passes(Element e);
    }

    public abstract class FilterStringRuleEvaluator : APIObject
    {
        internal abstract bool Evaluate(string value, string ruleValue, bool caseSensitive);
    }

    public class FilterStringEquals : FilterStringRuleEvaluator
    {
        public FilterStringEquals() { }
        internal override bool Evaluate(string v, string r, bool cs) => string.Equals(v, r, cs ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    public class FilterStringRule : FilterRule
    {
        private readonly FilterableValueProvider provider;
        private readonly FilterStringRuleEvaluator evaluator;
        public FilterStringRule(FilterableValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString)
        { provider = valueProvider; this.evaluator = evaluator; RuleString = ruleString; }
        public string RuleString { get; }
        public bool CaseSensitive { get; }
        /// <summary>Elements without the parameter, or whose parameter is not a string, fail the rule.</summary>
        internal override bool Passes(Element e)
        {
            var p = provider.Get(e);
            return p != null && p.StorageType == StorageType.String && evaluator.Evaluate(p.AsString() ?? "", RuleString, CaseSensitive);
        }
        internal bool Applies(Element e) => provider.Get(e) is Parameter p && p.StorageType == StorageType.String;
    }

    public class FilterInverseRule : FilterRule
    {
        private readonly FilterRule inner;
        public FilterInverseRule(FilterRule innerRule) { inner = innerRule; }
        /// <summary>As in Revit, the inverse still needs the parameter to be there.</summary>
        internal override bool Passes(Element e) => (!(inner is FilterStringRule s) || s.Applies(e)) && !inner.Passes(e);
    }

    public class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> rules;
        private readonly bool inverted;
        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }, false) { }
        public ElementParameterFilter(IList<FilterRule> rules, bool inverted) { this.rules = rules.ToList(); this.inverted = inverted; }
        internal override bool Passes(Element e) => rules.All(r => r.Passes(e)) != inverted;
    }

    public class FilteredElementCollector : APIObject, IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document"); }

        private FilteredElementCollector Add(Func<Element, bool> f) { filters.Add(f); return this; }
        public FilteredElementCollector OfClass(Type type) => Add(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Add(e => e.Category != null && e.Category.Id == new ElementId(category));
        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter.Passes);

        /// <summary>
        /// With no filter applied, this stub returns every element, while Revit throws until at
        /// least one filter has been applied.
        /// </summary>
        private IEnumerable<Element> Run() => document.Elements.Where(e => filters.All(f => f(e)));
        public IList<Element> ToElements() => Run().ToList();
        public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
        public Element FirstElement() => Run().FirstOrDefault();
        public ElementId FirstElementId() => Run().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        private static Element Get(Document doc, ElementId id) => doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " is not in the document.");

        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) => Apply(document, new[] { elementToMove }, Transform.CreateTranslation(translation));

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation) => Apply(document, elementsToMove, Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            Apply(document, new[] { elementToRotate }, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle) =>
            Apply(document, elementsToRotate, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        /// <summary>Moves the elements; as in Revit, the end of a pipe that is joined to a moved fitting, and not moved itself, follows the fitting.</summary>
        private static void Apply(Document document, ICollection<ElementId> ids, Transform t)
        {
            var moved = ids.Select(id => Get(document, id)).Distinct().ToList();
            foreach (var e in moved) e.ApplyTransform(t);
            foreach (var fi in moved.OfType<FamilyInstance>())
                foreach (Connector c in Connectors(fi))
                    foreach (Connector r in c.AllRefs)
                        if (r.Owner is Pipe && !moved.Contains(r.Owner) && r.IsMovable && !r.Origin.IsAlmostEqualTo(c.Origin)) r.Origin = c.Origin;
        }

        /// <summary>Copies pipes and family instances; connections between copied elements are copied too.</summary>
        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            var map = new Dictionary<Element, Element>();
            foreach (var id in elementsToCopy)
            {
                var e = Get(document, id);
                // This stub throws for anything other than a pipe or a family instance, while
                // Revit's CopyElements also copies other kinds of element, such as walls.
                Element copy = e is Pipe p ? p.CopyShifted(translation) : e is FamilyInstance fi ? (Element)fi.CopyShifted(translation)
                    : throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in copies pipes and family instances only.");
                map[e] = document.AddElement(copy);
            }
            foreach (var kv in map)
                foreach (Connector c in Connectors(kv.Key))
                    foreach (Connector r in c.AllRefs)
                        if (map.TryGetValue(r.Owner, out var other) && c.Owner.Id.IntegerValue < r.Owner.Id.IntegerValue)
                        {
                            var a = Connectors(kv.Value).Cast<Connector>().FirstOrDefault(x => x.Id == c.Id);
                            var b = Connectors(other).Cast<Connector>().FirstOrDefault(x => x.Id == r.Id);
                            if (a != null && b != null && !a.IsConnectedTo(b)) a.ConnectTo(b);
                        }
            return map.Values.Select(e => e.Id).ToList();
        }

        private static ConnectorSet Connectors(Element e) => (e as MEPCurve)?.ConnectorManager.Connectors ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager.Connectors ?? new ConnectorSet();
    }
}
