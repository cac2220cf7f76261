// Stand-in for the Revit API (not Autodesk's code): the base of the API's plain objects.
namespace Autodesk.Revit.DB
{
    public partial class APIObject
    {
        /// <summary>whether the object can't be changed here (stand-in: set by whoever builds the model)</summary>
        public bool IsReadOnly { get; set; }
    }
}
