// Stand-in for the Revit API (not Autodesk's code): the kind of document being created or opened.
namespace Autodesk.Revit.DB
{
    public enum DocumentType { Project, Family, Template, Other }
}
