// Stand-in for the Revit API (not Autodesk's code): a display style for analysis results.
namespace Autodesk.Revit.DB.Analysis
{
    public partial class AnalysisDisplayStyle : Element
    {
    }
}
