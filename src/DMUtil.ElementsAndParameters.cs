using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Elements: where an instance sits, its parameters, and which elements this user holds in a
    /// workshared project.
    /// </summary>
    public static partial class DMUtil
    {
        #region Placement

        /// <summary>
        /// The point an instance is placed at, or null for an instance without a point location.
        /// </summary>
        public static XYZ InsertionPoint(this FamilyInstance fi)
        {
            return (fi?.Location as LocationPoint)?.Point;
        }

        /// <summary>
        /// The middle of the instance's box, or its insertion point when it has no box.
        /// </summary>
        public static XYZ CenterPoint(FamilyInstance fi)
        {
            BoundingBoxXYZ box = fi.get_BoundingBox(null);
            if (box == null)
                return InsertionPoint(fi);
            return (box.Min + box.Max) / 2.0;
        }

        /// <summary>
        /// The instance's rotation in the plane, in radians (0 without a point location).
        /// </summary>
        public static double GetRotation(this FamilyInstance fi)
        {
            return (fi?.Location as LocationPoint)?.Rotation ?? 0.0;
        }

        public static void Move(Element e, XYZ offset)
        {
            Move(e, offset, false);
        }

        /// <summary>
        /// Moves the element (an instance, a tag, a text note) by the offset, in a transaction of its
        /// own when none is open; a zero offset changes nothing. Moving never snaps here, so bNoSnap
        /// changes nothing either.
        /// </summary>
        public static void Move(Element e, XYZ offset, bool bNoSnap)
        {
            if (offset == null || offset.IsZeroLength())
                return;
            using (Transaction transaction = new Transaction(e.Document, "Move"))
            {
                bool bStarted = transaction.StartIfModifiable(e.Document);
                ElementTransformUtils.MoveElement(e.Document, e.Id, offset);
                transaction.CommitIfStarted(e.Document, bStarted);
            }
        }

        /// <summary>
        /// Moves the element by the vector from one point to another.
        /// </summary>
        public static void Move(Element e, XYZ pFrom, XYZ pTo)
        {
            Move(e, pTo - pFrom, false);
        }

        /// <summary>
        /// The box of the element in the view; an element without one gets an empty box at its
        /// insertion point (or the origin), so callers never see null.
        /// </summary>
        public static BoundingBoxXYZ BoundingBoxNotNull(this Element e, View view)
        {
            BoundingBoxXYZ box = e.get_BoundingBox(view);
            if (box != null)
                return box;
            XYZ p = (e.Location as LocationPoint)?.Point ?? XYZ.Zero;
            return new BoundingBoxXYZ { Min = p, Max = p };
        }

        /// <summary>
        /// The element as a family instance, or null. It takes any object, as the items of an
        /// ElementSet come untyped.
        /// </summary>
        public static FamilyInstance GetFamilyInstanceFromElement(this object e)
        {
            return e as FamilyInstance;
        }

        /// <summary>
        /// True when the document's active view is a drafting view; says so to the user when not.
        /// </summary>
        public static bool IsDraftingView(this Document doc)
        {
            return IsDraftingView(doc.ActiveView, true);
        }

        public static bool IsDraftingView(this View view, bool bDisplayError)
        {
            if (view != null && view.ViewType == ViewType.DraftingView)
                return true;
            if (bDisplayError)
                MessageBox("You cannot run this command in the current view.", "Make a drafting view the active view and run the command again.");
            return false;
        }

        #endregion

        #region Parameters

        /// <summary>
        /// Stores a value in a parameter in its own storage type. A missing or read-only parameter
        /// is left alone.
        /// </summary>
        private static void SetValue(Parameter p, object value)
        {
            if (p == null || p.IsReadOnly)
                return;
            switch (p.StorageType)
            {
                case StorageType.Double:
                    p.Set(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case StorageType.Integer:
                    p.Set(value is bool b ? (b ? 1 : 0) : Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    break;
                case StorageType.String:
                    p.Set(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case StorageType.ElementId:
                    if (value is ElementId id) p.Set(id);
                    break;
            }
        }

        public static void SetParam(this Element e, Guid guid, double value)
        {
            SetValue(e.get_Parameter(guid), value);
        }

        public static void SetParam(this Element e, Guid guid, int value)
        {
            SetValue(e.get_Parameter(guid), value);
        }

        /// <summary>
        /// Writes text to a shared parameter. Unless bForce is set, a value equal to the stored one
        /// is not written again; with it the write always happens (even of an empty text).
        /// </summary>
        public static void SetParam(this Element e, Guid guid, string value, bool bForce)
        {
            Parameter p = e.get_Parameter(guid);
            if (p == null)
                return;
            if (!bForce && p.StorageType == StorageType.String && (p.AsString() ?? "") == (value ?? ""))
                return;
            SetValue(p, value ?? "");
        }

        public static void SetParam(this Element e, string sName, double value)
        {
            SetValue(e.LookupParameter(sName), value);
        }

        public static void SetParam(this Element e, string sName, bool value)
        {
            SetValue(e.LookupParameter(sName), value ? 1 : 0);
        }

        public static void SetParam(this Element e, BuiltInParameter bip, int value)
        {
            SetValue(e.get_Parameter(bip), value);
        }

        public static void SetParam(this Element e, BuiltInParameter bip, double value)
        {
            SetValue(e.get_Parameter(bip), value);
        }

        public static void SetParam(this Element e, BuiltInParameter bip, string value)
        {
            SetValue(e.get_Parameter(bip), value ?? "");
        }

        public static double GetParamDouble(Element e, string sName)
        {
            return e.LookupParameter(sName)?.AsDouble() ?? 0.0;
        }

        public static double GetParamDouble(Element e, BuiltInParameter bip)
        {
            return e.get_Parameter(bip)?.AsDouble() ?? 0.0;
        }

        /// <summary>
        /// The text of a parameter, "" when the element does not have it.
        /// </summary>
        public static string GetParamString(Element e, Guid guid)
        {
            return ParamText(e.get_Parameter(guid));
        }

        public static string GetParamString(Element e, BuiltInParameter bip)
        {
            return ParamText(e.get_Parameter(bip));
        }

        private static string ParamText(Parameter p)
        {
            if (p == null) return "";
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
        }

        public static int GetParamInt(Element e, BuiltInParameter bip)
        {
            return e.get_Parameter(bip)?.AsInteger() ?? 0;
        }

        public static ElementId GetParamId(Element e, BuiltInParameter bip)
        {
            return e.get_Parameter(bip)?.AsElementId() ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// The value of the element's parameter of that name as a number, whatever the parameter
        /// keeps: a number as stored, text read as a number (0 when it is none), 0 when the
        /// element has no such parameter. bLookInType: when the instance has no parameter of that
        /// name, its type's is read. bAsDisplayed: the value as the project shows it (its value
        /// text read as a number) instead of the stored value.
        /// </summary>
        public static double GetParamReturnDouble(this Element e, string sName, bool bLookInType = false, bool bAsDisplayed = false)
        {
            Parameter p = FindParam(e, sName, bLookInType);
            if (p == null) return 0.0;
            if (bAsDisplayed || p.StorageType == StorageType.String)
                return LeadingNumber(bAsDisplayed ? p.AsValueString() : p.AsString());
            if (p.StorageType == StorageType.Double) return p.AsDouble();
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            return 0.0;
        }

        /// <summary>
        /// The text of the element's parameter of that name, "" when it has none. bLookInType:
        /// when the instance has no parameter of that name, its type's is read.
        /// </summary>
        public static string GetParamReturnString(this Element e, string sName, bool bLookInType = false)
        {
            return ParamText(FindParam(e, sName, bLookInType));
        }

        private static Parameter FindParam(Element e, string sName, bool bLookInType)
        {
            if (e == null || string.IsNullOrEmpty(sName)) return null;
            Parameter p = e.LookupParameter(sName);
            if (p == null && bLookInType)
                p = e.Document?.GetElement(e.GetTypeId())?.LookupParameter(sName);
            return p;
        }

        private static double LeadingNumber(string s)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
            return m.Success && double.TryParse(m.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0.0;
        }

        /// <summary>
        /// The value of a family parameter for the current type of a family document (0 when the
        /// family has no such parameter or the type no value).
        /// </summary>
        public static double GetParamDouble(Document famDoc, string sName)
        {
            FamilyManager fm = famDoc.FamilyManager;
            FamilyParameter fp = fm?.get_Parameter(sName);
            if (fp == null || fm.CurrentType == null)
                return 0.0;
            return fm.CurrentType.AsDouble(fp) ?? 0.0;
        }

        /// <summary>
        /// Makes the type of that name the current type of the family document (in the caller's
        /// transaction). A name the family does not have changes nothing.
        /// </summary>
        public static void SetFamilyType(Document famDoc, string sTypeName)
        {
            FamilyManager fm = famDoc.FamilyManager;
            FamilyType type = fm?.Types.Cast<FamilyType>().FirstOrDefault(t => t.Name == sTypeName);
            if (type != null && fm.CurrentType != type)
                fm.CurrentType = type;
        }

        /// <summary>
        /// Gives the opened family document the instance's type and the values of the instance's
        /// parameters that the family has under the same name and storage, so that the family's
        /// graphics are laid out as the instance shows them.
        /// </summary>
        public static void UpdateFamilyGraphicsParameters(Document famDoc, FamilyInstance fi)
        {
            FamilyManager fm = famDoc.FamilyManager;
            if (fm == null)
                return;
            using (Transaction t = new Transaction(famDoc, "Update graphics parameters"))
            {
                t.Start();
                if (fi.Symbol != null)
                    SetFamilyType(famDoc, fi.Symbol.Name);
                if (fm.CurrentType != null)
                {
                    foreach (Parameter p in fi.Parameters)
                    {
                        FamilyParameter fp = fm.get_Parameter(p.Definition.Name);
                        if (fp == null || fp.StorageType != p.StorageType || !p.HasValue)
                            continue;
                        switch (p.StorageType)
                        {
                            case StorageType.Double: fm.Set(fp, p.AsDouble()); break;
                            case StorageType.Integer: fm.Set(fp, p.AsInteger()); break;
                            case StorageType.String: fm.Set(fp, p.AsString() ?? ""); break;
                        }
                    }
                }
                t.Commit();
            }
        }

        /// <summary>
        /// The value of one shared or family parameter of an instance, kept while the instance is
        /// replaced or its type changed.
        /// </summary>
        public class ParameterInfo
        {
            public string Name;
            public Guid Guid;
            public bool IsShared;
            public StorageType StorageType;
            public object Value;
        }

        /// <summary>
        /// The values of the instance's writable shared and family parameters (built-in ones are
        /// left out).
        /// </summary>
        public static List<ParameterInfo> SaveSharedAndFamilyParameters(FamilyInstance fi)
        {
            var list = new List<ParameterInfo>();
            foreach (Parameter p in fi.Parameters)
            {
                if (p.IsReadOnly || p.Definition is InternalDefinition id && id.BuiltInParameter != BuiltInParameter.INVALID)
                    continue;
                object value;
                switch (p.StorageType)
                {
                    case StorageType.Double: value = p.AsDouble(); break;
                    case StorageType.Integer: value = p.AsInteger(); break;
                    case StorageType.String: value = p.AsString(); break;
                    case StorageType.ElementId: value = p.AsElementId(); break;
                    default: continue;
                }
                list.Add(new ParameterInfo
                {
                    Name = p.Definition.Name,
                    IsShared = p.IsShared,
                    Guid = p.IsShared ? p.GUID : Guid.Empty,
                    StorageType = p.StorageType,
                    Value = value,
                });
            }
            return list;
        }

        /// <summary>
        /// Writes saved values back to the parameters of the same name (or GUID) that the instance
        /// has.
        /// </summary>
        public static void RestoreSharedAndFamilyParameters(FamilyInstance fi, List<ParameterInfo> parameters)
        {
            foreach (ParameterInfo info in parameters)
            {
                Parameter p = info.IsShared ? fi.get_Parameter(info.Guid) : fi.LookupParameter(info.Name);
                if (p == null || p.StorageType != info.StorageType)
                    continue;
                if (info.Value == null && p.StorageType == StorageType.String)
                {
                    SetValue(p, "");
                    continue;
                }
                if (info.Value != null)
                    SetValue(p, info.Value);
            }
        }

        /// <summary>
        /// Copies the shared and family parameter values of one instance to another.
        /// </summary>
        public static void CopySharedAndFamilyParameters(FamilyInstance fiTo, FamilyInstance fiFrom)
        {
            RestoreSharedAndFamilyParameters(fiTo, SaveSharedAndFamilyParameters(fiFrom));
        }

        #endregion

        #region Project options

        /// <summary>
        /// The text note type named by a project option, or InvalidElementId when the option is
        /// empty or names no text note type.
        /// </summary>
        public static ElementId GetTextNoteTypeId(string sOptionName, Document doc)
        {
            string sName = ElementInfo.GetDocumentInfo(doc).GetString(sOptionName);
            if (string.IsNullOrEmpty(sName))
                return ElementId.InvalidElementId;
            Element type = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).ToElements()
                .FirstOrDefault(t => t.Name == sName);
            return type?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// The line style (a projection style under Lines) named by a project option, or null when
        /// the option is empty or names no line style.
        /// </summary>
        public static GraphicsStyle GetLineType(string sOptionName, Document doc)
        {
            string sName = ElementInfo.GetDocumentInfo(doc).GetString(sOptionName);
            if (string.IsNullOrEmpty(sName))
                return null;
            return new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).ToElements()
                .OfType<GraphicsStyle>()
                .FirstOrDefault(s => s.Name == sName
                    && s.GraphicsStyleType == GraphicsStyleType.Projection
                    && s.GraphicsStyleCategory?.Parent?.BuiltInCategory == BuiltInCategory.OST_Lines);
        }

        /// <summary>
        /// Notes in the add-in's log that a project was brought up to a schema version.
        /// </summary>
        public static void LogSchemaVersion(Document doc, int iVersion)
        {
            DesktopLog.Log("Project '" + doc.Title + "' updated to schema version " + iVersion.ToString(CultureInfo.InvariantCulture) + ".");
        }

        #endregion

        #region Worksharing

        /// <summary>
        /// While a WorkeshareCaches is open: the elements (by id) this user is known to hold, so
        /// that each is checked out at most once. Null when no cache is open.
        /// </summary>
        public static Dictionary<int, bool> cache_elementCheckedout;

        /// <summary>
        /// Opens the worksharing cache for a command; caches opened inside share the outer one,
        /// and the last one closed drops it.
        /// </summary>
        public sealed class WorkeshareCaches : IDisposable
        {
            private static int iCacheCount;
            private bool bDisposed;

            public WorkeshareCaches()
            {
                iCacheCount++;
                if (iCacheCount == 1)
                    cache_elementCheckedout = new Dictionary<int, bool>();
            }

            public void Dispose()
            {
                if (bDisposed)
                    return;
                bDisposed = true;
                iCacheCount--;
                if (iCacheCount > 0)
                    return;
                cache_elementCheckedout = null;
            }
        }

        /// <summary>
        /// An element this user made (or otherwise holds) is editable: it is recorded in the cache.
        /// </summary>
        public static void MarkEditable(this Element e)
        {
            if (e != null && cache_elementCheckedout != null)
                cache_elementCheckedout[(int)e.Id.Value] = true;
        }

        /// <summary>
        /// Checks out, in one request, the elements of a workshared document that this user does not
        /// hold yet (per the cache), and records the ones obtained.
        /// </summary>
        public static void CheckoutElements(Document doc, List<ElementId> ids)
        {
            if (doc == null || !doc.IsWorkshared || ids == null)
                return;
            var wanted = ids.Where(id => id != null && id != ElementId.InvalidElementId)
                .Where(id => cache_elementCheckedout == null || !cache_elementCheckedout.ContainsKey((int)id.Value))
                .Distinct()
                .ToList();
            if (wanted.Count == 0)
                return;
            ICollection<ElementId> obtained = WorksharingUtils.CheckoutElements(doc, wanted);
            if (cache_elementCheckedout != null)
            {
                foreach (ElementId id in obtained)
                    cache_elementCheckedout[(int)id.Value] = true;
            }
        }

        #endregion
    }
}
