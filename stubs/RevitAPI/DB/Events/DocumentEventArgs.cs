// Stand-in for the Revit API (not Autodesk's code): the arguments of a document's changed event.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly ICollection<ElementId> modified;

        public DocumentChangedEventArgs(Document document, ICollection<ElementId> modifiedElementIds)
        {
            this.document = document;
            modified = modifiedElementIds ?? new List<ElementId>();
        }

        public Document GetDocument() => document;

        /// <summary>the ids of the modified elements that pass the filter (the elements still in the document)</summary>
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) =>
            modified.Where(id => document.GetElement(id) is Element e && filter.PassesFilter(e)).ToList();
    }
}
