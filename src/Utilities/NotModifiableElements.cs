/*
 * Collects elements that could not be modified, together with the worksharing owner who has each
 * one checked out, and reports them to the user. NotModifiableSingleton keeps two lists. The
 * general list is filled by AddElement and shown in a dialog by Report. The special list is used
 * in this order: StartSpecialCheck, then SpecialCheck or AddSpecialElement per element, then
 * SpecialReport, which builds an owner message and resets the special state. NotModifiableElement
 * snapshots an element's checkout owner and name at construction, and two wrappers are equal when
 * their element ids match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Electrical;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.Utilities
{
    // NotModifiableSingleton
    public sealed class NotModifiableSingleton
    {
        private static readonly NotModifiableSingleton instance;

        /// <summary>
        /// Runs once, when the type is first used, so Instance always returns this one object.
        /// </summary>
        static NotModifiableSingleton()
        {
            instance = new NotModifiableSingleton();
        }

        /// <summary>
        /// Optional predicate applied by GetFilteredElements and Report; null means no filtering.
        /// </summary>
        public Func<NotModifiableElement, bool> reportFilter { get; set; } = null;

        private List<NotModifiableElement> _notModifiableElements = new List<NotModifiableElement>();
        private NotModifiableSingleton() { }

        public static NotModifiableSingleton Instance
        {
            get { return instance; }
        }

        public void AddElement(Element e)
        {
            if (e == null) return;
            // Contains uses the id-based Equals, so an element already listed is not added again.
            // Each call builds fresh wrappers, which reads the checkout owner again.
            if (!_notModifiableElements.Contains(new NotModifiableElement(e))) _notModifiableElements.Add(new NotModifiableElement(e));
        }


        public void ClearCache()
        {
            _notModifiableElements.Clear();
        }

        public List<NotModifiableElement> GetFilteredElements()
        {
            if (_notModifiableElements == null) return new List<NotModifiableElement>();

            // With no filter this is the cache itself, so the final ToList returns a copy and
            // callers cannot change the cache through the result.
            List<NotModifiableElement> reportList = _notModifiableElements;

            if (reportFilter != null) reportList = reportList.Where(reportFilter).ToList();

            return reportList.ToList();
        }

        /// <summary>
        /// Report the elemets on the standard Modifiable Element filters
        /// </summary>
        public void Report()
        {
            if (_notModifiableElements == null) return;
            if (_notModifiableElements.Count == 0) return;

            if ( reportFilter != null)
            {
                // Unlike GetFilteredElements, this replaces the cache with the filtered list, so
                // filtered-out elements are also gone for later calls.
                _notModifiableElements = _notModifiableElements.Where( reportFilter ).ToList();
            }

            UIForm.NotModifiableReportViewModel notModifiableReportViewModel = new UIForm.NotModifiableReportViewModel(_notModifiableElements, null);

            UIForm.NotModifiableReportView report = new UIForm.NotModifiableReportView(notModifiableReportViewModel);

            // ShowDialog blocks until the user closes the report.
            report.ShowDialog();
        }

        // Special cases are built around a special standard
        public Func<Element, bool> specialFunc { get; set; } = null;
        private List<NotModifiableElement> _specialNotModifiableElements = new List<NotModifiableElement>();

        public Func<NotModifiableElement, String> specialToString { get; set; } = null;

        /// <summary>
        /// Must run before SpecialCheck: it clears earlier special results and sets the predicate,
        /// and without a predicate SpecialCheck records nothing.
        /// </summary>
        public void StartSpecialCheck(Func<Element, bool> specialFunc)
        {
            ClearSpecialCache();
            this.specialFunc = specialFunc;
        }

        private void ClearSpecialCache()
        {
            _specialNotModifiableElements.Clear();
        }

        public bool SpecialCheck(Element e)
        {
            if (e == null) return false;

            // Matching elements are added without a duplicate check, unlike AddSpecialElement;
            // repeated owners are merged later in SpecialReport.
            if (specialFunc != null) if (specialFunc(e))
                {
                    _specialNotModifiableElements.Add(new NotModifiableElement(e));
                    return true;
                }

            return false;
        }

        public void AddSpecialElement(Element e)
        {
            if (e == null) return;
            if (!_specialNotModifiableElements.Contains(new NotModifiableElement(e))) _specialNotModifiableElements.Add(new NotModifiableElement(e));
        }

        private String specialToStringFunc(NotModifiableElement e)
        {
            // Uses the caller's formatter when one is set, otherwise
            // NotModifiableElement.ToString.
            if (specialToString != null) return specialToString(e);
            else return e.ToString();
        }

        public void SpecialReport(String errorMessage, String commandName = "Calculate")
        {
            if (_specialNotModifiableElements == null) return;
            if (_specialNotModifiableElements.Count == 0) return;

            // The predicate is cleared so that later SpecialCheck calls record nothing until
            // StartSpecialCheck runs again.
            specialFunc = null;

            List<String> owners = new List<String>();

            foreach (NotModifiableElement e in _specialNotModifiableElements)
            {
                if (!owners.Contains(e.Owner))
                {
                    owners.Add(e.Owner);
                }
            }

            // Owners are deduplicated and then sorted, so each user appears once and in order. For
            // elements owned by B, A, B, the message lists A and then B on separate indented
            // lines.
            owners.Sort();

            String msg = "Elements are checked out by other users.";

            if (owners.Count > 1)
            {
                msg = "Elements are checked out by the following users:\n";

                foreach (String s in owners)
                {
                    msg += "\n    " + s;
                }
            }
            else if (owners.Count > 0)
            {
                // Exactly one distinct owner gives a one-sentence message naming that user.
                msg = "Elements are checked out by user " + owners.First() + ".";
            }
            DMUtil.MessageBox(errorMessage + "\n\n" + msg + "\n\nChanges to the model were saved.\n\nTo update the checked-out elements, have the other user relinquish all their elements. You can then run the \"" + commandName + "\" command again to update them.");
            // The list and formatter are reset only after a report is shown; an empty list returns
            // early and leaves specialFunc set.
            _specialNotModifiableElements.Clear();
            specialToString = null;
        }
    }

    /// <summary>
    /// When an element cannot be modified by ElectroBIM, this class holds the owner
    /// </summary>
    public class NotModifiableElement : IEquatable<NotModifiableElement>
    {
        public Element eNotModifiable { get; private set; }

        public String NameSuffix { get; set; } = "";

        private string _name = "";
        public NotModifiableElement(Element e)
        {
            eNotModifiable = e;

            // Null or invalid elements get an empty owner and name and never reach the worksharing
            // call.
            if (e == null || !e.IsValidObject)
            {
                Owner = "";
                _name = "";
            } 
            else
            {
                // The owner is read once here, so it reflects the checkout status at construction
                // time.
                WorksharingUtils.GetCheckoutStatus(eNotModifiable.Document, eNotModifiable.Id, out string owner);
                Owner = owner;
                _name = eNotModifiable.Name;
            }
        }

        public static NotModifiableElement Create(UIForm.ElementRow row)
        {
            return new NotModifiableElement(row.e);
        }

        public String Owner { get; private set; }
        /// <summary>
        /// Computed again on each read from the element's parameter.
        /// </summary>
        public String LastModifedDate { get => lastModifieddate(); }

        private String lastModifieddate()
        {
            String returnString = "";

            if (eNotModifiable == null || !eNotModifiable.IsValidObject)
            {
                return returnString;
            }

            // A missing parameter yields an empty string, and so does any exception thrown while
            // reading it.
            try
            {
                Parameter p = eNotModifiable.get_Parameter(DMP.SYVAREN_LastModified);

                if ( p != null)
                {
                    returnString = p.AsString();
                }

            }catch(Exception)
            {

            }

            return returnString;
        }

        /// <summary>
        /// SetName replaces only the stored name; the suffix is still appended.
        /// </summary>
        public String Name { get=> _name + NameSuffix; }

        public void SetName(String name)
        {
            _name = name;
        }

        public override string ToString()
        {

            if (eNotModifiable == null)
            {
                return "Element is null";
            }
            else if (!eNotModifiable.IsValidObject)
            {
                return "Element is invalid";
            }

            return eNotModifiable.Name +" is a " + lastModifieddate();
        }

        /// <summary>
        /// Two wrappers are equal when both elements are non-null and valid and have the same id
        /// value; a null or invalid element is never equal to anything.
        /// </summary>
        public bool Equals(NotModifiableElement other)
        {
            if (other == default(NotModifiableElement)) return false;

            if (!(eNotModifiable!= null && eNotModifiable.IsValidObject && other.eNotModifiable != null ) || !other.eNotModifiable.IsValidObject)
            {
                return false;
            }

            if (eNotModifiable.Id.GetIntValue() == other.eNotModifiable.Id.GetIntValue()) return true;

            return false;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null) return false;

            if (!(obj is NotModifiableElement)) return false;

            return Equals(obj as NotModifiableElement);
        }

        public override int GetHashCode()
        {
            // A null element hashes to 0.
            if (eNotModifiable == null)
            {
                return 0;
            }
            return eNotModifiable.GetHashCode();
        }

        public static bool operator ==(NotModifiableElement object1, NotModifiableElement object2)
        {
            if (object1 is null || object2 is null)
                return Object.Equals(object1, object2);

            return object1.Equals(object2);
        }

        public static bool operator !=(NotModifiableElement object1, NotModifiableElement object2)
        {
            if (object1 is null || object2 is null)
                return !Object.Equals(object1, object2);

            return !(object1.Equals(object2));
        }

    }
}
