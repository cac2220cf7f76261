/*
 * Wraps a Revit panel FamilyInstance for display in lists, naming it after the instance or "Panel"
 * when there is none. Items compare by the panel's element Id rather than by reference.
 */
using System;
using Autodesk.Revit.DB;


namespace ZallaNix.UIForm
{
    //========================================================================================================================================================================================================================
    // PanelItem
    public class PanelItem : IEquatable<PanelItem>
    {
        public PanelItem()
        {
            Panel = null;
        }

        public PanelItem(FamilyInstance _panel)
        {
            Panel = _panel;
        }



        //=========================================================================================
        // Panel
        public FamilyInstance Panel { get; set; }



        //=========================================================================================
        // Name
        public string Name
        {
            get
            {
                if (Panel != null)
                {
                    return Panel.Name;
                }
                return "Panel";
            }
        }



        //=========================================================================================
        // Equals()
        public override bool Equals(object obj)
        {
            // A null or non-PanelItem argument is unequal; otherwise the typed Equals decides.
            if (obj == null) return false;
            PanelItem objAsPart = obj as PanelItem;
            if (objAsPart == null) return false;
            else return Equals(objAsPart);
        }
        public bool Equals(PanelItem other)
        {
            // An item without a panel equals nothing, itself included; two wrappers around the
            // same Id are equal even when they are distinct objects.
            if (Panel == null) return false;
            if (other == null) return false;
            if (other.Panel == null) return false;
            return Panel.Id.Equals(other.Panel.Id);
        }



        //=========================================================================================
        // operator ==(), operator !=()
        public static bool operator == (PanelItem info1, PanelItem info2)
        {
            // When either side is null, Object.Equals returns true only if both are null, so the
            // typed Equals is never called on a null item.
            if (info1 is null || info2 is null)
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        public static bool operator !=(PanelItem info1, PanelItem info2)
        {
            if (info1 is null || info2 is null)
                return !Object.Equals(info1, info2);

            return !info1.Equals(info2);
        }

        
        
        //=========================================================================================
        // ToString()
        public override string ToString()
        {
            // Returning Name lets lists that show items through ToString display the panel name.
            return Name;
        }
    }
}
