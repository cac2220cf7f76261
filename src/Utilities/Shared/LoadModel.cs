using System;
using System.Collections.Generic;

using ZallaNix.UIForm;
using ZallaNix.Utilities.Units;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// One fire load row of a panel or panel family type: its name, standby and alarm current
    /// (stored units), quantity and order, and where it is stored (IndexType: the family type,
    /// -1 for a load of the panel instance; IndexLoad: its index, -1 until first saved). A row
    /// of several panels or types keeps their own loads in PerTypeLoads; a null value means they
    /// differ. IsDirty tells whether the row changed since AcceptChanges.
    /// </summary>
    public class LoadModel : ViewModelBase
    {
        private string _name;
        private double? _standbyLoad, _alarmLoad;
        private int? _quantity;
        private int _order;
        private (string, double?, double?, int?, int) accepted;

        public LoadModel(string name)
            : this(name, 0.0, 0.0, -1, -1, 0, DMUnitType.AMPERES)
        {
        }

        public LoadModel(string name, double alarmLoad, double standbyLoad, int iLoad, int iType, int quantity, DMUnitType storedLoadUnitType)
        {
            _name = name;
            _alarmLoad = alarmLoad;
            _standbyLoad = standbyLoad;
            IndexLoad = iLoad;
            IndexType = iType;
            _quantity = quantity;
            StoredLoadUnitType = storedLoadUnitType;
            DisplayUnitType = storedLoadUnitType;
        }

        /// <summary>Raised with the row and its new name when the name changes.</summary>
        public event Action<LoadModel, string> NameChanged;

        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                RaisePropertyChanged(nameof(Name));
                NameChanged?.Invoke(this, value);
            }
        }

        public double? StandbyLoad { get => _standbyLoad; set => SetProperty(ref _standbyLoad, value); }
        public double? AlarmLoad { get => _alarmLoad; set => SetProperty(ref _alarmLoad, value); }
        public int? Quantity { get => _quantity; set => SetProperty(ref _quantity, value); }
        public int Order { get => _order; set => SetProperty(ref _order, value); }

        public int IndexLoad { get; set; }
        public int IndexType { get; set; }

        public DMUnitType StoredLoadUnitType { get; }
        public DMUnitType DisplayUnitType { get; set; }

        public List<LoadModel> PerTypeLoads { get; set; } = new List<LoadModel>();

        public bool IsDirty => accepted != (_name, _standbyLoad, _alarmLoad, _quantity, _order);

        public void AcceptChanges() => accepted = (_name, _standbyLoad, _alarmLoad, _quantity, _order);

        /// <summary>The key of a field of this family type load, as a panel instance keeps it (its quantity).</summary>
        public string GetFireFamilyKeyPrefix(string field) => DMFamilyLoad.GetFireKey(IndexType, IndexLoad, field);

        /// <summary>The key of a field of this load of a panel instance.</summary>
        public string GetFireInstanceKeyPrefix(string field) => DMInstanceLoad.GetFireKey(IndexLoad, field);

        public override string ToString() => Name;
    }
}
