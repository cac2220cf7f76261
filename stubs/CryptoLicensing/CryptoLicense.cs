// Stand-in for the LogicNP.CryptoLicensing licence library (not its maker's code): the licence object
// that DMLicense.cl holds, with only the members the add-in calls. It holds no key and always refuses:
// no licence code loads or validates, no feature is present, nothing expires because nothing is licensed.
using System;

namespace LogicNP.CryptoLicensing
{
    public class CryptoLicense
    {
        /// <summary>Loads and validates the licence code stored on this computer; none validates here.</summary>
        public bool Load() => false;

        public bool IsFeaturePresentEx(int feature) => false;

        public bool HasDateExpires => false;
        public DateTime DateExpires => DateTime.MinValue;

        public bool HasMaxUniqueUsageDays => false;
        public int RemainingUniqueUsageDays => 0;

        public bool HasMaxUsageDays => false;
        public int RemainingUsageDays => 0;

        /// <summary>A field of the licence's user data; an unlicensed object has none.</summary>
        public string GetUserDataFieldValue(string field, string separator) => "";
    }
}
