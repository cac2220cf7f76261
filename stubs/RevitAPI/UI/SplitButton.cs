// Stand-in for the Revit API (not Autodesk's code): a split button, a pulldown whose face runs one of its buttons.
namespace Autodesk.Revit.UI
{
    public partial class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    public partial class SplitButton : PulldownButton { }
}
