// Stand-in for the Revit API (not Autodesk's code): the application as an external application sees it at startup.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2025";
        public string VersionName => "Autodesk Revit " + VersionNumber;
    }
}
