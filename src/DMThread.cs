using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace ZallaNix
{
    /// <summary>
    /// The add-in's user-interface thread state: the form the running command shows (cleared at the
    /// start of every command), and the handler of exceptions that reach the WinForms message loop.
    /// The form is held as a component, so that clearing it does not load WinForms.
    /// </summary>
    public static class DMThread
    {
        public static IComponent currentForm { get; set; }

        /// <summary>
        /// Reports an exception thrown on the UI thread outside any command's own handling, and closes
        /// the command's form so the user is not left in a broken dialog.
        /// </summary>
        public static void Exception(object sender, ThreadExceptionEventArgs e)
        {
            DMCommand.HandleException("Thread Exception", (Autodesk.Revit.ApplicationServices.Application)null, e.Exception);
            Form form = currentForm as Form;
            currentForm = null;
            if (form != null && !form.IsDisposed) form.Close();
        }
    }
}
