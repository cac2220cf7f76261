using Autodesk.Revit.UI;
using ZallaNix.UIForm;

namespace ZallaNix;

public static partial class DMLicense
{
    /// <summary>Help > Update License: opens the activation dialog, with or without an open document.</summary>
    public static void Activate(UIApplication app)
    {
        LicenseActivateView view = new LicenseActivateView(app.ActiveUIDocument?.Document);
        view.ShowDialog();
    }
}
