using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Helpers shared by the whole add-in: messages and task dialogs, the user options kept in the
    /// registry, install and customization paths, text to number conversions, the plane geometry of
    /// the riser drawing and the parameter helpers on elements.
    /// </summary>
    public static partial class DMUtil
    {
        /// <summary>
        /// The add-in's own name (its assembly), used as the title of its messages and as the key
        /// of its user options.
        /// </summary>
        private static readonly string sProgramName = typeof(DMUtil).Assembly.GetName().Name;

        public static readonly double root3 = Math.Sqrt(3.0);

        #region Messages

        public static void MessageBox(string sMessage)
        {
            MessageBox(sMessage, "");
        }

        /// <summary>
        /// The first text is the main instruction, the second the detail under it.
        /// </summary>
        public static void MessageBox(string sMessage, string sDetail)
        {
            TaskDialog td = new TaskDialog(sProgramName);
            td.TitleAutoPrefix = false;
            td.MainInstruction = sMessage;
            td.MainContent = sDetail ?? "";
            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.Show();
        }

        public static void MessageBoxError(string sMessage)
        {
            TaskDialog td = new TaskDialog(sProgramName + " Error");
            td.TitleAutoPrefix = false;
            td.MainInstruction = sMessage;
            td.MainIcon = TaskDialogIcon.TaskDialogIconError;
            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.Show();
        }

        public static void MessageBoxWarning(string sMessage)
        {
            TaskDialog td = new TaskDialog(sProgramName + " Warning");
            td.TitleAutoPrefix = false;
            td.MainInstruction = sMessage;
            td.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.Show();
        }

        /// <summary>
        /// Shows up to four command links and returns the number of the one chosen (1 to 4), or 0
        /// when the dialog was cancelled or closed. Empty link texts are not shown. iDefault is the
        /// number of the link that Enter picks; bCancel adds a Cancel button.
        /// </summary>
        public static int DoTaskDialog(string sInstruction, string sContent, string sLink1, bool bCancel)
        {
            return DoTaskDialog(sInstruction, sContent, new[] { sLink1 }, 1, bCancel);
        }

        public static int DoTaskDialog(string sInstruction, string sContent, string sLink1, string sLink2, int iDefault, bool bCancel)
        {
            return DoTaskDialog(sInstruction, sContent, new[] { sLink1, sLink2 }, iDefault, bCancel);
        }

        public static int DoTaskDialog(string sInstruction, string sContent, string sLink1, string sLink2, string sLink3, int iDefault, bool bCancel)
        {
            return DoTaskDialog(sInstruction, sContent, new[] { sLink1, sLink2, sLink3 }, iDefault, bCancel);
        }

        public static int DoTaskDialog(string sInstruction, string sContent, string sLink1, string sLink2, string sLink3, string sLink4, int iDefault, bool bCancel)
        {
            return DoTaskDialog(sInstruction, sContent, new[] { sLink1, sLink2, sLink3, sLink4 }, iDefault, bCancel);
        }

        /// <summary>
        /// Four links and no Cancel: the answer is always one of the links shown.
        /// </summary>
        public static int DoTaskDialog(string sInstruction, string sContent, string sLink1, string sLink2, string sLink3, string sLink4)
        {
            return DoTaskDialog(sInstruction, sContent, new[] { sLink1, sLink2, sLink3, sLink4 }, 1, false);
        }

        private static int DoTaskDialog(string sInstruction, string sContent, string[] links, int iDefault, bool bCancel)
        {
            TaskDialog td = new TaskDialog(sProgramName);
            td.TitleAutoPrefix = false;
            td.MainInstruction = sInstruction;
            td.MainContent = sContent ?? "";
            for (int i = 0; i < links.Length; i++)
            {
                if (!string.IsNullOrEmpty(links[i]))
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1 + i, links[i]);
            }
            td.CommonButtons = bCancel ? TaskDialogCommonButtons.Cancel : TaskDialogCommonButtons.None;
            td.AllowCancellation = bCancel;
            if (iDefault >= 1 && iDefault <= links.Length && !string.IsNullOrEmpty(links[iDefault - 1]))
                td.DefaultButton = TaskDialogResult.CommandLink1 + (iDefault - 1);

            TaskDialogResult result = td.Show();
            if (result >= TaskDialogResult.CommandLink1 && result <= TaskDialogResult.CommandLink4)
                return result - TaskDialogResult.CommandLink1 + 1;
            return 0;
        }

        /// <summary>
        /// Tells the user what to send and opens a new mail to support with the subject and body
        /// filled in.
        /// </summary>
        public static void EmailTaskDialog(string sInstruction, string sContent, string sSubject, string sBody)
        {
            TaskDialog td = new TaskDialog(sProgramName);
            td.TitleAutoPrefix = false;
            td.MainInstruction = sInstruction;
            td.MainContent = sContent ?? "";
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send email to support");
            td.CommonButtons = TaskDialogCommonButtons.Cancel;
            if (td.Show() != TaskDialogResult.CommandLink1)
                return;
            string mailto = "mailto:support@vendor.example?subject=" + Uri.EscapeDataString(sSubject ?? "") +
                "&body=" + Uri.EscapeDataString(sBody ?? "");
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailto) { UseShellExecute = true });
            }
            catch (Exception)
            {
                MessageBox("Error sending email.\n\nManually send an email to support@vendor.example.", sBody);
            }
        }

        #endregion

        #region Registry

        /// <summary>
        /// Values written while there is no registry (off Windows); they last for the process.
        /// </summary>
        private static readonly Dictionary<string, string> regMemory = new Dictionary<string, string>();

        private static string RegKeyPath => @"Software\" + sProgramName;

        private static string RegRead(string sName)
        {
            if (OperatingSystem.IsWindows())
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKeyPath))
                    return key?.GetValue(sName)?.ToString();
            }
            lock (regMemory)
                return regMemory.TryGetValue(sName, out string s) ? s : null;
        }

        private static void RegWrite(string sName, string sValue)
        {
            if (OperatingSystem.IsWindows())
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKeyPath))
                    key.SetValue(sName, sValue);
                return;
            }
            lock (regMemory)
                regMemory[sName] = sValue;
        }

        public static void RegPut(string sName, string sValue)
        {
            RegWrite(sName, sValue ?? "");
        }

        public static void RegPut(string sName, bool bValue)
        {
            RegWrite(sName, bValue ? "1" : "0");
        }

        public static void RegPut(string sName, int iValue)
        {
            RegWrite(sName, iValue.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns "" when the value was never written.
        /// </summary>
        public static string RegGetStr(string sName)
        {
            return RegRead(sName) ?? "";
        }

        public static bool RegGetBool(string sName)
        {
            return RegGetBool(sName, false);
        }

        public static bool RegGetBool(string sName, bool bDefault)
        {
            string s = RegRead(sName);
            if (string.IsNullOrEmpty(s))
                return bDefault;
            if (bool.TryParse(s, out bool b))
                return b;
            return atoi(s) != 0;
        }

        public static long RegGetLong(string sName)
        {
            return long.TryParse(RegRead(sName), NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l : 0;
        }

        public static double RegGetDouble(string sName)
        {
            return double.TryParse(RegRead(sName), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
        }

        #endregion

        #region Files

        /// <summary>
        /// A file installed beside the add-in's assembly.
        /// </summary>
        public static string InstallFilePath(string sFile)
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(dir, sFile.TrimStart('\\', '/'));
        }

        /// <summary>
        /// Makes (when missing) the default customization folder under the user's application
        /// data, puts in it the riser tables installed with the add-in that it lacks, and returns
        /// its path.
        /// </summary>
        public static string CreateCustomizationFolder(string sName)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), sName, "Customization");
            Directory.CreateDirectory(path);
            foreach (string sFile in new[] { OneLineDiagram.EquipmentFileName, OneLineDiagram.FeedersFileName })
                if (!File.Exists(Path.Combine(path, sFile)) && File.Exists(InstallFilePath(sFile)))
                    File.Copy(InstallFilePath(sFile), Path.Combine(path, sFile));
            return path;
        }

        /// <summary>
        /// The folder of the document's file, or the user's documents folder for a document that
        /// was never saved.
        /// </summary>
        public static string GetDirectoryPath(Document doc)
        {
            string dir = string.IsNullOrEmpty(doc?.PathName) ? "" : Path.GetDirectoryName(doc.PathName);
            return string.IsNullOrEmpty(dir) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : dir;
        }

        #endregion

        #region Text

        private static readonly Regex rxFloat = new Regex(@"^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
        private static readonly Regex rxInt = new Regex(@"^\s*[-+]?\d+");

        /// <summary>
        /// The number at the start of the text, 0 when there is none ("12.5 ft" gives 12.5). A
        /// value that is already a number is taken as it is; any other value by its text.
        /// </summary>
        public static double atof(object value)
        {
            if (value is IConvertible && !(value is string) && !(value is char) && !(value is bool))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            string s = value?.ToString();
            if (s == null) return 0.0;
            Match m = rxFloat.Match(s);
            return m.Success && double.TryParse(m.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
        }

        /// <summary>
        /// The whole number at the start of the text, 0 when there is none. A value that is
        /// already a whole number is taken as it is; any other value by its text.
        /// </summary>
        public static int atoi(object value)
        {
            if (value is int || value is long || value is short || value is byte)
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            string s = value?.ToString();
            if (s == null) return 0;
            Match m = rxInt.Match(s);
            return m.Success && int.TryParse(m.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;
        }

        /// <summary>
        /// Line breaks become single spaces (transaction names are one line).
        /// </summary>
        public static string RemoveLinebreaks(this string s)
        {
            if (s == null) return null;
            return Regex.Replace(s, @"\s*(\r\n|\r|\n)\s*", " ").Trim();
        }

        /// <summary>
        /// Keeps only the digits and the first decimal point.
        /// </summary>
        public static string StripToPositiveNumber(string s)
        {
            if (s == null) return "";
            var sb = new System.Text.StringBuilder();
            bool bPoint = false;
            foreach (char c in s)
            {
                if (char.IsDigit(c)) sb.Append(c);
                else if (c == '.' && !bPoint) { sb.Append(c); bPoint = true; }
            }
            return sb.ToString();
        }

        public static string StripNegativeSign(string s)
        {
            return s?.Replace("-", "") ?? "";
        }

        /// <summary>
        /// The singular text for a count of exactly one, else the plural text. The count may be a
        /// number or the text of one.
        /// </summary>
        public static string MakePlural(object count, string sSingular, string sPlural)
        {
            double d = count is IConvertible && !(count is string)
                ? Convert.ToDouble(count, CultureInfo.InvariantCulture)
                : atof(count?.ToString());
            return d == 1.0 ? sSingular : sPlural;
        }

        public static string EnsureUniqueName(string sName, List<string> names)
        {
            return EnsureUniqueName(sName, names, 2);
        }

        /// <summary>
        /// The name itself when no name in the list matches it, else the name followed by the
        /// first free number from iStart ("Name 2", "Name 3", ...). Names match ignoring case.
        /// </summary>
        public static string EnsureUniqueName(string sName, List<string> names, int iStart)
        {
            var taken = new HashSet<string>(names.Where(n => n != null), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(sName))
                return sName;
            for (int i = iStart; ; i++)
            {
                string s = sName + " " + i.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(s))
                    return s;
            }
        }

        /// <summary>
        /// Natural order ("A2" before "A10"), for Comparison&lt;string&gt;.
        /// </summary>
        public static int StringCompare(string left, string right)
        {
            using (var comparer = new NaturalComparer())
                return comparer.Compare(left, right);
        }

        /// <summary>
        /// The reverse of an index to name map: each name with its index. A name that occurs more
        /// than once keeps its first index.
        /// </summary>
        public static IDictionary<string, int> CreateIndexMap(IDictionary<int, string> map)
        {
            var result = new Dictionary<string, int>();
            foreach (var kv in map.OrderBy(kv => kv.Key))
            {
                if (kv.Value != null && !result.ContainsKey(kv.Value))
                    result.Add(kv.Value, kv.Key);
            }
            return result;
        }

        /// <summary>
        /// Compares text in natural order: runs of digits compare by their value, the rest ignoring
        /// case, so "Circuit 2" comes before "Circuit 10". Other objects compare by their text
        /// (ToString), so lists of named items sort by name.
        /// </summary>
        public sealed class NaturalComparer : IComparer<string>, IComparer<object>, IDisposable
        {
            private static readonly Regex rxChunks = new Regex(@"(\d+)");

            public int Compare(object x, object y)
            {
                return Compare(x?.ToString(), y?.ToString());
            }

            public int Compare(string x, string y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                string[] a = rxChunks.Split(x);
                string[] b = rxChunks.Split(y);
                for (int i = 0; i < a.Length && i < b.Length; i++)
                {
                    if (a[i] == b[i]) continue;
                    // Split puts the digit runs at the odd places.
                    if (i % 2 == 1)
                    {
                        string na = a[i].TrimStart('0'), nb = b[i].TrimStart('0');
                        if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                        int c = string.CompareOrdinal(na, nb);
                        if (c != 0) return c;
                        c = a[i].Length.CompareTo(b[i].Length);
                        if (c != 0) return c;
                    }
                    else
                    {
                        int c = string.Compare(a[i], b[i], StringComparison.OrdinalIgnoreCase);
                        if (c != 0) return c;
                    }
                }
                int cl = a.Length.CompareTo(b.Length);
                return cl != 0 ? cl : string.CompareOrdinal(x, y);
            }

            public void Dispose()
            {
            }
        }

        #endregion
    }
}
