// Stand-in for the Revit API (not Autodesk's code): the UI's light or dark theme.
namespace Autodesk.Revit.UI
{
    public enum UITheme { Light, Dark }

    public static partial class UIThemeManager
    {
        private static UITheme currentTheme = UITheme.Light;

        /// <summary>the UI's theme; a change raises ThemeChanged on the UI applications</summary>
        public static UITheme CurrentTheme
        {
            get => currentTheme;
            set
            {
                if (currentTheme == value) return;
                currentTheme = value;
                Changed?.Invoke();
            }
        }

        internal static event System.Action Changed;
    }
}
