// Stand-in for the Revit API (not Autodesk's code): the project information element of a document.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ProjectInfo : Element
    {
    }

    public partial class Document
    {
        /// <summary>The document's one project information element (none in a family document).</summary>
        public ProjectInfo ProjectInformation =>
            IsFamilyDocument ? null : AllElements.OfType<ProjectInfo>().FirstOrDefault() ?? AddElement(new ProjectInfo { Name = "Project Information" });
    }
}
