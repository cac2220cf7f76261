// Stand-in for the Revit API (not Autodesk's code): the entry point of an external application, started and stopped with the session.
namespace Autodesk.Revit.UI
{
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }
}
