/*
 * Wraps a Revit element that can't be modified as a bindable list row, with a display name, an
 * owner and a last modified date. Rows count as equal when their elements share an Id, and the ==
 * and != operators apply that comparison with null-aware handling.
 */
using System;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// This is a collection of data information. All data for a device along with devices last modified date
    /// </summary>
    public class ElementRow : ViewModelBase, IEquatable<ElementRow>
    {
        public ElementRow(Utilities.NotModifiableElement classObj = null)
        {
            e = classObj.eNotModifiable;
            this.Device = classObj.Name;
            // A null or empty name falls back to "Revit DataStorage" for DataStorage elements and
            // to the runtime type name for anything else, for example "Wall" for a Wall element.
            if (classObj.Name == null || classObj.Name == "")
            {
                if (classObj.eNotModifiable is Autodesk.Revit.DB.ExtensibleStorage.DataStorage)
                {
                    this.Device = $"Revit DataStorage";
                }
                else
                {
                    this.Device = $"{classObj.eNotModifiable.GetType().Name}";
                }
            }

            LastModifiedDate = classObj.LastModifedDate;
            User = classObj.Owner;
        }

        public static ElementRow Create(Utilities.NotModifiableElement classObj) => new ElementRow(classObj);

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone refers to the same Element instance.
        /// </summary>
        public object Clone() => this.MemberwiseClone();

        public Autodesk.Revit.DB.Element e { get; private set; }

        public string Device { get; private set; }
        public string User { get; private set; }
        public string LastModifiedDate { get; private set; }

        private bool isSelected { get; set; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // Assigning false passes through true first, which raises two notifications;
                // assigning true raises one.
                if (!value)
                {
                    isSelected = true;
                    RaisePropertyChanged(nameof(this.IsSelected));
                }
                isSelected = value;
                RaisePropertyChanged(nameof(this.IsSelected));
            }
        }

        public string RowBackgroundColor => "white";
        public string RowForegroundColor => "black";

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            ElementRow objAsPart = obj as ElementRow;
            if (objAsPart == null)
                return false;
            else
                return Equals(objAsPart);
        }

        public bool Equals(ElementRow other)
        {
            if (other == null)
                return false;

            // Only the element Ids are compared, so rows with different Device, User or date text
            // are still equal.
            if (e.Id == other.e.Id)
                return true;
            else
                return false;
        }

        public static bool operator ==(ElementRow info1, ElementRow info2)
        {
            // When either operand is null, object.Equals decides: two nulls are equal, and one
            // null is unequal.
            if ((object)info1 == null || (object)info2 == null)
                return object.Equals(info1, info2);

            return info1.Equals(info2);
        }
        public static bool operator !=(ElementRow info1, ElementRow info2)
        {
            if ((object)info1 == null || (object)info2 == null)
                return !object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }
    }
}
