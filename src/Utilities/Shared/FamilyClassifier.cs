using System.ComponentModel;
using System.Reflection;

using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>The kind of fire device a family is, by its category.</summary>
    public enum FireDeviceSubCategory
    {
        [Description("Fire Alarm Device")] FireAlarmDevice,
        [Description("Communication Device")] CommunicationDevice,
        [Description("Nurse Call Device")] NurseCallDevice,
        [Description("Security Device")] SecurityDevice,
        [Description("Other Device")] OtherDevice,
    }

    /// <summary>
    /// What a family is to the add-in: a panel (electrical equipment; fire or data by its shared
    /// flags), a fire device (fire alarm devices, or another device family flagged for fire) or a
    /// data device (data devices, or a device family flagged for data).
    /// </summary>
    public class FamilyClassifier
    {
        public FamilyClassifier(FamilyInstance fi) : this(fi.Symbol.Family) { }

        public FamilyClassifier(Family family)
        {
            Family = family;
            BuiltInCategory bic = family?.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID;
            DMElementInfo shared = ElementInfoShared.GetSharedFamilyInfo(family);
            bool bFire = shared != null && shared.GetBool(SharedFamilyFields.bIsFire);
            bool bData = shared != null && shared.GetBool(SharedFamilyFields.bIsData);

            IsOtherPanel = bic == BuiltInCategory.OST_ElectricalEquipment;
            IsFirePanel = IsOtherPanel && bFire;
            IsDataPanel = IsOtherPanel && bData;

            if (!IsOtherPanel)
            {
                IsFireDevice = bic == BuiltInCategory.OST_FireAlarmDevices || bFire;
                IsDataDevice = bic == BuiltInCategory.OST_DataDevices || bData && !IsFireDevice;
            }

            FireDeviceSubCategory = bic switch
            {
                BuiltInCategory.OST_FireAlarmDevices => FireDeviceSubCategory.FireAlarmDevice,
                BuiltInCategory.OST_CommunicationDevices => FireDeviceSubCategory.CommunicationDevice,
                BuiltInCategory.OST_NurseCallDevices => FireDeviceSubCategory.NurseCallDevice,
                BuiltInCategory.OST_SecurityDevices => FireDeviceSubCategory.SecurityDevice,
                _ => FireDeviceSubCategory.OtherDevice,
            };
        }

        public Family Family { get; }
        public bool IsOtherPanel { get; }
        public bool IsFirePanel { get; }
        public bool IsDataPanel { get; }
        public bool IsFireDevice { get; }
        public bool IsDataDevice { get; }
        public FireDeviceSubCategory FireDeviceSubCategory { get; }
    }

    public static partial class FamilyClassifierUtil
    {
        /// <summary>The text of the sub-category's Description.</summary>
        public static string GetDescription(this FireDeviceSubCategory subCategory) =>
            typeof(FireDeviceSubCategory).GetField(subCategory.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? subCategory.ToString();
    }
}
