using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix
{
    /// <summary>
    /// Asking the user for elements and points, and showing them elements.
    /// </summary>
    public static partial class DMUtil
    {
        #region Selecting

        /// <summary>
        /// One family instance. When retryIfCanceled is set and the user already selected exactly
        /// one family instance, that one is taken without a pick and retryAfterCancelClicked is set,
        /// so a caller that cannot use it may ask again (with retryIfCanceled off) for a pick.
        /// Returns null when the pick is cancelled or picks something that is not a family instance.
        /// </summary>
        public static FamilyInstance SelectFamilyInstance(string sPrompt, UIDocument uidoc, bool retryIfCanceled, out bool retryAfterCancelClicked)
        {
            retryAfterCancelClicked = false;
            Document doc = uidoc.Document;
            if (retryIfCanceled)
            {
                var ids = uidoc.Selection.GetElementIds();
                if (ids.Count == 1 && doc.GetElement(ids.First()) is FamilyInstance fiSelected)
                {
                    retryAfterCancelClicked = true;
                    return fiSelected;
                }
            }
            return SelectElement(sPrompt, uidoc) as FamilyInstance;
        }

        /// <summary>
        /// Several family instances: the ones already selected (when retryIfCanceled is set and
        /// there are any; retryAfterCancelClicked then tells so), else the ones the user picks.
        /// Null when the pick is cancelled.
        /// </summary>
        public static List<FamilyInstance> SelectFamilyInstances(string sPrompt, UIDocument uidoc, bool retryIfCanceled, out bool retryAfterCancelClicked)
        {
            retryAfterCancelClicked = false;
            Document doc = uidoc.Document;
            if (retryIfCanceled)
            {
                var selected = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<FamilyInstance>().ToList();
                if (selected.Count > 0)
                {
                    retryAfterCancelClicked = true;
                    return selected;
                }
            }
            try
            {
                return uidoc.Selection.PickObjects(ObjectType.Element, sPrompt)
                    .Select(r => doc.GetElement(r.ElementId)).OfType<FamilyInstance>().ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// The element the user picks, or null when the pick is cancelled.
        /// </summary>
        public static Element SelectElement(string sPrompt, UIDocument uidoc)
        {
            try
            {
                Reference r = uidoc.Selection.PickObject(ObjectType.Element, sPrompt);
                return uidoc.Document.GetElement(r.ElementId);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        public static bool GetSecondPoint(UIDocument uidoc, XYZ ptFirst, out XYZ ptSecond, string sPrompt)
        {
            return GetSecondPoint(uidoc, ptFirst, out ptSecond, sPrompt, false, true);
        }

        public static bool GetSecondPoint(UIDocument uidoc, XYZ ptFirst, out XYZ ptSecond, string sPrompt, bool bCanEnd)
        {
            return GetSecondPoint(uidoc, ptFirst, out ptSecond, sPrompt, bCanEnd, true);
        }

        /// <summary>
        /// The next point the user picks after ptFirst, in the plane of ptFirst. False when the
        /// user cancels, which also ends a path (bCanEnd) and declines an offered point. Picking
        /// here has no rubber band from ptFirst to draw, so bRubberBand changes nothing.
        /// </summary>
        public static bool GetSecondPoint(UIDocument uidoc, XYZ ptFirst, out XYZ ptSecond, string sPrompt, bool bCanEnd, bool bRubberBand)
        {
            ptSecond = null;
            try
            {
                XYZ p = uidoc.Selection.PickPoint(sPrompt);
                ptSecond = ptFirst == null ? p : new XYZ(p.X, p.Y, ptFirst.Z);
                return true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Lets the user place one instance of the type in the active view and returns it; null
        /// when the user places none.
        /// </summary>
        public static FamilyInstance InsertSingleFamilyInstance(FamilySymbol symbol, UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            var before = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElementIds());
            try
            {
                uidoc.PromptForFamilyInstancePlacement(symbol);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc ends the placement; what was placed stays.
            }
            return new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElements()
                .OfType<FamilyInstance>()
                .Where(fi => !before.Contains(fi.Id) && fi.Symbol?.Id == symbol.Id)
                .OrderBy(fi => fi.Id.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Opens a copy of the family's document for editing (the caller closes it). Opening a
        /// family raises no warnings through the API, so there are none to answer here.
        /// </summary>
        public static Document EditFamilyWithoutWarnings(Document doc, Family family)
        {
            return doc.EditFamily(family);
        }

        #endregion

        #region Highlighting

        public static ElementSet ListToElementSet(List<FamilyInstance> list)
        {
            var set = new ElementSet();
            foreach (FamilyInstance fi in list)
                set.Insert(fi);
            return set;
        }

        /// <summary>
        /// Selects the elements, so they show highlighted, and tells the user why.
        /// </summary>
        public static void HighlightDevice(UIDocument uidoc, List<FamilyInstance> list, string sMessage)
        {
            Highlight(uidoc, list.Where(fi => fi != null).Select(fi => fi.Id).ToList());
            MessageBox(sMessage);
        }

        public static void HighlightDevice(UIDocument uidoc, FamilyInstance fi, string sMessage)
        {
            HighlightDevice(uidoc, fi.Id, sMessage);
        }

        public static void HighlightDevice(UIDocument uidoc, ElementId id, string sMessage)
        {
            Highlight(uidoc, new List<ElementId> { id });
            MessageBox(sMessage);
        }

        /// <summary>
        /// Highlights the elements while asking the user to choose between two answers; returns 1
        /// or 2, or 0 when the dialog was cancelled.
        /// </summary>
        public static int HighlightDeviceTaskDialog(UIDocument uidoc, ElementSet elements, string sInstruction, string sContent, string sLink1, string sLink2)
        {
            Highlight(uidoc, elements.Cast<Element>().Select(e => e.Id).ToList());
            return DoTaskDialog(sInstruction, sContent, sLink1, sLink2, 1, true);
        }

        private static void Highlight(UIDocument uidoc, List<ElementId> ids)
        {
            uidoc.Selection.SetElementIds(ids.Where(id => id != null && id != ElementId.InvalidElementId).ToList());
        }

        #endregion
    }
}
