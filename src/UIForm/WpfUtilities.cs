/*
 * Helpers for WPF windows hosted in Revit. Window and grid layouts are saved to and restored from
 * settings through DMUtil, windows can be cloaked by the desktop window manager until their first
 * render, and tree views can be searched for an item's container or the selected item. Window
 * placement round-trips as XML: GetPlacement serializes a handle's WINDOWPLACEMENT, SavePlacement
 * stores it under a key built from the window type name, and LoadPlacement reads it back through
 * SetPlacement. Grid layouts are stored per column and row under keys built from the top-level
 * visual's type name and the grid's Name, so the grid must be in a visual tree when saved or
 * loaded.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Globalization;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// An integer rectangle with its fields in native RECT order, since C# structs are laid out
    /// sequentially by default.
    /// </summary>
    [Serializable]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }
    }

    /// <summary>
    /// An integer point with its fields in native POINT order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }
    }

    public static class WPFUtil
    {
        const int SW_SHOWNORMAL = 1;
        const int SW_SHOWMINIMIZED = 2;

        /// <summary>
        /// Shared by SetPlacement and GetPlacement, which both convert the XML text to and from
        /// UTF-8 bytes.
        /// </summary>
        static System.Text.Encoding encoding = new System.Text.UTF8Encoding();
        static XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// A null or empty string does nothing, so a window with no saved placement keeps its
        /// default position.
        /// </summary>
        public static void SetPlacement(IntPtr windowHandle, string placementXml)
        {
            if (String.IsNullOrEmpty(placementXml))
            {
                return;
            }

            byte[] xmlBytes = encoding.GetBytes(placementXml);

            try
            {
                WINDOWPLACEMENT placement;
                using (MemoryStream memoryStream = new MemoryStream(xmlBytes))
                {
                    placement
                      = (WINDOWPLACEMENT)serializer.Deserialize(memoryStream);
                }

                // length must hold the native structure size for SetWindowPlacement, and flags are
                // cleared so stored flags are not reapplied.
                placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.flags = 0;
                // A window saved while minimized reopens in the normal state, and other show
                // states are kept.
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                SetWindowPlacement(windowHandle, ref placement);

            }
            catch (InvalidOperationException)
            {
                // Parsing placement XML failed. Fail silently.
            }
        }

        /// <summary>
        /// Reads the handle's current placement and returns it as an XML string from the shared
        /// serializer, the format SetPlacement parses.
        /// </summary>
        public static string GetPlacement(IntPtr windowHandle)
        {
            WINDOWPLACEMENT placement;
            placement = new WINDOWPLACEMENT();
            GetWindowPlacement(windowHandle, out placement);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8))
                {
                    serializer.Serialize(xmlTextWriter, placement);
                    byte[] xmlBytes = memoryStream.ToArray();
                    return encoding.GetString(xmlBytes);
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd,
            int attr, ref int attrValue, int attrSize);
        const int DWMWA_CLOAK = 13;

        /// <summary>
        /// Do not cloak windows whose SizeToContent is to Height or Width or
        /// WidthAndHeight because the ContentRendered event is not raised
        /// when windows cloak their content.
        /// </summary>
        /// <param name="window"></param>
        static void CloakUntilSettled(Window window)
        {
            // Cloaking hides the window from view while it keeps being laid out. If the DWM call
            // fails, nothing is hooked and the window appears normally.
            IntPtr hwnd
               = new WindowInteropHelper(window).Handle;

            if (!SetCloak(hwnd, true))
                return;

            var fallback
               = new System.Windows.Threading.DispatcherTimer(
                  System.Windows.Threading.DispatcherPriority.Background,
                  window.Dispatcher);
            // This sets the upper bound on how long the window stays cloaked if uncloaking is not
            // reached another way.
            fallback.Interval = TimeSpan.FromSeconds(2);

            EventHandler onContentRendered = null;
            EventHandler onClosed = null;
            // The three uncloak paths (render, close and timeout) share this flag, so only the
            // first path to run uncloaks and unhooks.
            bool bCloaked = true;

            Action uncloak = () =>
            {
                if (!bCloaked)
                    return;

                bCloaked = false; // prevent re-entry

                fallback.Stop(); // ignore the 2 second timeout

                // unhook our event handlers
                window.ContentRendered -= onContentRendered;
                window.Closed -= onClosed;

                SetCloak(hwnd, false);
            };

            onContentRendered = (sender, e) =>
            {
                // this event only fires once, so 
                // unhook ourselves
                window.ContentRendered -= onContentRendered;
                fallback.Stop(); // no need to listen for 2 second timeout anymore

                // The window has settled in its initial position,
                // now is the time to make it visible.
                // It will actually not become visible until this
                // method returns. Give it 2 seconds, else timeout
                // and let it show anyway.

                fallback.Start();


                // Rendering hasn't actually completed until we return from 
                // the event, so queue up a work item for after rendering 
                // completes.

                window.Dispatcher.BeginInvoke((Action)uncloak,
                   System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };

            // Closing while still cloaked unhooks the handlers and stops the timer.
            onClosed = (sender, e) => uncloak();

            // This is the timeout path: if the ApplicationIdle callback has not run within the
            // interval, the window is uncloaked anyway.
            fallback.Tick += (sender, e) => uncloak();

            window.ContentRendered += onContentRendered;
            window.Closed += onClosed;
            // The timer starts here so a window that never renders still uncloaks after two
            // seconds, and ContentRendered restarts it.
            fallback.Start();
        }

        /// <summary>
        /// Returns true only when the DWM call reports success (HRESULT 0). Any exception, such as
        /// the DLL being unavailable, counts as failure.
        /// </summary>
        static bool SetCloak(IntPtr hwnd, bool bCloak)
        {
            try
            {
                int attrValue = bCloak ? 1 : 0;
                int rc = DwmSetWindowAttribute(hwnd,
                   DWMWA_CLOAK, ref attrValue, sizeof(int));
                return (0 == rc);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Optionally cloaks the window, then applies the placement stored under "WindowPlacement:"
        /// plus the window type name plus sExtraName. sExtraName lets different uses of one window
        /// class keep separate placements.
        /// </summary>
        public static void LoadPlacement(
           this Window window, 
           string sExtraName = "",
           bool bCloak = true)
        {
            if (bCloak)
            {
                CloakUntilSettled(window);
            }

            // The width is captured before the stored placement is applied, so a height-sized
            // window keeps the width it had before loading.
            var Width = window.Width;
            var str = DMUtil.RegGetStr("WindowPlacement:" + window.GetType().Name + sExtraName);

            SetPlacement(
               new WindowInteropHelper(window).Handle, str);

            if (window.SizeToContent == SizeToContent.Height)
                window.Width = Width;
        }

        /// <summary>
        /// Stores the current placement under the same key LoadPlacement reads, so both calls need
        /// the same sExtraName.
        /// </summary>
        public static void SavePlacement(this Window window, string sExtraName = "")
        {
            var str = GetPlacement(
               new WindowInteropHelper(window).Handle);

            DMUtil.RegPut("WindowPlacement:" + window.GetType().Name+sExtraName, str);
        }



        /// <summary>
        /// Writes each column's and then each row's size value and unit type code, followed by the
        /// Saved2 marker. For a grid named G in window type W with no extra name, column 0's width
        /// goes to "GridPlacement:W:G:Width.Value:0".
        /// </summary>
        public static void SavePlacement(this Grid grid, string sExtraName = "")
        {
            var top_level = GetTopLevelControl(grid);

            int column_index = 0;
            foreach (var column in grid.ColumnDefinitions)
            {
                // The "R" round-trip format with invariant culture keeps the exact double and
                // reads back whatever the decimal separator is.
                DMUtil.RegPut("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Width.Value:" + column_index.ToString(), column.Width.Value.ToString("R", CultureInfo.InvariantCulture));
                // The unit codes are 0 for Auto, 1 for Pixel and 2 for Star, and LoadPlacement
                // maps them back in the same order.
                int i = 0;
                if (column.Width.GridUnitType == System.Windows.GridUnitType.Auto)
                {
                    i = 0;
                }
                else if (column.Width.GridUnitType == System.Windows.GridUnitType.Pixel)
                {
                    i = 1;
                }
                else if (column.Width.GridUnitType == System.Windows.GridUnitType.Star)
                {
                    i = 2;
                }
                DMUtil.RegPut("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Width.GridUnitType:" + column_index.ToString(), i);
                column_index++;

            }

            int row_index = 0;
            foreach (var row in grid.RowDefinitions)
            {
                DMUtil.RegPut("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Height.Value:" + row_index.ToString(), row.Height.Value.ToString("R", CultureInfo.InvariantCulture));

                int i = 0;
                if (row.Height.GridUnitType == System.Windows.GridUnitType.Auto)
                {
                    i = 0;
                }
                else if (row.Height.GridUnitType == System.Windows.GridUnitType.Pixel)
                {
                    i = 1;
                }
                else if (row.Height.GridUnitType == System.Windows.GridUnitType.Star)
                {
                    i = 2;
                }

                DMUtil.RegPut("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Height.GridUnitType:" + row_index.ToString(), i);


                row_index++;
            }

            // Saved2 marks that rows were stored as well, and LoadPlacement checks it before
            // restoring rows.
            DMUtil.RegPut("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2", true);

        }

        public static void LoadPlacement(this Grid grid, string sExtraName = "")
        {
            DependencyObject top_level = GetTopLevelControl(grid);

            // This if controls the column loop below. Columns are restored when either the Saved2
            // or the Saved marker is set, while rows need Saved2.
            if (DMUtil.RegGetBool("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2") || 
                DMUtil.RegGetBool("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Saved"))
            for (int column_index = 0; column_index < grid.ColumnDefinitions.Count; column_index++)
            {
                var grid_unit_type = DMUtil.RegGetLong("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Width.GridUnitType:" + column_index.ToString());

                // Any code other than 0, 1 or 2 leaves the column as Auto.
                var grid_unit_type2 = GridUnitType.Auto;
                if (grid_unit_type == 0)
                {
                    grid_unit_type2 = GridUnitType.Auto;
                }
                else if (grid_unit_type == 1)
                {
                    grid_unit_type2 = GridUnitType.Pixel;
                }
                else if (grid_unit_type == 2)
                {
                    grid_unit_type2 = GridUnitType.Star;
                }

                // Values are restored by position, so they apply to columns in the order they were
                // written.
                grid.ColumnDefinitions[column_index].Width = new GridLength(
                    DMUtil.RegGetDouble("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Width.Value:" + column_index.ToString()), grid_unit_type2);
            }

            // Without Saved2, row heights are left as they are.
            if (DMUtil.RegGetBool("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2"))
                for (int row_index = 0; row_index < grid.RowDefinitions.Count; row_index++)
                {
                    var grid_unit_type = DMUtil.RegGetLong("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Height.GridUnitType:" + row_index.ToString());

                    var grid_unit_type2 = GridUnitType.Auto;
                    if (grid_unit_type == 0)
                    {
                        grid_unit_type2 = GridUnitType.Auto;
                    }
                    else if (grid_unit_type == 1)
                    {
                        grid_unit_type2 = GridUnitType.Pixel;
                    }
                    else if (grid_unit_type == 2)
                    {
                        grid_unit_type2 = GridUnitType.Star;
                    }

                    grid.RowDefinitions[row_index].Height = new GridLength(
                        DMUtil.RegGetDouble("GridPlacement:" + top_level.GetType().Name + sExtraName + ":" + grid.Name + ":Height.Value:" + row_index.ToString()), grid_unit_type2);
                }
        }

        /// <summary>
        /// Walks VisualTreeHelper parents up to the root and returns it. A control with no visual
        /// parent gives null, not itself.
        /// </summary>
        public static DependencyObject GetTopLevelControl(DependencyObject control)
        {
            // Find top level window
            DependencyObject tmp = control;
            DependencyObject parent = null;
            while ((tmp = System.Windows.Media.VisualTreeHelper.GetParent(tmp)) != null)
            {
                parent = tmp;
            }
            return parent;
        }




        /// <summary>
        /// ComponentManager.ApplicationWindow is the Revit main window handle. Owning the dialog
        /// keeps it above Revit and lets CenterOwner place it over that window.
        /// </summary>
        public static void SetRevitAsOwner(this Window window)
        {
            var helper = new WindowInteropHelper(window);
            helper.Owner = ComponentManager.ApplicationWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Returns true when Escape is not held down at the moment of the call, and false while it
        /// is.
        /// </summary>
        public static bool IsCancelButtonPress()
        {
            var key_is_down = Keyboard.IsKeyDown(Key.Escape);
            return !key_is_down;
        }

        /// <summary>
        /// Shows a Yes/No warning dialog with No as the default, so pressing Enter keeps the
        /// changes. It returns true only for Yes.
        /// </summary>
        public static bool ConfirmDiscardChanges(string dialogName)
        {
            TaskDialog mainDialog = new TaskDialog("FireBIM");
            mainDialog.TitleAutoPrefix = false;
            mainDialog.MainInstruction = "Discard changes to "+dialogName+"?";
            mainDialog.MainContent =
                 "Your changes have not been saved.\n\nTo save your changes, select No to close this message, then press OK to save and exit.";
            mainDialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            mainDialog.DefaultButton = TaskDialogResult.No;
            mainDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;

            return (mainDialog.Show() == TaskDialogResult.Yes);
        }

        /// <summary>
        /// Searches depth-first: it checks this level's generator for the item's container, then
        /// recurses into each child container. Containers not yet generated come back null and end
        /// that branch.
        /// </summary>
        public static TreeViewItem FindTreeItem(ItemsControl ic, object o)
        {
            if (ic == null)
                return null;

            TreeViewItem tvi = ic.ItemContainerGenerator.ContainerFromItem(o) as TreeViewItem;
            if (tvi != null)
                return tvi;

            foreach (object o2 in ic.Items)
            {
                TreeViewItem tvi2 = ic.ItemContainerGenerator.ContainerFromItem(o2) as TreeViewItem;
                tvi = FindTreeItem(tvi2, o);
                if (tvi != null)
                    return tvi;
            }
            return null;
        }

        /// <summary>
        /// Returns false for a null item or when no generated container holds it, and otherwise
        /// selects that container.
        /// </summary>
        public static bool SetTreeItem(System.Windows.Controls.TreeView tv, object o)
        {
            if (o != null)
            {
                tv.UpdateLayout(); // Workaround. If we don't do this a child may have no parent.
                TreeViewItem tvi = WPFUtil.FindTreeItem(tv, o);
                if (tvi != null)
                {
                    tvi.IsSelected = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the data item, not the container, of the first selected TreeViewItem found
        /// depth-first, or null.
        /// </summary>
        public static object FindTreeSelected(ItemsControl ic)
        {
            if (ic == null)
                return null;
            for (int i = 0; i < ic.Items.Count; i++)
            {
                TreeViewItem tvi = ic.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (tvi != null && tvi.IsSelected)
                    return ic.Items[i];
                // An ungenerated child gives a null container, which the recursive call turns into
                // null.
                var found = FindTreeSelected(tvi);
                if (found != null)
                    return found;
            }
            return null;
        }



        /// <summary>
        /// Doubles underscores because WPF treats a single underscore in label content as an
        /// access-key marker. For example, "A_B" becomes "A__B" and shows as A_B.
        /// </summary>
        public static string ToWPFLabel(this string s)
        {
            return s.Replace("_", "__");
        }

    }
}
