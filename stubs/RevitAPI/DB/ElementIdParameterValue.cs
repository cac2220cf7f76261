// Stand-in for the Revit API (not Autodesk's code): a connector parameter value that is an element id.
namespace Autodesk.Revit.DB
{
    public partial class ElementIdParameterValue : ParameterValue
    {
        public ElementIdParameterValue(ElementId value) { Value = value; }
        public ElementId Value { get; set; }
    }
}
