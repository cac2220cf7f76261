using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using ZallaNix.UIForm;

namespace ZallaNix
{
    /// <summary>
    /// One row of a panel, circuit, device or family type list: a panel or device instance
    /// (<see cref="fi"/>), a circuit (<see cref="es"/>) or, in a family document, a family type
    /// (<see cref="type"/>), with the stored data of its family, instance and panel.
    /// </summary>
    public class PanelListItem : ViewModelBase
    {
        public FamilyInstance fi;
        public ElectricalSystem es;
        public FamilyType type;
        public Family family;

        private string _name = "";
        private bool _isSelected;
        private InfoClass _infoFamily, _infoFamilyInstance, _infoPanel;

        /// <summary>A panel or device instance. poleSlot is not used.</summary>
        public PanelListItem(FamilyInstance fi, int poleSlot)
        {
            this.fi = fi;
            family = fi?.Symbol?.Family;
            _name = fi?.Name ?? "";
            ixFamilyType = GetTypeIndex(fi?.Symbol?.Name);
        }

        /// <summary>A circuit. poleSlot is not used.</summary>
        public PanelListItem(ElectricalSystem es, int poleSlot)
        {
            this.es = es;
            fi = es?.BaseEquipment;
            family = fi?.Symbol?.Family;
            _name = es?.Name ?? "";
            ixFamilyType = GetTypeIndex(fi?.Symbol?.Name);
        }

        /// <summary>A type of the family being edited.</summary>
        public PanelListItem(FamilyType type, Family family)
        {
            this.type = type;
            this.family = family;
            _name = type?.Name ?? "";
            ixFamilyType = GetTypeIndex(type?.Name);
        }

        private int GetTypeIndex(string typeName) =>
            typeName == null || family == null ? -1 : ElementInfo.GetFamilyInfo(family).GetInt(ElementInfo.DMFamily.TypeName(typeName));

        /// <summary>The index under which the family keeps this type's values (-1: none yet).</summary>
        public int ixFamilyType { get; set; }

        public string Name { get => _name; set => SetProperty(ref _name, value); }

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        /// <summary>The circuit row the item stands for in the circuits list.</summary>
        public CircuitRow ExtraDataObject { get; set; }

        /// <summary>The id of the instance, or of the circuit.</summary>
        public ElementId PanelId => fi != null ? fi.Id : es?.Id ?? ElementId.InvalidElementId;

        /// <summary>A family type with a name (blank names are not types the add-in tracks).</summary>
        public bool IsValidType => type != null && type.Name.TrimEnd((char[])null) != "";

        public InfoClass InfoFamilyClassObject => _infoFamily ??= new InfoClass(ElementInfo.GetFamilyInfo(family));

        public InfoClass InfoFamilyInstanceClassObject => _infoFamilyInstance ??= fi == null ? null : new InfoClass(fi.GetFamilyInstanceInfo());

        public InfoClass InfoPanelClassObject => _infoPanel ??= fi == null ? null : new InfoClass(fi.GetPanelInfo());

        /// <summary>Reads the family's data again, with the values of the given keys loaded.</summary>
        public void GetInfoFamily(Dictionary<string, Type> keys)
        {
            _infoFamily = new InfoClass(ElementInfo.GetFamilyInfo(family), keys);
        }

        public override string ToString() => Name;

        /// <summary>
        /// Stored data of the item, with the values of the given keys read once when it is made.
        /// </summary>
        public class InfoClass
        {
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();

            public InfoClass(DMElementInfo info, Dictionary<string, Type> keys = null)
            {
                Info = info;
                if (info == null || keys == null) return;
                foreach (var pair in keys)
                {
                    if (pair.Value == typeof(int)) values[pair.Key] = info.GetInt(pair.Key);
                    else if (pair.Value == typeof(double)) values[pair.Key] = info.GetDouble(pair.Key);
                    else if (pair.Value == typeof(bool)) values[pair.Key] = info.GetBool(pair.Key);
                    else if (pair.Value == typeof(string)) values[pair.Key] = info.GetString(pair.Key);
                }
            }

            public DMElementInfo Info { get; }

            public int GetInt(string key) => values.TryGetValue(key, out object v) && v is int i ? i : Info.GetInt(key);

            public string GetString(string key) => values.TryGetValue(key, out object v) && v is string s ? s : Info.GetString(key);

            public bool GetBool(string key) => values.TryGetValue(key, out object v) && v is bool b ? b : Info.GetBool(key);
        }
    }
}
