// Stand-in for the add-in's second licence library (not its maker's code): the licence file object that
// DMLicense.pp holds (customer, licence ID, seats, floating, end date), with only the members the add-in
// calls. It holds no key and always refuses: no licence file loads, no activation succeeds, no floating
// seat is checked out.
using System;

namespace LicenseServer
{
    public class Customer
    {
        public string CompanyName { get; } = "";
    }

    public class ServerLicense
    {
        /// <summary>Why the last activation or check-out was refused.</summary>
        public string LastError { get; private set; } = "";

        /// <summary>Loads the licence file stored on this computer; none loads here.</summary>
        public bool Load() => false;

        public Customer Customer { get; } = new Customer();
        public int LicenseID => 0;
        public bool IsFloating() => false;
        public int QuantityOrdered => 0;
        /// <summary>DateTime.MinValue when the licence has no end date.</summary>
        public DateTime EffectiveEndDate => DateTime.MinValue;

        /// <summary>Asks the licence server for the licence file; it is refused.</summary>
        public bool Activate(string email, string licenseCode, string password)
        {
            LastError = "The license server refused the activation.";
            return false;
        }

        /// <summary>Checks a floating seat out for this computer; none is available.</summary>
        public bool CheckOut()
        {
            LastError = "No floating license is available.";
            return false;
        }

        /// <summary>Hands the floating seat back; clearDatabase also forgets the licence stored on this computer.</summary>
        public void CheckIn(bool clearDatabase) { }
    }
}
