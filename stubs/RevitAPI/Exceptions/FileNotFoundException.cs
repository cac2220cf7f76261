// Stand-in for the Revit API (not Autodesk's code): the exception for a file that is not there.
namespace Autodesk.Revit.Exceptions
{
    public partial class FileNotFoundException : ApplicationException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}
