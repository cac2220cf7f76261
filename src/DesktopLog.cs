using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// A plain text log on the user's desktop for support and batch runs: each line time-stamped,
    /// appended to a file named after the add-in.
    /// </summary>
    public static class DesktopLog
    {
        private static readonly object fileLock = new object();

        public static string LogFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                typeof(DesktopLog).Assembly.GetName().Name + ".log");

        public static void Log(string sMessage)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + sMessage + Environment.NewLine;
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line);
                }
                catch (IOException)
                {
                    // A log that cannot be written never stops the command.
                }
                catch (ArgumentException)
                {
                    // no desktop folder: the path is empty
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Logs the layout of the selected elements, one line each: id, category, family and type,
        /// location, rotation and box.
        /// </summary>
        public static void LogSelectedLayoutStructured(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            var ids = uidoc.Selection.GetElementIds();
            var sb = new StringBuilder();
            sb.Append("Layout of ").Append(ids.Count).Append(" selected element(s) in '").Append(doc.Title).Append("'");
            if (doc.ActiveView != null)
                sb.Append(", view '").Append(doc.ActiveView.Name).Append("'");
            Log(sb.ToString());
            foreach (ElementId id in ids.OrderBy(i => i.Value))
            {
                Element e = doc.GetElement(id);
                if (e == null)
                    continue;
                sb.Clear();
                sb.Append("  id=").Append(id.Value);
                sb.Append(" category=").Append(e.Category?.Name ?? "");
                if (e is FamilyInstance fi && fi.Symbol != null)
                    sb.Append(" family=").Append(fi.Symbol.FamilyName).Append(" type=").Append(fi.Symbol.Name);
                else
                    sb.Append(" name=").Append(e.Name);
                if (e.Location is LocationPoint lp)
                    sb.Append(" point=").Append(Format(lp.Point)).Append(" rotation=").Append(lp.Rotation.ToString("0.######", CultureInfo.InvariantCulture));
                BoundingBoxXYZ box = e.get_BoundingBox(doc.ActiveView);
                if (box != null)
                    sb.Append(" min=").Append(Format(box.Min)).Append(" max=").Append(Format(box.Max));
                Log(sb.ToString());
            }
        }

        private static string Format(XYZ p)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.######}, {1:0.######}, {2:0.######})", p.X, p.Y, p.Z);
        }
    }
}
