// Stand-in for Autodesk Revit's API: the document (element store with an undo log), transactions, and the application.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        private readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        private int nextId = 1000;
        // Undo log: one entry per change; transactions keep a mark into it and RollBack runs the entries back to the mark.
        private readonly List<Action> undoLog = new List<Action>();
        private readonly List<object> openScopes = new List<object>();
        private readonly HashSet<ElementId> added = new HashSet<ElementId>();
        private readonly Dictionary<string, ParameterElement> parameterElements = new Dictionary<string, ParameterElement>();

        internal Document(Autodesk.Revit.ApplicationServices.Application application, bool isFamily)
        {
            Application = application;
            IsFamilyDocument = isFamily;
            Create = new Autodesk.Revit.Creation.Document(this);
            if (isFamily) FamilyManager = new FamilyManager(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public bool IsFamilyDocument { get; }
        public FamilyManager FamilyManager { get; }
        /// <summary>In a family document: the family being edited.</summary>
        public Family OwnerFamily { get; internal set; }
        public string PathName { get; internal set; } = "";
        public bool IsModified { get; private set; }
        /// <summary>Display unit system of the project (host-settable; METRIC by default).</summary>
        public DisplayUnit DisplayUnitSystem { get; set; } = DisplayUnit.METRIC;
        public View ActiveView { get; internal set; }

        // ---- element store ----
        internal IEnumerable<Element> Elements => elements.Values.OrderBy(e => e.Id).ToList();
        internal bool Contains(Element e) => e.Id != null && elements.TryGetValue(e.Id, out var found) && ReferenceEquals(found, e);

        internal T AddElement<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(nextId++);
            Insert(element);
            Record(() => Remove(element));
            return element;
        }

        private void Insert(Element e) { elements[e.Id] = e; added.Add(e.Id); IsModified = true; }
        private void Remove(Element e) { elements.Remove(e.Id); added.Remove(e.Id); IsModified = true; }

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>
        /// Unlike Revit, which refuses deletion outside an open transaction, this stub deletes
        /// without checking for one.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var doomed = new List<Element>();
            foreach (var id in elementIds)
            {
                var e = GetElement(id);
                if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.");
                Collect(e, doomed);
            }
            foreach (var e in doomed)
            {
                e.OnDeleted();   // disconnects connectors (each logs its own undo)
                Remove(e);
                var el = e;
                Record(() => { Insert(el); el.OnRestored(); });
            }
            return doomed.Select(e => e.Id).ToList();
        }

        /// <summary>An element and everything that depends on it (a family's symbols, a symbol's instances).</summary>
        private void Collect(Element e, List<Element> into)
        {
            if (into.Contains(e)) return;
            into.Add(e);
            foreach (var dep in elements.Values.Where(d => d.DependsOn(e)).ToList()) Collect(dep, into);
        }

        /// <summary>
        /// This does nothing in the stub. Revit's Regenerate updates the model after changes.
        /// </summary>
        public void Regenerate() { }

        /// <summary>The piping system element of a system type (one per type in the stand-in), made on first use.</summary>
        internal Plumbing.PipingSystem SystemFor(ElementId systemTypeId)
        {
            var sys = elements.Values.OfType<Plumbing.PipingSystem>().FirstOrDefault(s => s.GetTypeId() == systemTypeId);
            if (sys == null && GetElement(systemTypeId) is Plumbing.PipingSystemType type)
            {
                sys = AddElement(new Plumbing.PipingSystem(this));
                sys.SetTypeIdQuiet(systemTypeId);
                sys.SetNameQuiet(type.Name + " " + elements.Values.OfType<Plumbing.PipingSystem>().Count());
            }
            return sys;
        }

        internal ElementId ParameterIdFor(string name, BuiltInParameter bip)
        {
            if (bip != BuiltInParameter.INVALID) return new ElementId(bip);
            return parameterElements.TryGetValue(name, out var pe) ? pe.Id : ElementId.InvalidElementId;
        }

        /// <summary>The ParameterElement that stands for a (non built-in) family parameter of that name, made on first use.</summary>
        internal ParameterElement ParameterElementFor(string name)
        {
            if (!parameterElements.TryGetValue(name, out var pe) || !Contains(pe))
                parameterElements[name] = pe = AddElement(new ParameterElement(this, name));
            return pe;
        }

        // ---- undo log and transaction scopes ----
        internal void Record(Action undo)
        {
            IsModified = true;
            if (openScopes.Count > 0) undoLog.Add(undo);
        }
        internal bool HasOpenTransaction => openScopes.Any(s => s is Transaction);

        internal int OpenScope(object scope)
        {
            if (openScopes.Count == 0) { undoLog.Clear(); added.Clear(); }
            openScopes.Add(scope);
            return undoLog.Count;
        }

        internal void CloseScope(object scope, int mark, bool rollBack)
        {
            if (rollBack)
            {
                for (int i = undoLog.Count - 1; i >= mark; i--) undoLog[i]();
                undoLog.RemoveRange(mark, undoLog.Count - mark);
            }
            openScopes.Remove(scope);
            if (openScopes.Count == 0) undoLog.Clear();
        }

        internal void RaiseChanged()
        {
            var args = new Events.DocumentChangedEventArgs(added.ToList());
            Application?.OnDocumentChanged(args);
        }

        // ---- files ----
        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved; use SaveAs.");
            SaveAs(PathName, new SaveAsOptions { OverwriteExistingFile = true });
        }

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            // Revit's SaveAs also saves project documents. This stub saves family documents only.
            if (!IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in saves family documents only.");
            if (HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("SaveAs is not allowed while a transaction is open.");
            if (File.Exists(filepath) && !(options?.OverwriteExistingFile ?? false))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file " + filepath + " already exists.");
            File.WriteAllText(filepath, FamilyFile.Write(this));
            PathName = filepath;
            IsModified = false;
        }

        public bool Close() => Close(true);

        public bool Close(bool saveModified)
        {
            if (saveModified && IsModified && !string.IsNullOrEmpty(PathName)) Save();
            Application?.Documents.Remove(this);
            return true;
        }

        /// <summary>Opens a family of this project for editing: a new family document holding a copy of the family's definition.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (IsFamilyDocument && loadedFamily.Document != this) throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not in this document.");
            if (!loadedFamily.IsEditable) throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not editable.");
            if (HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("EditFamily is not allowed while a transaction is open.");
            var famDoc = FamilyFile.Read(Application, FamilyFile.Format(loadedFamily.ToDefinition()));
            return famDoc;
        }

        public bool LoadFamily(string filename, out Family family) => LoadFamily(filename, null, out family);

        /// <summary>Reads a family file (the stand-in's text format) into this project: a Family with one FamilySymbol per family type.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            if (!HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("LoadFamily needs an open transaction.");
            if (!File.Exists(filename)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + filename + " does not exist.");
            var def = FamilyFile.ReadDefinition(File.ReadAllText(filename));
            string name = Path.GetFileNameWithoutExtension(filename);
            family = FamilyLoader.Load(this, def, name, familyLoadOptions);
            return family != null;
        }

        public void Dispose() { }
    }

    public class SaveAsOptions : APIObject
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    /// <summary>Common behaviour of Transaction, TransactionGroup and SubTransaction: a mark into the document's undo log.</summary>
    public abstract class TransactionScope : IDisposable
    {
        private int mark;
        protected TransactionScope(Document document) { Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document"); }
        internal Document Document { get; }
        protected TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() => Status;

        protected TransactionStatus Begin()
        {
            if (Status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("It has already been started.");
            mark = Document.OpenScope(this);
            return Status = TransactionStatus.Started;
        }

        protected TransactionStatus End(bool rollBack)
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("It has not been started, or has already ended.");
            Document.CloseScope(this, mark, rollBack);
            return Status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
        }

        /// <summary>As in Revit: disposing a scope that is still started rolls it back.</summary>
        public void Dispose() { if (Status == TransactionStatus.Started) End(true); }
    }

    public class Transaction : TransactionScope
    {
        public Transaction(Document document) : base(document) { }
        public Transaction(Document document, string name) : base(document) { Name = name; }
        public string Name { get; set; } = "";

        public TransactionStatus Start() => Start(Name);
        public TransactionStatus Start(string transactionName)
        {
            if (Document.HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            if (string.IsNullOrEmpty(transactionName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A transaction needs a name.");
            Name = transactionName;
            return Begin();
        }

        public TransactionStatus Commit()
        {
            var s = End(false);
            Document.RaiseChanged();
            return s;
        }

        public TransactionStatus RollBack() => End(true);
    }

    public class TransactionGroup : TransactionScope
    {
        public TransactionGroup(Document document) : base(document) { }

        /// <summary>
        /// The name is ignored here. In Revit, a transaction group's name labels its undo entry.
        /// </summary>
        public TransactionStatus Start(string transactionName)
        {
            if (Document.HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot start while a transaction is open.");
            return Begin();
        }
        public TransactionStatus Commit() => End(false);
        /// <summary>
        /// This is the same as Commit here. In Revit, Assimilate merges the group's transactions
        /// into a single undo entry under the group's name.
        /// </summary>
        public TransactionStatus Assimilate() => End(false);
        public TransactionStatus RollBack() => End(true);
    }

    /// <summary>
    /// Revit's SubTransaction also has RollBack. This stub offers only Start and Commit.
    /// </summary>
    public class SubTransaction : TransactionScope
    {
        public SubTransaction(Document document) : base(document) { }
        public TransactionStatus Start()
        {
            if (!Document.HasOpenTransaction) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            return Begin();
        }
        public TransactionStatus Commit() => End(false);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        internal List<Document> Documents { get; } = new List<Document>();

        /// <summary>Path of the shared parameter file (Revit's text format).</summary>
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The shared parameter file named by SharedParametersFilename; null when there is none or it cannot be read.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : DefinitionFile.Read(SharedParametersFilename);

        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        internal void OnDocumentChanged(Autodesk.Revit.DB.Events.DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);

        /// <summary>A new, empty project: one level, one piping system type, one pipe type with one segment, one material, a 3D view type and a plan view.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var doc = new Document(this, false) { DisplayUnitSystem = unitSystem == UnitSystem.Metric ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL };
            ProjectSeed.Fill(doc);
            Documents.Add(doc);
            return doc;
        }

        /// <summary>Opens a family file (the stand-in's text format) as a family document.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            // Revit's OpenDocumentFile also opens project files and binary family files. This stub
            // reads only its own text family format.
            if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + fileName + " does not exist.");
            var doc = FamilyFile.Read(this, File.ReadAllText(fileName));
            doc.PathName = fileName;
            Documents.Add(doc);
            return doc;
        }
    }
}
