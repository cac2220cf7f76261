// Stand-in for the Revit API (not Autodesk's code): a set of elements handed to a command.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> items = new List<Element>();
        public int Size => items.Count;
        public bool Insert(Element e) { if (items.Contains(e)) return false; items.Add(e); return true; }
        public void Clear() => items.Clear();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
