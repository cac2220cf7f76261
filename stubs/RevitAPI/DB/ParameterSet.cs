// Stand-in for the Revit API (not Autodesk's code): a set of an element's parameters.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ParameterSet : List<Parameter>
    {
        public ParameterSet() { }
        public ParameterSet(IEnumerable<Parameter> parameters) : base(parameters) { }
    }
}
