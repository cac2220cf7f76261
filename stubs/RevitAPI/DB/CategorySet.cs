// Stand-in for the Revit API (not Autodesk's code): the categories of the current selection.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class CategorySet : HashSet<Category>
    {
        public bool Insert(Category category) => Add(category);
    }
}
