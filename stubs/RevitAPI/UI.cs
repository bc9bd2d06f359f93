// Stand-in for Autodesk Revit's API: the UI side (Autodesk.Revit.UI), recording what the add-in asks of Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Revit's Result also has Cancelled (1); this stub has only Failed and Succeeded.
    /// </summary>
    public enum Result { Failed = -1, Succeeded = 0 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a view of this document.");
                if (Document.HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot change while a transaction is open.");
                Document.ActiveView = value;
            }
        }

        /// <summary>The active view when it shows the model (not a schedule or a sheet); otherwise null.</summary>
        public View ActiveGraphicalView => Document.ActiveView is ViewSchedule || Document.ActiveView is ViewSheet ? null : Document.ActiveView;

        public void ShowElements(Element element) => ShowElements(new List<ElementId> { element.Id });
        /// <summary>
        /// The body is empty: Revit zooms the view to show the given elements, while this stub
        /// leaves everything as it was.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds) { }
        /// <summary>
        /// Does nothing, unlike Revit, which redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }

        /// <summary>Revit starts placing the type after the command ends.</summary>
        public void PostRequestForElementTypePlacement(ElementType elementType)
        {
            // Only the null check is kept: unlike Revit, no placement of the type ever follows the
            // command.
            if (elementType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementType");
        }

        /// <summary>
        /// The user places instances of the symbol, one at each point the host queued (Selection.EnqueuePoint),
        /// each in its own transaction, until the queue holds no more points (the user presses Esc).
        /// </summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            if (familySymbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("familySymbol");
            if (Document.HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("PromptForFamilyInstancePlacement is not allowed while a transaction is open.");
            while (Selection.NextIsPoint)
            {
                var point = Selection.PickPoint();
                using (var t = new Transaction(Document, "Place " + familySymbol.Name))
                {
                    t.Start();
                    familySymbol.Activate();
                    Document.Create.NewFamilyInstance(point, familySymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    t.Commit();
                }
            }
        }
    }

    public class UIControlledApplication
    {
        public List<string> RibbonTabs { get; } = new List<string>();
        public List<RibbonPanel> RibbonPanels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (RibbonTabs.Contains(tabName)) throw new ArgumentException("Tab already exists: " + tabName);
            RibbonTabs.Add(tabName);
        }

        /// <summary>
        /// tabName is ignored, so a panel is made even for a tab that was never created; Revit
        /// throws for a tab that does not exist.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            RibbonPanels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; set; }

        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item;
            if (data is PushButtonData p)
                item = new PushButton { AssemblyName = p.AssemblyName, ClassName = p.ClassName };
            else
                item = new RibbonItem();
            item.Name = data.Name;
            item.ItemText = data.Text;
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => items.AsReadOnly();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
    }

    public class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public string ClassName { get; internal set; }
        public string AssemblyName { get; internal set; }
    }

    /// <summary>
    /// No members here, unlike Revit's TaskDialogResult, which has Ok, Cancel, Yes, No and others.
    /// </summary>
    public enum TaskDialogResult { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element = 1 }

    [System.Flags]
    public enum ObjectSnapTypes { None = 0, Points = 1024 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
    }

    /// <summary>
    /// The selection, and the user's picks. The picks are answered from a queue the host fills before running a command:
    /// EnqueuePick (an element, optionally with the point clicked on it), EnqueuePicks (a finished multi-pick)
    /// and EnqueuePoint (a clicked point). An empty queue means the user pressed Esc: the pick throws OperationCanceledException.
    /// </summary>
    public class Selection
    {
        private readonly Document document;
        private List<ElementId> selected = new List<ElementId>();
        private readonly Queue<object> answers = new Queue<object>();
        internal Selection(Document document) { this.document = document; }

        public void EnqueuePick(ElementId elementId, XYZ globalPoint = null) => answers.Enqueue(new Reference(elementId, globalPoint));
        public void EnqueuePicks(IEnumerable<ElementId> elementIds) => answers.Enqueue(elementIds.ToList());
        public void EnqueuePoint(XYZ point) => answers.Enqueue(point);
        internal bool NextIsPoint => answers.Count > 0 && answers.Peek() is XYZ;

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(selected);
        public void SetElementIds(ICollection<ElementId> elementIds) { selected = elementIds.Where(id => document.GetElement(id) != null).ToList(); }

        private T Next<T>(string what) where T : class
        {
            if (answers.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            var a = answers.Dequeue();
            return a as T ?? throw new System.InvalidOperationException("The host queued " + a.GetType().Name + " but the add-in asked for " + what + ".");
        }

        private bool Allowed(ElementId id, ISelectionFilter filter)
        {
            var e = document.GetElement(id);
            return e != null && (filter == null || filter.AllowElement(e));
        }

        /// <summary>One element; queued picks the filter refuses are skipped, as the user cannot pick them.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (true)
            {
                var r = Next<Reference>("an element");
                if (Allowed(r.ElementId, selectionFilter))
                {
                    if (r.GlobalPoint == null) r.GlobalPoint = Where(document.GetElement(r.ElementId));
                    return r;
                }
            }
        }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            Next<List<ElementId>>("several elements").Where(id => Allowed(id, selectionFilter)).Select(id => new Reference(id, Where(document.GetElement(id)))).ToList();
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);

        /// <summary>
        /// Snap settings and prompt are ignored: the answer is just the next queued point, whereas
        /// Revit shows the prompt and snaps the user's click.
        /// </summary>
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => Next<XYZ>("a point");
        public XYZ PickPoint() => PickPoint(ObjectSnapTypes.None, null);

        /// <summary>The point on an element a click lands on when the host gave none: the middle of a pipe, a family instance's location.</summary>
        private static XYZ Where(Element e) =>
            e?.Location is LocationCurve lc ? lc.Curve.Evaluate(0.5, true) : e?.Location is LocationPoint lp ? lp.Point : null;
    }
}
