// Stand-in for the Revit API (not Autodesk's code): an MEP system has its base equipment and its elements; an instance's MEP model finds its systems.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public partial class MEPSystem : Element
    {
        internal readonly List<Element> members = new List<Element>();

        /// <summary>the panel (equipment) the system starts from</summary>
        public FamilyInstance BaseEquipment { get; internal set; }

        public ElementSet Elements
        {
            get { var set = new ElementSet(); foreach (var e in members.Where(m => m.IsValidObject)) set.Insert(e); return set; }
        }
    }

    public partial class MEPModel
    {
        private readonly FamilyInstance owner;
        internal MEPModel(FamilyInstance owner) { this.owner = owner; }

        private IEnumerable<ElectricalSystem> All =>
            owner.Document == null ? Enumerable.Empty<ElectricalSystem>() : owner.Document.AllElements.OfType<ElectricalSystem>();

        /// <summary>the circuits the instance is on</summary>
        public ISet<ElectricalSystem> GetElectricalSystems() => new HashSet<ElectricalSystem>(All.Where(s => s.members.Contains(owner)));
        /// <summary>the circuits the instance (a panel) feeds</summary>
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() => new HashSet<ElectricalSystem>(All.Where(s => s.BaseEquipment == owner));
    }
}
