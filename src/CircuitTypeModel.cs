/*
 * Holds one circuit type's editable settings: name, label, address affixes, default cable group
 * and size, voltage-drop flags, segment fields and end-of-line fields. Setters raise
 * property-change notifications so a bound view stays current. A name change is validated through
 * the base class's error list, and a duplicate name is rejected by restoring the old name when a
 * uniqueness callback was supplied. One of two static events shared by every instance then fires.
 * SavedValues flattens the fields into one delimited string, and identity rests only on the Guid
 * set at construction.
 */
using System.Linq;
using ZallaNix.UIForm;
using ZallaNix.UIForm.Custom;

namespace ZallaNix;

using System;

/// <summary>
/// Retains user's assigned cable name AND Cable Type.
/// Circuit address and segment types
/// </summary>
public class CircuitTypeModel : NotifyDataErrorInfoBase, IEquatable<CircuitTypeModel>
{
    /// <summary>
    /// Each instance gets a fresh Guid here, and Id has no setter, so two models with identical
    /// settings still compare unequal.
    /// </summary>
    public CircuitTypeModel()
    {
        this.Id = Guid.NewGuid();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the Id is still generated. The callback receives
    /// this model and the proposed name and must return false when that name is already taken.
    /// </summary>
    public CircuitTypeModel(Func<CircuitTypeModel, string, bool> isNameUniqueFunc) : this()
    {
        _isNameUniqueFunc = isNameUniqueFunc;
    }

    public Guid Id { get; }

    /// <summary>
    /// Earlier Name errors are cleared first so a corrected name loses its error. Only null or
    /// empty is flagged here; duplicates are handled in the setter by reverting, not by an error.
    /// </summary>
    private void ValidateName()
    {
        ClearErrors(nameof(this.Name));

        if (string.IsNullOrEmpty(this.Name))
        {
            AddError(nameof(this.Name), "Name cannot be empty");
        }
    }

    private int _ix;

    public int Ix
    {
        get => this._ix;
        set => this._ix = value;
    }

    private string _name;

    /// <summary>
    /// These events are static, so one subscriber list is shared by every CircuitTypeModel, and the
    /// call itself does not say which instance changed.
    /// </summary>
    public static Action? OnNameChanged;
    public static Action? OnNameReverted;
    private Func<CircuitTypeModel, string, bool>? _isNameUniqueFunc;

    public string Name
    {
        get => this._name;
        set
        {
            // The new value is stored and validated before the uniqueness check. The old value is
            // kept so it can be restored.
            var tempValue = this._name;
            this._name = value;
            this.ValidateName();

            // The check is skipped when the previous name was null (the first assignment), when
            // the new name is empty, or when no callback was given. Example: renaming "A" to "B"
            // while another type is named "B" makes the callback return false. A message is shown,
            // _name goes back to "A" and its errors are recomputed, and listeners get
            // PropertyChanged plus OnNameReverted instead of OnNameChanged.
            if (tempValue != null && !string.IsNullOrEmpty(value) && _isNameUniqueFunc != null &&
                !_isNameUniqueFunc(this, value))
            {
                DMUtil.MessageBox("Circuit type with that name already exists.");

                this._name = tempValue;
                //in MVVM, setting the same property does not trigger value update
                this.ValidateName();
                RaisePropertyChanged(nameof(this.Name));
                OnNameReverted?.Invoke();
                return;
            }
            
            // Reached on every accepted change, including an empty name, which still carries the
            // validation error added above.
            RaisePropertyChanged(nameof(this.Name));
            OnNameChanged?.Invoke();
        }
    }

    private string _label;

    public string Label
    {
        get => this._label;
        set
        {
            this._label = value;
            this.RaisePropertyChanged(nameof(this.Label));
        }
    }

    private string _addressPrefix;

    public string AddressPrefix
    {
        get => this._addressPrefix;
        set
        {
            this._addressPrefix = value;
            this.RaisePropertyChanged(nameof(this.AddressPrefix));
        }
    }

    private string _addressSuffix;

    public string AddressSuffix
    {
        get => this._addressSuffix;
        set
        {
            this._addressSuffix = value;
            this.RaisePropertyChanged(nameof(this.AddressSuffix));
        }
    }

    private string _cableTypePrefix;

    private string _cableTypeSuffix;

    private string _defaultCableGroup;

    public string DefaultCableGroup
    {
        get => this._defaultCableGroup;
        set
        {
            this._defaultCableGroup = value;
            this.RaisePropertyChanged(nameof(this.DefaultCableGroup));
        }
    }

    private string _defaultCableSize;

    public string DefaultCableSize
    {
        get => this._defaultCableSize;
        set
        {
            this._defaultCableSize = value;
            this.RaisePropertyChanged(nameof(this.DefaultCableSize));
        }
    }

    private bool _upsizeForVd;

    public bool UpsizeForVd
    {
        get => this._upsizeForVd;
        set
        {
            this._upsizeForVd = value;
            this.RaisePropertyChanged(nameof(this.UpsizeForVd));
        }
    }

    private bool _canCalcVd;

    public bool CanCalcVd
    {
        get => this._canCalcVd;
        set
        {
            this._canCalcVd = value;
            this.RaisePropertyChanged(nameof(this.CanCalcVd));
        }
    }

    private string _segmentFamily;

    public string SegmentFamily
    {
        get => this._segmentFamily;
        set
        {
            this._segmentFamily = value;
            this.RaisePropertyChanged(nameof(this.SegmentFamily));
        }
    }

    private string _segmentType;

    public string SegmentType
    {
        get => this._segmentType;
        set => this._segmentType = value;
    }

    private int _iEolGraphicClassA;

    public int iEolGraphicClassA
    {
        get => this._iEolGraphicClassA;
        set => this._iEolGraphicClassA = value;
    }

    private string _sEolGraphicClassA;

    public string sEolGraphicClassA
    {
        get => this._sEolGraphicClassA;
        set => this._sEolGraphicClassA = value;
    }

    private string _sEolTypeClassA;

    public string sEolTypeClassA
    {
        get => this._sEolTypeClassA;
        set
        {
            this._sEolTypeClassA = value;
            // Null is stored as an empty string, so once this setter has run the field is not
            // null. sEolTypeClassB and sEolDeviceLabel use the same coercion.
            if (value == null) _sEolTypeClassA = "";
        }
    }

    private int _iEolGraphicClassB;

    public int iEolGraphicClassB
    {
        get => this._iEolGraphicClassB;
        set => this._iEolGraphicClassB = value;
    }

    private string _sEolGraphicClassB;

    public string sEolGraphicClassB
    {
        get => this._sEolGraphicClassB;
        set => this._sEolGraphicClassB = value;
    }

    private string _sEolTypeClassB;

    public string sEolTypeClassB
    {
        get => this._sEolTypeClassB;
        set
        {
            this._sEolTypeClassB = value;
            if (value == null) _sEolTypeClassB = "";
        }
    }

    private string _sEolDeviceLabel;

    public string sEolDeviceLabel
    {
        get => this._sEolDeviceLabel;
        set
        {
            this._sEolDeviceLabel = value;
            if (value == null) _sEolDeviceLabel = "";
        }
    }

    public string SavedValues()
    {
        // The 18 values are joined with the U+001F unit separator in this fixed order, so any
        // reader must split on that character and expect the same positions; inserting or moving a
        // field shifts every later position. Null strings become empty segments and the bools
        // print as True or False. Example: Ix 3, Name "Smoke" and a null Label start the string
        // with 3, separator, Smoke, separator, separator.
        return string.Join("\u001F", [
            Ix, 
            Name, 
            Label, 
            AddressPrefix, 
            AddressSuffix, 
            DefaultCableGroup, 
            DefaultCableSize, 
            UpsizeForVd, 
            CanCalcVd, 
            SegmentFamily, 
            SegmentType,
            iEolGraphicClassA,
            sEolGraphicClassA,
            sEolTypeClassA,
            iEolGraphicClassB,
            sEolGraphicClassB,
            sEolTypeClassB,
            sEolDeviceLabel
            ]);
    }

    public enum EolGraphicValues
    {
        Default,
        Custom,
        None
    }

    /// <summary>
    /// Returns false for null or for objects of another type,
    /// otherwise uses the typed Equals method.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object? obj)
    {
        if (obj == null) return false;
        var info = obj as CircuitTypeModel;
        if (info == null) return false;
        return Equals(info);
    }

    /// <summary>
    /// Performs most of the Equality check.
    /// Does not need to check for the type of the incoming variables, because the == and != are written for our type.
    /// Equality is based on the Id.
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public bool Equals(CircuitTypeModel other)
    {
        // other == null goes through the overloaded ==, which sees the null operand and falls back
        // to object.Equals, so this check does not call back into Equals.
        if (other == null) return false;
 
        if (this.Id == other.Id) return true;

        return false;
    }

    /// <summary>
    /// Returns the hashcode of the Id.
    /// Two equal objects have equal hashcodes.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }

    /// <summary>
    /// Checks to see if they are null
    /// Then returns the Equals method.
    /// </summary>
    /// <param name="info1"></param>
    /// <param name="info2"></param>
    /// <returns></returns>
    public static bool operator ==(CircuitTypeModel info1, CircuitTypeModel info2)
    {
        // When either side is null, object.Equals returns true only if both are null. Otherwise
        // the Id comparison decides, so two distinct instances sharing an Id are ==.
        if (info1 is null || info2 is null) return object.Equals(info1, info2);
        return info1.Equals(info2);
    }

    /// <summary>
    /// Checks to see if they are null
    /// Then returns the NOT Equals method   (!)
    /// </summary>
    /// <param name="info1"></param>
    /// <param name="info2"></param>
    /// <returns></returns>
    public static bool operator !=(CircuitTypeModel info1, CircuitTypeModel info2)
    {
        // Mirrors == exactly, so the two operators always give opposite answers for the same pair.
        if (info1 is null || info2 is null) return !object.Equals(info1, info2);
        return !info1.Equals(info2);
    }
}
