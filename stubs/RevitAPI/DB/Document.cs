// Stand-in for the Revit API (not Autodesk's code): a document keeps its elements in memory by id.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private readonly Dictionary<long, Element> elements = new Dictionary<long, Element>();
        private long nextId = 100000;
        internal int openTransactions;
        // Each change with how to take it back, and the element it added, deleted or modified (null for none).
        private enum Change { Modified, Added, Deleted }
        private readonly List<(Action TakeBack, ElementId Id, Change Change)> undo = new List<(Action, ElementId, Change)>();

        public Document(Application application, string title, bool isFamilyDocument = false)
        {
            Application = application;
            Title = title;
            IsFamilyDocument = isFamilyDocument;
            if (isFamilyDocument) ownerFamily = AddElement(new Family { Name = title });
            application?.AddDocument(this);
        }

        public Application Application { get; }
        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsValidObject { get; private set; } = true;
        public bool IsModifiable => openTransactions > 0;
        public View ActiveView { get; set; }

        /// <summary>Adds an element to the document under a new id, or the id it already has (stand-in: how a model is built).</summary>
        public T AddElement<T>(T element) where T : Element
        {
            if (element.Id == ElementId.InvalidElementId) element.Id = new ElementId(nextId++);
            else nextId = Math.Max(nextId, element.Id.Value + 1);
            element.Document = this;
            elements[element.Id.Value] = element;
            parameterBindings?.Apply(element);
            if (IsModifiable) undo.Add((() => { elements.Remove(element.Id.Value); element.Document = null; }, element.Id, Change.Added));
            return element;
        }

        /// <summary>Keeps how to take back a change, so that a rolled-back transaction or group undoes it, and the element it modified.</summary>
        internal void RecordUndo(Action takeBack, Element modified = null) => undo.Add((takeBack, modified?.Id, Change.Modified));
        internal int UndoMark => undo.Count;
        internal void UndoTo(int mark)
        {
            for (int i = undo.Count - 1; i >= mark; i--) undo[i].TakeBack();
            undo.RemoveRange(mark, undo.Count - mark);
        }

        /// <summary>the elements modified since the mark, less those added or deleted since</summary>
        internal ICollection<ElementId> ModifiedSince(int mark)
        {
            var changes = undo.Skip(mark).Where(u => u.Id != null).ToList();
            var addedOrDeleted = changes.Where(u => u.Change != Change.Modified).Select(u => u.Id).ToHashSet();
            return changes.Where(u => !addedOrDeleted.Contains(u.Id)).Select(u => u.Id).Distinct().ToList();
        }

        internal bool Contains(Element e) => elements.TryGetValue(e.Id.Value, out var x) && ReferenceEquals(x, e);
        internal IEnumerable<Element> AllElements => elements.Values;

        internal void CheckModifiable()
        {
            if (!IsModifiable)
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            CheckModifiable();
            if (!elements.Remove(id.Value, out var e)) throw new Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<ElementId> { id };
            foreach (var owned in elements.Values.Where(x => x.OwnerViewId == id).ToList())
                deleted.AddRange(Delete(owned.Id));
            // a family takes its types with it
            foreach (var type in elements.Values.OfType<FamilySymbol>().Where(s => s.Family == e).ToList())
                deleted.AddRange(Delete(type.Id));
            e.Document = null;
            undo.Add((() => { elements[id.Value] = e; e.Document = this; }, id, Change.Deleted));
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.SelectMany(Delete).ToList();

        public bool Close() => Close(false);
        public bool Close(bool saveModified)
        {
            Application?.OnDocumentClosing(this);
            IsValidObject = false;
            Application?.RemoveDocument(this);
            Application?.OnDocumentClosed();
            return true;
        }

        public void Dispose() { }
        public override string ToString() => Title;

        /// <summary>True once a change has been made since the document was opened or last saved.</summary>
        public bool IsModified => UndoMark != savedUndoMark;
        private int savedUndoMark;
        /// <summary>Marks the document as saved (stand-in: nothing is written, the model stays in memory).</summary>
        public void Save()
        {
            Application?.OnDocumentSaving(this);
            savedUndoMark = UndoMark;
        }

        /// <summary>Opens a copy of the family's document for editing; not while a transaction is open.</summary>
        public Document EditFamily(Family family)
        {
            if (IsModifiable) throw new Exceptions.InvalidOperationException("The document is currently modifiable.");
            if (family == null || family.Document != this) throw new Exceptions.ArgumentException("The family is not in this document.");
            return family.FamilyDocumentBuilder?.Invoke(Application) ?? new Document(Application, family.Name + ".rfa", true);
        }

        private FamilyManager familyManager;
        /// <summary>the family's types and parameters; null in a project document</summary>
        public FamilyManager FamilyManager => IsFamilyDocument ? familyManager ??= new FamilyManager(this) : null;
        private Family ownerFamily;
        /// <summary>the family a family document edits (null in a project)</summary>
        public Family OwnerFamily => ownerFamily;

        /// <summary>
        /// Loads the family this family document edits into another document: the family of the same name there
        /// (or a new one) takes the edited family's stored data and a type for each family type it lacks. Unless the
        /// options decline to reload a family already there, it returns that family.
        /// </summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument) throw new Exceptions.InvalidOperationException("The document is not a family document.");
            string name = System.IO.Path.GetFileNameWithoutExtension(Title);
            Family family = targetDocument.AllElements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (family != null && familyLoadOptions != null && !familyLoadOptions.OnFamilyFound(true, out _)) return family;
            Transaction t = targetDocument.IsModifiable ? null : new Transaction(targetDocument, "Load family");
            t?.Start();
            family ??= targetDocument.AddElement(new Family { Name = name, FamilyCategory = OwnerFamily.FamilyCategory });
            foreach (var guid in OwnerFamily.GetEntitySchemaGuids())
                family.SetEntity(OwnerFamily.GetEntity(ExtensibleStorage.Schema.Lookup(guid)));
            var symbols = targetDocument.AllElements.OfType<FamilySymbol>().Where(s => s.Family == family).Select(s => s.Name).ToList();
            foreach (FamilyType type in FamilyManager.Types)
                if (!symbols.Contains(type.Name)) targetDocument.AddElement(new FamilySymbol { Name = type.Name, Family = family });
            t?.Commit();
            return family;
        }
        /// <summary>Failures posted in the open transaction, handed to its preprocessor at commit.</summary>
        internal List<FailureMessage> PostedFailures { get; } = new List<FailureMessage>();

        /// <summary>The document's display units (stand-in: imperial until a model sets others).</summary>
        private Units units = new Units(UnitSystem.Imperial);
        public Units GetUnits() => units;
        /// <summary>stand-in: how many times the document was synchronized with central</summary>
        public int SynchronizationCount { get; private set; }

        /// <summary>Stand-in: there is no central model; synchronizing gives back what the options say and counts.</summary>
        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions syncOptions)
        {
            if (!IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
            if (IsModifiable) throw new Exceptions.InvalidOperationException("A transaction is open.");
            string user = Application?.Username ?? "";
            if (syncOptions?.Relinquish?.RelinquishEverything == true)
                foreach (var e in AllElements)
                    if (e.WorksharingOwner == user) e.WorksharingOwner = "";
            SynchronizationCount++;
        }
    }
}
