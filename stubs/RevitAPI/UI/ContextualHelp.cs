// Stand-in for the Revit API (not Autodesk's code): the help a ribbon item opens on F1.
namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType { None, Url, ChmFile, ContextId }

    public partial class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; set; }
    }
}
