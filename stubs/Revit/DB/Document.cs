// Stand-in for the Revit API (host program): the document and its element table, categories, worksets,
// collectors, and transactions that roll back the elements created inside them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private readonly List<Element> _order = new List<Element>();
        private long _nextId = 1;

        internal Document(ApplicationServices.Application application) { Application = application; }

        public ApplicationServices.Application Application { get; }
        public string Title { get; internal set; } = string.Empty;
        public string PathName { get; internal set; } = string.Empty;
        /// <summary>The JSON file the document was read from.</summary>
        internal string SourceFile { get; set; }
        public bool IsFamilyDocument { get; internal set; }
        public bool IsLinked { get; internal set; }
        public bool IsWorkshared => Worksets.Count > 0;

        internal List<Category> AllCategories { get; } = new List<Category>();
        internal List<Workset> Worksets { get; } = new List<Workset>();
        internal List<FailureMessage> Warnings { get; } = new List<FailureMessage>();
        internal Units DocumentUnits { get; } = new Units();
        internal ElementId ActiveViewId { get; set; } = ElementId.InvalidElementId;
        internal ElementId OwnerFamilyId { get; set; } = ElementId.InvalidElementId;
        internal Stack<Transaction> OpenTransactions { get; } = new Stack<Transaction>();

        /// <summary>Elements in the order they were added.</summary>
        internal IReadOnlyList<Element> AllElements => _order;

        public Settings Settings => new Settings(this);
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public View ActiveView => GetElement(ActiveViewId) as View;
        public Family OwnerFamily => IsFamilyDocument ? GetElement(OwnerFamilyId) as Family : null;
        public ProjectInfo ProjectInformation => IsFamilyDocument ? null : _order.OfType<ProjectInfo>().FirstOrDefault();
        public SiteLocation SiteLocation => _order.OfType<SiteLocation>().FirstOrDefault();
        public PhaseArray Phases => new PhaseArray(_order.OfType<Phase>());

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out var e) ? e : null;
        public Units GetUnits() => DocumentUnits;
        public IList<FailureMessage> GetWarnings() => Warnings.ToList();
        internal Category GetCategory(ElementId id) => AllCategories.FirstOrDefault(c => c.Id == id);

        public override string ToString() => Title;

        /// <summary>Adds an element read from the model description.</summary>
        internal T AddElement<T>(T element) where T : Element
        {
            if (_elements.ContainsKey(element.Id)) throw new ArgumentException($"Element id {element.Id} is used twice in {Title}.");
            element.Document = this;
            if (string.IsNullOrEmpty(element.UniqueId)) element.UniqueId = StableUniqueId(element.Id);
            _elements.Add(element.Id, element);
            _order.Add(element);
            _nextId = Math.Max(_nextId, element.Id.Value + 1);
            return element;
        }

        /// <summary>Adds an element made by an API call (a new view), with the next free id.</summary>
        internal T AddNewElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId);
            return AddElement(element);
        }

        /// <summary>"{guid}-{id in hex}", the guid made from the document's path and the id, so a reload gives the same.</summary>
        private string StableUniqueId(ElementId id)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{PathName}|{Title}|{id.Value}"));
                return $"{new Guid(hash)}-{id.Value:x8}";
            }
        }

        internal void AssertModifiable()
        {
            // Revit throws its own ModificationOutsideTransactionException in this case.
            if (OpenTransactions.Count == 0) throw new InvalidOperationException("The document cannot be modified outside a transaction.");
        }

        internal void RemoveElementsNotIn(HashSet<ElementId> keep)
        {
            foreach (var e in _order.Where(e => !keep.Contains(e.Id)).ToList())
            {
                _elements.Remove(e.Id);
                _order.Remove(e);
            }
        }

        /// <summary>The box around all model geometry, or null when there is none.</summary>
        internal BoundingBoxXYZ ModelExtents() =>
            _order.Where(e => !(e is Level) && !(e is View) && !e.ViewSpecific)
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null).Aggregate((BoundingBoxXYZ)null, BoundingBoxXYZ.Union);
    }

    public class Settings
    {
        private readonly Document _document;
        internal Settings(Document document) { _document = document; }
        public Categories Categories => new Categories(_document.AllCategories.Where(c => c.Parent == null));
    }

    /// <summary>The document's top-level categories.</summary>
    public class Categories : IEnumerable
    {
        private readonly List<Category> _categories;
        internal Categories(IEnumerable<Category> categories) { _categories = categories.ToList(); }
        /// <summary>
        /// This stub can only be enumerated, while Revit's Categories can also look a category up
        /// by name or by built-in category.
        /// </summary>
        public IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }

    /// <summary>
    /// Revit's TransactionStatus also has Committed, Pending and Error, and its Transaction can
    /// commit; this stub can only start and roll back.
    /// </summary>
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2 }

    /// <summary>A change to the document; rolling back removes the elements created since it started.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private HashSet<ElementId> _before;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name) { _document = document ?? throw new ArgumentNullException(nameof(document)); _name = name; }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(_name)) throw new InvalidOperationException("A transaction needs a name.");
            _before = new HashSet<ElementId>(_document.AllElements.Select(e => e.Id));
            // Transactions stack here, while Revit refuses to start a transaction while another is
            // open in the same document.
            _document.OpenTransactions.Push(this);
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            if (_document.OpenTransactions.Count == 0 || _document.OpenTransactions.Peek() != this)
                throw new InvalidOperationException("An inner transaction is still open.");
            _document.OpenTransactions.Pop();
            // Only the elements added since Start are removed, and changes to existing elements
            // stay, whereas Revit undoes every change made in the transaction.
            _document.RemoveElementsNotIn(_before);
            return _status = TransactionStatus.RolledBack;
        }

        /// <summary>A transaction still open is rolled back.</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    /// <summary>Finds elements of a document.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        /// <summary>
        /// Enumerating with no filter applied gives every element here, while Revit throws until a
        /// filter has been applied.
        /// </summary>
        public FilteredElementCollector(Document document) { _elements = document.AllElements.ToList(); }

        public FilteredElementCollector OfClass(Type type) { _elements = _elements.Where(type.IsInstanceOfType).ToList(); return this; }

        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _worksets;

        public FilteredWorksetCollector(Document document) { _worksets = document.Worksets.ToList(); }

        public FilteredWorksetCollector OfKind(WorksetKind kind) { _worksets = _worksets.Where(w => w.Kind == kind).ToList(); return this; }

        public IEnumerator<Workset> GetEnumerator() => _worksets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
