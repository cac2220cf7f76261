/*
 * A bindable row for a circuit grid. It holds the display strings for one circuit (number,
 * breaker, load, voltage drop, description) and raises change notifications through ViewModelBase
 * for the fields the grid edits. A row is a header row showing a panel name, a spare row, or a row
 * tied to a Revit ElectricalSystem. Circuit picks its text from these flags and the labelling
 * fields, and equality follows the same split.
 */
using Autodesk.Revit.DB.Electrical;
using System;

namespace ZallaNix.UIForm
{
    public class CircuitRow : ViewModelBase, IEquatable<CircuitRow>
    {
        string _loadAmps, _voltageDrop, _endOfLineVoltage;
        string _revitCircuitNumber = "";
        /// <summary>
        /// CircuitNumber and PanelElementId start at -1, and IsSpare starts true, so a row built
        /// with an ElectricalSystem is still compared as a spare until a caller sets IsSpare to
        /// false.
        /// </summary>
        public CircuitRow(ElectricalSystem es = null)
        {
            CircuitNumber = -1;
            LoadAmps = "";
            IsHeaderRow = false;
            electricalSystem = es;
            isSelected = false;
            index = 0;
            IsSpare = true;
            PanelElementId = -1;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares the same ElectricalSystem
        /// reference and UpdateDescription delegate as the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public ElectricalSystem electricalSystem{get; set;}

        public bool IsSpare { get; set;}
        public string CircuitTypeLabel { get; set; }
        public int CircuitTypeLabelNumber { get; set; }

        public string CustomCircuitNumber { get; set; }
        public bool IsCustomCircuitNumber { get; set; }
        public string Circuit
        {
            // The checks run in priority order: header, then unassigned number (-1 gives ""), then
            // custom number, then type label, then the bare number. For example, label "FA" with
            // label number 3 gives "FA 3", and with IsCustomCircuitNumber set and
            // CustomCircuitNumber "3A" it gives "FA 3A".
            get
            {
                if (IsHeaderRow)
                {
                    return PanelName;
                }
                if (CircuitNumber == -1)
                {
                    return "";
                }
                if (IsCustomCircuitNumber && !string.IsNullOrEmpty(CustomCircuitNumber))
                {
                    return CircuitTypeLabel + " " + CustomCircuitNumber;
                }


                if(!string.IsNullOrEmpty(CircuitTypeLabel))
                {
                    return CircuitTypeLabel + " " + CircuitTypeLabelNumber.ToString();
                }
                else
                return CircuitNumber.ToString();
            }
           
        }
        public string PanelName { get; set; }
        public int PanelElementId { get; set; }
        bool isSelected { get; set; }
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        public int CircuitNumber { get; set; }
        string ocp { get; set; }
        public string OCP
        {
            get { return ocp; }
            set
            {
                ocp = value;
                RaisePropertyChanged("OCP");
            }
        }
        /// <summary>
        /// Read-only alias of LoadAmps; the LoadAmps setter notifies only "LoadAmps", not "Load".
        /// </summary>
        public string Load
        {
            get { return LoadAmps; }
         }
        public string LoadAmps
        {
            get { return _loadAmps; }
            set
            {
                // Notifies only on a real change, so assigning the same string does not disturb
                // bindings.
                if (_loadAmps != value)
                {
                    _loadAmps = value;
                    RaisePropertyChanged("LoadAmps");
                }
            }
        }
        public string LoadkVA { get; set; }

        /// <summary>
        /// Optional callback that SetDescription invokes with each new description after raising
        /// the change notification; null means nobody is told.
        /// </summary>
        public Action<string> UpdateDescription { get; set; }
        public string description { get; set; }
        public string Description
        {
            get { return description; }
            set { SetDescription(value); }
        }

        private void SetDescription(string value)
        {
            description = value;
            RaisePropertyChanged("Description");
            if (UpdateDescription != null)
            {
                UpdateDescription(value);
            }
        }

        public string VoltageDrop
        {
            get { return _voltageDrop; }
            set
            {
                if(_voltageDrop != value)
                {
                    _voltageDrop = value;
                    RaisePropertyChanged("VoltageDrop");
                }
            }

               
        }

        public string EndOfLineVoltage
        {
            get { return _endOfLineVoltage; }
            set
            {
                if(_endOfLineVoltage != value)
                {
                    _endOfLineVoltage = value;
                    RaisePropertyChanged("EndOfLineVoltage");
                }
            }
        }

        public string RevitCircuitNumber
        {
            get { return _revitCircuitNumber; }
            set
            {
                if (_revitCircuitNumber != value)
                {
                    _revitCircuitNumber = value;
                    RaisePropertyChanged("RevitCircuitNumber");
                }
            }
        }
        public bool IsHeaderRow { get; set; }
        public int index { get; set; }
        /// <summary>
        /// Header rows are drawn inverted, white on black, against the white-on-black-text data
        /// rows.
        /// </summary>
        public string RowBackgroundColor
        {
            get
            {
                if (IsHeaderRow) return "black";
                return "white";
            }
        }

        public string RowForegroundColor
        {
            get
            {
                if (IsHeaderRow) return "white";
                return "black";
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            CircuitRow p = obj as CircuitRow;
            if ((object)p == null)
                return false;

            return Equals(p);
        }

        /// <summary>
        /// The checks are ordered. A spare never equals a non-spare, and two spares match when both
        /// CircuitNumber and PanelElementId agree (for example, both have number 5 on panel id 10).
        /// Otherwise header rows are compared by GetHashCode. Other rows are equal only when both
        /// have an ElectricalSystem with the same Id. A null system on either side gives false.
        /// </summary>
        public bool Equals(CircuitRow other)
        {
            if ((object)other == null)
                return false;

            if (IsSpare && !other.IsSpare) return false;
            if (IsSpare && other.IsSpare && (CircuitNumber == other.CircuitNumber) && (PanelElementId == other.PanelElementId)) return true;
            
            if (IsHeaderRow && !other.IsHeaderRow) return false;
            if (IsHeaderRow && other.IsHeaderRow && this.GetHashCode() == other.GetHashCode()) return true;

            if (electricalSystem != null && other.electricalSystem == null) return false;
            if (electricalSystem == null || other.electricalSystem == null) return false;
            if (electricalSystem.Id == other.electricalSystem.Id) return true;

            return false;

        }
        /// <summary>
        /// Object.Equals settles the null cases, so two null rows are equal and a null row never
        /// equals a real one; otherwise the typed Equals decides.
        /// </summary>
        public static bool operator ==(CircuitRow info1, CircuitRow info2)
        {
            if (((object)info1 == null) || ((object)info2 == null))
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        public static bool operator !=(CircuitRow info1, CircuitRow info2)
        {
            if (((object)info1 == null) || ((object)info2 == null))
                return !Object.Equals(info1, info2);

            return !info1.Equals(info2);
        }




    }
}
