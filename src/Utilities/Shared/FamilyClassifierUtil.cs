using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Shared
{
    public static partial class FamilyClassifierUtil
    {
        /// <summary>
        /// True when the fire commands edit the family: a fire device or a panel. Otherwise
        /// false, after telling the user why when bShowMessage.
        /// </summary>
        public static bool IsFireSupported(Family family, out FamilyClassifier familyClassifier, bool bShowMessage)
        {
            familyClassifier = new FamilyClassifier(family);
            if (familyClassifier.IsFireDevice || familyClassifier.IsOtherPanel) return true;
            if (bShowMessage)
            {
                if (familyClassifier.IsDataDevice)
                    DMUtil.MessageBox("This device is supported in QuaveBex.");
                else
                    DMUtil.MessageBox("This family is not a fire alarm device or panel.\n\nUse this command in a fire alarm device or electrical equipment family.");
            }
            return false;
        }
    }
}
